/*
 * Base64url without padding, the text encoding of activation codes and of the RSA key members.
 */
using System;

namespace ICNetHotTool
{
    public static class LicenseBase64
    {
        public static string Encode(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Padding is restored from the length, so text with or without it decodes; text that is
        /// not base64url throws FormatException.
        /// </summary>
        public static byte[] Decode(string text)
        {
            string s = text.Trim().Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
