using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace OTBSurveyWebClient
{
    class Encryption
    {
        public static string ComputeHash(string secretKey, NameValueCollection nvc)
        {
            var stb = new StringBuilder();

            //if the hmac key is passed, don't add it to string to hash.
            foreach (string k in nvc.AllKeys.OrderBy(k => k))
            {
                if (k.ToLower() != "hmac")
                    stb.AppendFormat("{0}={1}|", k, nvc[k]);
            }
            // remove the final |
            string stringToHash = stb.ToString().TrimEnd(new char[] { '|' });

            // now compute the hash using the string to hash
            string hash = ComputeHash(secretKey, stringToHash);
            return hash;

        }

        /// <summary>
        /// The secret is upper-cased with the invariant culture before use, so keys that differ
        /// only in case produce the same HMAC. The output is Base64 of HMAC-SHA256.
        /// </summary>
        public static string ComputeHash(string secretKey, string stringToHash)
        {
            byte[] key = System.Text.Encoding.UTF8.GetBytes(secretKey.ToUpper(CultureInfo.InvariantCulture));

            byte[] data = Encoding.UTF8.GetBytes(stringToHash);

            using (var hmacsha256 = new HMACSHA256(key))
            {
                byte[] hashBytes = hmacsha256.ComputeHash(data);
                return Convert.ToBase64String(hashBytes);
            }
        }

        /// <summary>
        /// Builds the same string as ComputeHash(secretKey, nvc), for logging or comparison; the
        /// two must change together.
        /// </summary>
        public static string WhatIHashed(NameValueCollection nvc)
        {

            var stb = new StringBuilder();

            //if the hmac key is passed, don't add it to string to hash.
            foreach (string k in nvc.AllKeys.OrderBy(k => k))
            {
                if (k.ToLower() != "hmac")
                    stb.AppendFormat("{0}={1}|", k, nvc[k]);
            }
            // remove the final |
            string stringToHash = stb.ToString().TrimEnd(new char[] { '|' });
            return stringToHash;
        }
    }
}
