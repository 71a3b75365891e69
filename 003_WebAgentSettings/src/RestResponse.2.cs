using System.Net;

namespace WebAgent.Settings
{
    /// <summary>
    /// Holds a status code and body text. The body is empty, not null, when there is no body or an
    /// error occurred.
    /// </summary>
    public class RestResponse
    {

        /// <summary>
        /// Gets the response (in UTF8 string)
        /// </summary>
        public string ResponseString { get; }

        /// <summary>
        /// Gets the response status code
        /// </summary>
        public HttpStatusCode StatusCode { get; }

        /// <summary>
        /// Used for failures and non-OK results, which carry an empty response string.
        /// </summary>
        public RestResponse(HttpStatusCode statusCode)
            : this(statusCode, string.Empty)
        {
        }

        public RestResponse(HttpStatusCode statusCode, string responseString)
        {
            this.StatusCode = statusCode;
            this.ResponseString = responseString;
        }
    }
}
