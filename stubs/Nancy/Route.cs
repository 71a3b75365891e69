// Part of the Nancy stand-in: one route of a module, its method, pattern and action.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Nancy
{
    internal class Route
    {
        public Route(string method, string path, Func<object, CancellationToken, Task<object>> action)
        {
            Method = method;
            Pattern = new RoutePattern(path);
            Action = action;
        }

        public string Method { get; private set; }

        public RoutePattern Pattern { get; private set; }

        public Func<object, CancellationToken, Task<object>> Action { get; private set; }
    }
}
