using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Nuggets.Analytics.Extensions
{
    public static class AnalyticsExtensions
    {
        /// <summary>
        /// One-way SHA-256 of the UTF-8 bytes as lowercase hex: the same input gives the same id
        /// in every run, and the raw value can't be read back.
        /// </summary>
        public static string Hash(this string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                StringBuilder hex = new StringBuilder(digest.Length * 2);
                foreach (byte b in digest)
                    hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        /// <summary>
        /// Adds each pair (Item1 the key, Item2 the value). A null list adds nothing, and a key
        /// already there takes the new value instead of throwing.
        /// </summary>
        public static void SafeAddRange(this IDictionary<string, string> dictionary, List<Tuple<string, string>> pairs)
        {
            if (pairs == null)
                return;
            foreach (Tuple<string, string> pair in pairs)
                dictionary[pair.Item1] = pair.Item2;
        }
    }
}
