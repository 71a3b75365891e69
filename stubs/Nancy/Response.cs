// Stands in for Nancy's Response: a status code, an optional content type and a body writer. A
// status code or a string converts to a Response, so routes and hooks may return either.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Nancy
{
    public class Response
    {
        public Response()
        {
            StatusCode = HttpStatusCode.OK;
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public HttpStatusCode StatusCode { get; set; }

        public string ContentType { get; set; }

        public IDictionary<string, string> Headers { get; set; }

        /// <summary>
        /// Writes the body; null means an empty body.
        /// </summary>
        public Action<Stream> Contents { get; set; }

        public static implicit operator Response(HttpStatusCode statusCode)
        {
            return new Response { StatusCode = statusCode };
        }

        public static implicit operator Response(string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
            return new Response
            {
                ContentType = "text/plain; charset=utf-8",
                Contents = stream => stream.Write(bytes, 0, bytes.Length)
            };
        }

        /// <summary>
        /// Turns what a route returned into a response: a Response, a status code (Nancy's, an
        /// int or System.Net's) or a string body. Null gives an empty 200.
        /// </summary>
        internal static Response FromRouteResult(object result)
        {
            if (result == null)
            {
                return new Response();
            }
            var response = result as Response;
            if (response != null)
            {
                return response;
            }
            var text = result as string;
            if (text != null)
            {
                return text;
            }
            if (result is HttpStatusCode || result is System.Net.HttpStatusCode || result is int)
            {
                return (HttpStatusCode)Convert.ToInt32(result);
            }
            throw new InvalidOperationException("A route returned an unsupported value of type " + result.GetType().FullName);
        }
    }
}
