// Stands in for Nancy's NancyModule: a module declares its routes (Get/Post) and before-hooks in
// its constructor; the host gives it the request's context before running them.
using System.Collections.Generic;

namespace Nancy
{
    public abstract class NancyModule
    {
        private readonly List<Route> _routes = new List<Route>();

        protected NancyModule()
        {
            Get = new RouteBuilder("GET", this);
            Post = new RouteBuilder("POST", this);
            Before = new BeforePipeline();
        }

        public RouteBuilder Get { get; private set; }

        public RouteBuilder Post { get; private set; }

        public BeforePipeline Before { get; protected set; }

        public NancyContext Context { get; set; }

        public Request Request
        {
            get { return Context == null ? null : Context.Request; }
        }

        internal IList<Route> Routes
        {
            get { return _routes; }
        }

        internal void AddRoute(Route route)
        {
            _routes.Add(route);
        }
    }
}
