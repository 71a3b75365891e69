// Stands in for Nancy's Request: method, path, query string, content type and the body, read
// whole before the route runs. A form body is also parsed into Form.
using System;
using System.IO;
using System.Text;

namespace Nancy
{
    public class Request
    {
        private readonly byte[] _body;

        public Request(string method, string path, string query, string contentType, byte[] body)
        {
            Method = method;
            Path = path;
            ContentType = contentType ?? string.Empty;
            _body = body ?? new byte[0];
            QueryValues = ParseForm(query);
            FormValues = IsForm ? ParseForm(BodyText) : new DynamicDictionary();
        }

        public string Method { get; private set; }

        /// <summary>
        /// The path below the host's base address, unescaped, starting with "/".
        /// </summary>
        public string Path { get; private set; }

        public string ContentType { get; private set; }

        public dynamic Query
        {
            get { return QueryValues; }
        }

        public dynamic Form
        {
            get { return FormValues; }
        }

        internal DynamicDictionary QueryValues { get; private set; }

        internal DynamicDictionary FormValues { get; private set; }

        /// <summary>
        /// A fresh stream over the body on each read.
        /// </summary>
        public Stream Body
        {
            get { return new MemoryStream(_body, false); }
        }

        internal string BodyText
        {
            get { return Encoding.UTF8.GetString(_body); }
        }

        internal bool IsForm
        {
            get { return ContentType.IndexOf("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) >= 0; }
        }

        internal bool IsJson
        {
            get
            {
                if (ContentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
                // A body sent without a form content type that looks like JSON is read as JSON.
                var text = BodyText.TrimStart();
                return !IsForm && text.StartsWith("{", StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Parses "a=1&amp;b=x+y" (a leading "?" is skipped); a name given twice keeps the last
        /// value.
        /// </summary>
        internal static DynamicDictionary ParseForm(string text)
        {
            var values = new DynamicDictionary();
            if (string.IsNullOrEmpty(text))
            {
                return values;
            }
            foreach (var pair in text.TrimStart('?').Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                var equals = pair.IndexOf('=');
                var name = equals < 0 ? pair : pair.Substring(0, equals);
                var value = equals < 0 ? string.Empty : pair.Substring(equals + 1);
                values[Unescape(name)] = Unescape(value);
            }
            return values;
        }

        private static string Unescape(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
    }
}
