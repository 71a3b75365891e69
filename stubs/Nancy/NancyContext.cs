// Stands in for Nancy's NancyContext: the request being served and the values the matched
// route pattern captured.
namespace Nancy
{
    public class NancyContext
    {
        public NancyContext(Request request, DynamicDictionary parameters)
        {
            Request = request;
            Parameters = parameters;
        }

        public Request Request { get; private set; }

        /// <summary>
        /// The route's captured values: a {name:guid} value as a Guid, the others as strings, a
        /// missing one as null.
        /// </summary>
        public dynamic Parameters { get; private set; }
    }
}
