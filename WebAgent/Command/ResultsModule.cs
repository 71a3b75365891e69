/*
 * Handles POST /agent/results/{token} by binding the request's Query field, passing it with true
 * to the launcher's LaunchBrowser, and replying 200 with no body.
 */
using log4net;
using Nancy;
using Nancy.ModelBinding;
using WebAgent.Managers;
using WebAgent.View;

namespace WebAgent.Command
{
    public class ResultsModule : BaseModule
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ResultsModule));

        public ResultsModule(IAuthenticationManager authentication, IInterfaceRoot launcher) : base(authentication)
        {
            Post["/agent/results/{token}"] = _ =>
            {
                Log.Debug("Launching Fusion search results");

                var model = this.Bind<Model>();
                launcher.LaunchBrowser(model.Query, true);

                return new Response
                {
                    StatusCode = HttpStatusCode.OK
                };
            };
        }

        /// <summary>
        /// The binding target: only Query is read, so other posted fields are ignored.
        /// </summary>
        private class Model
        {
            public string Query { get; set; }
        }
    }
}
