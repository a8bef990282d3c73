/*
 * IsAnonymousToken counts a token as anonymous unless its JWT payload decodes to JSON with a sub
 * claim; malformed input counts as anonymous. ComputeSha1 gives lowercase hex SHA-1 of UTF-8 text,
 * or empty for null or empty input.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Dalrotia.VPN.Core
{
    public static class JwtToken
    {
        public static bool IsAnonymousToken(string token)
        {
            var parts = token?.Split('.');
            if (parts == null || parts.Length != 3)
            {
                return true;
            }

            try
            {
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                // Base64url drops padding; e.g. a 22-character payload gets two '=' to make 24.
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))["sub"] == null;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }

    public static class Cryptography
    {
        public static string ComputeSha1(string text)
        {
            return string.IsNullOrEmpty(text) ? string.Empty : Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
