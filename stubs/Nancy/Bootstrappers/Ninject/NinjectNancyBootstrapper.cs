// Stands in for Nancy.Bootstrappers.Ninject's bootstrapper: modules come from a Ninject kernel,
// the one GetApplicationContainer returns (a new StandardKernel unless overridden).
using System;
using Nancy.Bootstrapper;
using Ninject;

namespace Nancy.Bootstrappers.Ninject
{
    public class NinjectNancyBootstrapper : INancyBootstrapper
    {
        private readonly object _lock = new object();
        private IKernel _kernel;

        public void Initialise()
        {
            lock (_lock)
            {
                if (_kernel == null)
                {
                    _kernel = GetApplicationContainer();
                }
            }
        }

        public NancyModule GetModule(Type moduleType)
        {
            Initialise();
            return (NancyModule)_kernel.Get(moduleType);
        }

        protected virtual IKernel GetApplicationContainer()
        {
            var kernel = new StandardKernel();
            kernel.Load<FactoryModule>();
            return kernel;
        }
    }
}
