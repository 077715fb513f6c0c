using System;
using System.Security.Cryptography;

namespace PrePoMax.Mcp
{
    public static class McpAccessToken
    {
        /// <summary>
        /// 32 random bytes give 44 Base64 characters. The one trailing '=' is trimmed, leaving 43.
        /// </summary>
        private const int ByteCount = 32;

        public static string Generate()
        {
            byte[] bytes = new byte[ByteCount];
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(bytes);
            }
            // URL safe Base64
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        public static bool IsMatch(string expected, string offered)
        {	// The time does not depend on where the first difference is: a guesser filling in
            // the token one character at a time would learn nothing from it.
            if (string.IsNullOrEmpty(expected) || offered == null) return false;
            // Different lengths alone make the result false: "abc" against "ab" gives 3 ^ 2 = 1.
            int difference = expected.Length ^ offered.Length;
            for (int i = 0; i < expected.Length; i++)
            {
                int other = i < offered.Length ? offered[i] : 0;
                difference |= expected[i] ^ other;
            }
            return difference == 0;
        }
    }
}
