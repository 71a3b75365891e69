/*
 * Result of a REST call, fixed at construction: a status code with a string body, or, for
 * StreamRestResponse, a stream and content type in place of text.
 */
using System.Net;

namespace WebAgent.Settings
{
    public class RestResponse
    {
        public string Data { get; private set; }
        public HttpStatusCode StatusCode { get; private set; }

        /// <summary>
        /// A status-only response gets an empty string body, not null.
        /// </summary>
        public RestResponse(HttpStatusCode statusCode) : this(statusCode, string.Empty) {}

        public RestResponse(HttpStatusCode statusCode, string response)
        {
            StatusCode = statusCode;
            Data = response;
        }
    }

    public class StreamRestResponse : RestResponse
    {
        public System.IO.Stream Stream { get; private set; }
        public string ContentType { get; private set; }

        /// <summary>
        /// Data stays empty here because the body is in Stream, which nothing in this class closes.
        /// </summary>
        public StreamRestResponse(HttpStatusCode statusCode, System.IO.Stream stream, string contentType) : base (statusCode)
        {
            Stream = stream;
            ContentType = contentType;
        }
    }
}
