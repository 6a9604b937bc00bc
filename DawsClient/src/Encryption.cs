using System;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DawsClient
{
    /// <summary>
    /// Class Encryption.
    /// </summary>
    internal class Encryption
    {
        /// <summary>
        /// Computes the hash of the name value collection.
        /// </summary>
        /// <param name="secretKey">The secret key.</param>
        /// <param name="nvc">The name-value collection.</param>
        /// <returns>A string containing the hash of the NameValueCollection.</returns>
        public static string ComputeHash(string secretKey, NameValueCollection nvc)
        {
            StringBuilder sb = new StringBuilder();

            // Keys are sorted with the default string comparer and joined as key=value with "|".
            // For example, a=1 and b=2 give "a=1|b=2". The server must rebuild exactly this string
            // from the unencoded values.
            foreach(var key in nvc.AllKeys.OrderBy(k => k))
            {
                // The hmac entry is skipped whatever its case.
                if(key.ToLower() != "hmac")
                    sb.AppendFormat("{0}={1}|", key, nvc[key]);
            }

            string valueToHash = sb.ToString().TrimEnd('|');
            string hash = ComputeHash(secretKey, valueToHash);

            return hash;
        }

        /// <summary>
        /// Computes the hash of the stringToHash.
        /// </summary>
        /// <param name="secretKey">The secret key.</param>
        /// <param name="stringToHash">The string to hash.</param>
        private static string ComputeHash(string secretKey, string stringToHash)
        {
            byte[] key = Encoding.UTF8.GetBytes(secretKey);
            byte[] value = Encoding.UTF8.GetBytes(stringToHash);
            string hash;

            // The HMAC-SHA256 key is the UTF-8 bytes of the secret, and the 32-byte result is sent
            // as 44 characters of Base64.
            using (HMACSHA256 hmacsha256 = new HMACSHA256(key))
            {
                byte[] hashBytes = hmacsha256.ComputeHash(value);
                hash = Convert.ToBase64String(hashBytes);
            }

            return hash;
        }
    }
}
