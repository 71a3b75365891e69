/*
 * Nancy base module that turns away any request without a matching token and retries a backend
 * call once after refreshing authentication. The Before hook runs ValidateToken ahead of every
 * route in derived modules. RequestAuthenticated calls a factory, refreshes on 401 and calls it
 * again, then maps any non-OK result to an HTTP error.
 */
using System.Threading.Tasks;
using log4net;
using Nancy;
using WebAgent.Managers;
using WebAgent.Settings;
using HttpStatusCode = System.Net.HttpStatusCode;

namespace WebAgent.Command
{
    public class BaseModule : NancyModule
    {
        private static readonly ILog Log =
            LogManager.GetLogger(typeof(BaseModule));

        protected readonly IAuthenticationManager Authentication;

        public BaseModule(IAuthenticationManager authentication)
        {
            Authentication = authentication;
            // A non-null Response from the hook ends the request before the route runs.
            Before += ValidateToken;
        }

        protected async Task<RestResponse> RequestAuthenticated(
//             request method with async response
            System.Func<Task<RestResponse>> requestMethod)
        {
            // A factory is taken instead of a task so that the retry sends a new request.
            var response = await requestMethod();
//             check for unauthorised, refresh
// authentication and send again
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                await Authentication.RefreshTaskAsync();
                response = await requestMethod();
            }
//             check for error response
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // A second 401 after the refresh is reported as Unauthorized. Any other non-OK
                // status becomes 500 and loses its original code.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new HttpStatusException(HttpStatusCode.Unauthorized, null);
                }
                throw new HttpStatusException(HttpStatusCode.InternalServerError, null);
            }
            return response;
        }

        private Response ValidateToken(NancyContext ctx)
        {
            // The token is read from route parameters, so derived routes must capture a segment
            // named token.
            if (string.IsNullOrEmpty(ctx.Parameters.token))
            {
                Log.Warn("Command interface called without a token");
                return Nancy.HttpStatusCode.Forbidden;
            }
            string token = ctx.Parameters.token;
            // The check is exact string equality with RefreshTokenHash, and returning null lets
            // the route proceed.
            if (token != Authentication.RefreshTokenHash)
            {
                Log.Warn("Command interface called with incorrect token");
                return Nancy.HttpStatusCode.Forbidden;
            }
            return null;
        }
    }
}
