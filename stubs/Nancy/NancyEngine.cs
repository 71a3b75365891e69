// Part of the Nancy stand-in: finds the application's bootstrapper and modules in the loaded
// assemblies once, learns every module's routes, and serves a request through a fresh module
// instance (before-hooks first, then the matched route).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Nancy.Bootstrapper;
using Nancy.Bootstrappers.Ninject;

namespace Nancy
{
    internal class NancyEngine
    {
        private static readonly object CurrentLock = new object();
        private static INancyBootstrapper _applicationBootstrapper;
        private static NancyEngine _current;

        private readonly INancyBootstrapper _bootstrapper;
        private readonly List<RouteEntry> _routes = new List<RouteEntry>();

        private NancyEngine(INancyBootstrapper bootstrapper, IEnumerable<Type> moduleTypes)
        {
            _bootstrapper = bootstrapper;
            // Each module is built once here to learn its routes; requests get their own instances.
            foreach (var moduleType in moduleTypes)
            {
                var module = _bootstrapper.GetModule(moduleType);
                foreach (var route in module.Routes)
                {
                    _routes.Add(new RouteEntry { ModuleType = moduleType, Method = route.Method, Pattern = route.Pattern });
                }
            }
        }

        /// <summary>
        /// The engine of this process, built on first use. The bootstrapper is created and
        /// initialised only once; if learning the routes fails, that part is tried again next time.
        /// </summary>
        public static NancyEngine Current
        {
            get
            {
                lock (CurrentLock)
                {
                    if (_current == null)
                    {
                        var types = GetCandidateTypes().ToList();
                        if (_applicationBootstrapper == null)
                        {
                            var bootstrapperType = types.FirstOrDefault(t =>
                                typeof(INancyBootstrapper).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                                ?? typeof(NinjectNancyBootstrapper);
                            _applicationBootstrapper = (INancyBootstrapper)Activator.CreateInstance(bootstrapperType);
                        }
                        _applicationBootstrapper.Initialise();
                        _current = new NancyEngine(_applicationBootstrapper,
                            types.Where(t => typeof(NancyModule).IsAssignableFrom(t)));
                    }
                    return _current;
                }
            }
        }

        public async Task<Response> HandleAsync(Request request, CancellationToken cancellationToken)
        {
            var segments = RoutePattern.SplitPath(request.Path);
            RouteEntry best = null;
            DynamicDictionary bestParameters = null;
            var bestScore = -1;
            var pathMatched = false;
            foreach (var entry in _routes)
            {
                int score;
                var parameters = entry.Pattern.Match(segments, out score);
                if (parameters == null)
                {
                    continue;
                }
                pathMatched = true;
                if (string.Equals(entry.Method, request.Method, StringComparison.OrdinalIgnoreCase) && score > bestScore)
                {
                    best = entry;
                    bestParameters = parameters;
                    bestScore = score;
                }
            }
            if (best == null)
            {
                return pathMatched ? HttpStatusCode.MethodNotAllowed : HttpStatusCode.NotFound;
            }

            var module = _bootstrapper.GetModule(best.ModuleType);
            var route = module.Routes.First(r => r.Method == best.Method && r.Pattern.Path == best.Pattern.Path);
            var context = new NancyContext(request, bestParameters);
            module.Context = context;
            var hookResponse = module.Before.Invoke(context);
            if (hookResponse != null)
            {
                return hookResponse;
            }
            var result = await route.Action(bestParameters, cancellationToken).ConfigureAwait(false);
            return Response.FromRouteResult(result);
        }

        /// <summary>
        /// Concrete classes of the loaded assemblies that can see this one.
        /// </summary>
        private static IEnumerable<Type> GetCandidateTypes()
        {
            var ownName = typeof(NancyEngine).Assembly.GetName().Name;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || assembly.GetReferencedAssemblies().All(n => n.Name != ownName))
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                foreach (var type in types)
                {
                    if (type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters)
                    {
                        yield return type;
                    }
                }
            }
        }

        private class RouteEntry
        {
            public Type ModuleType;
            public string Method;
            public RoutePattern Pattern;
        }
    }
}
