/*
 * Handles GET /agent/settings/{token}/{page} by opening the launcher's settings at that page and
 * replying 200. An omitted page defaults to Add_new.
 */
using Nancy;
using WebAgent.Managers;
using WebAgent.View;

namespace WebAgent.Command
{
    public class SettingsModule: BaseModule
    {
        public SettingsModule(IAuthenticationManager authentication, IInterfaceRoot launcher) : base(authentication)
        {
            Get["/agent/settings/{token}/{page?Add_new}"] = parameters =>
            {
                launcher.LaunchSettings(parameters.page);

                return HttpStatusCode.OK;
            };
        }
    }
}
