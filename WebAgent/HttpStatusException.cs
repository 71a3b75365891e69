/*
 * Exception that carries an HTTP status code and the request URI. ThumbnailModule turns it into a
 * response with that same status. Both values are written by GetObjectData and read back by the
 * protected serialization constructor.
 */
using System;
using System.Runtime.Serialization;
using System.Net;
using System.Security.Permissions;

namespace WebAgent
{
    [Serializable]
    public class HttpStatusException : Exception
    {
        public HttpStatusCode StatusCode { get; private set; }
        public Uri Uri { get; private set; }

        public HttpStatusException(HttpStatusCode statusCode, Uri uri)
        {
            StatusCode = statusCode;
            Uri = uri;
        }

        /// <summary>
        /// The keys "StatusCode" and "Uri" must match those written in GetObjectData, or
        /// deserialization fails.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        protected HttpStatusException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            StatusCode = (HttpStatusCode)info.GetInt32("StatusCode");
            Uri = (Uri)info.GetValue("Uri", typeof(Uri));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            // The enum value is stored here and read back with GetInt32, which converts it to its
            // numeric value.
            info.AddValue("StatusCode", StatusCode);
            info.AddValue("Uri", Uri);
            base.GetObjectData(info, context);
        }
    }
}
