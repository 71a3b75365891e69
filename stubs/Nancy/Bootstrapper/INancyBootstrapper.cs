// Stands in for Nancy.Bootstrapper's bootstrapper contract: set up once, then hand out a module
// instance for each request.
using System;

namespace Nancy.Bootstrapper
{
    public interface INancyBootstrapper
    {
        void Initialise();

        NancyModule GetModule(Type moduleType);
    }
}
