using System;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Torritix.Pla.Common.Security
{
    public static class HmacHelper
    {
        /// <summary>
        /// 32 random bytes as Base64: fresh entropy for each request.
        /// </summary>
        public static string MakeRandomString()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// HMAC-SHA256, keyed with the secret's UTF-8 bytes, over the fields as key=value joined by
        /// "|" in the collection's own order; Base64.
        /// </summary>
        public static string GenerateHmac(string secretKey, NameValueCollection fields)
        {
            string toSign = string.Join("|", fields.AllKeys.Select(key => key + "=" + fields[key]));
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign)));
        }
    }
}
