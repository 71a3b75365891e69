using System.Collections.Generic;
using System.Text;

namespace WebAgent
{
    internal static class StringUtilities
    {
        private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// Decodes RFC 4648 Base32 text, padded or not, into the UTF-8 string it carries; null
        /// when the text holds a character outside the alphabet.
        /// </summary>
        public static string Base32Decode(string text)
        {
            if (text == null)
            {
                return null;
            }

            var bytes = new List<byte>();
            var buffer = 0;
            var bits = 0;
            foreach (var c in text.TrimEnd('=').ToUpperInvariant())
            {
                var value = Base32Alphabet.IndexOf(c);
                if (value < 0)
                {
                    return null;
                }

                // Each character adds five bits; a whole byte is taken off the top as soon as
                // eight are buffered, and leftover bits at the end are padding.
                buffer = ((buffer << 5) | value) & 0xFFF;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    bytes.Add((byte)(buffer >> bits));
                }
            }

            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
