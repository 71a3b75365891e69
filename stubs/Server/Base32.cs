// Stands in for the file service's provider ids: RFC 4648 Base32 (A-Z2-7, '=' padding).
using System;
using System.Collections.Generic;
using System.Text;

namespace WebAgent.Server
{
    public static class Base32
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string Encode(byte[] data)
        {
            var builder = new StringBuilder((data.Length + 4) / 5 * 8);
            int buffer = 0;
            int bits = 0;
            foreach (var b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    builder.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            if (bits > 0)
            {
                builder.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            }
            while (builder.Length % 8 != 0)
            {
                builder.Append('=');
            }
            return builder.ToString();
        }

        public static string EncodeText(string text)
        {
            return Encode(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Returns null for text that is not Base32.
        /// </summary>
        public static byte[] Decode(string text)
        {
            var output = new List<byte>();
            int buffer = 0;
            int bits = 0;
            foreach (var c in text.TrimEnd('='))
            {
                var value = Alphabet.IndexOf(char.ToUpperInvariant(c));
                if (value < 0)
                {
                    return null;
                }
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    output.Add((byte)((buffer >> (bits - 8)) & 255));
                    bits -= 8;
                }
            }
            return output.ToArray();
        }

        public static string DecodeText(string text)
        {
            var bytes = Decode(text);
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }
    }
}
