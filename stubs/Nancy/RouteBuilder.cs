// Stands in for Nancy's route builder: the Get/Post indexers of a module, for a synchronous
// action (Get[path] = parameters => ...) or an asynchronous one
// (Post[path, true] = async (parameters, ct) => ...).
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Nancy
{
    public class RouteBuilder
    {
        private readonly string _method;
        private readonly NancyModule _module;

        internal RouteBuilder(string method, NancyModule module)
        {
            _method = method;
            _module = module;
        }

        public Func<dynamic, dynamic> this[string path]
        {
            set
            {
                var action = value;
                _module.AddRoute(new Route(_method, path, (parameters, ct) => Task.FromResult((object)action(parameters))));
            }
        }

        /// <summary>
        /// An asynchronous route; the flag is there to pick this overload and is not read.
        /// </summary>
        public Func<dynamic, CancellationToken, Task<dynamic>> this[string path, bool runAsync]
        {
            set
            {
                var action = value;
                _module.AddRoute(new Route(_method, path, async (parameters, ct) => (object)await action(parameters, ct).ConfigureAwait(false)));
            }
        }
    }
}
