using System;
using System.Text;

namespace Veldetro.Core.Sitemap
{
    /// <summary>The login read from the launch pipe.</summary>
    public sealed class SmokeLoginCredentials
    {
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public string Email { get; }
        public string Password { get; }

        private SmokeLoginCredentials(string email, string password)
        {
            Email = email;
            Password = password;
        }

        /// <summary>
        /// The frame is UTF-8 of two non-empty fields parted by one NUL byte; any other frame, or
        /// bytes that are not valid UTF-8, gives null.
        /// </summary>
        public static SmokeLoginCredentials Parse(byte[] buffer, int count)
        {
            string text;
            try { text = StrictUtf8.GetString(buffer, 0, count); }
            catch (DecoderFallbackException) { return null; }
            var fields = text.Split('\0');
            if (fields.Length != 2 || fields[0].Length == 0 || fields[1].Length == 0) return null;
            return new SmokeLoginCredentials(fields[0], fields[1]);
        }
    }
}
