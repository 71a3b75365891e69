using System.Net;
using System.IO;

namespace WebAgent.Settings
{
    /// <summary>
    /// Only successful results carry a stream. On failure, ResponseStream and ContentType are null.
    /// </summary>
    public class StreamRestResponse
    {
        public HttpStatusCode StatusCode { get; }

        /// <summary>
        /// The consumer is responsible for disposing this stream.
        /// </summary>
        public Stream ResponseStream { get;  }

        public string ContentType { get; }

        public StreamRestResponse(HttpStatusCode statusCode, Stream responseStream, string contentType)
        {
            this.StatusCode = statusCode;
            this.ResponseStream = responseStream;
            this.ContentType = contentType;
        }
    }
}
