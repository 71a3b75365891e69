// Stands in for Nancy.Hosting.Self's HostConfiguration: the two settings the agent sets.
using System;

namespace Nancy.Hosting.Self
{
    public class HostConfiguration
    {
        public HostConfiguration()
        {
            RewriteLocalhost = true;
            UnhandledExceptionCallback = exception => { };
        }

        /// <summary>
        /// True: a "localhost" address listens on every host name ("+"). False: only the
        /// given host name is served.
        /// </summary>
        public bool RewriteLocalhost { get; set; }

        /// <summary>
        /// Called with each exception that escapes request handling (the request gets 500).
        /// </summary>
        public Action<Exception> UnhandledExceptionCallback { get; set; }
    }
}
