using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace DawsClient
{
  /// <summary>
  /// Class HttpHelper.
  /// </summary>
  internal static class HttpHelper
  {
    /// <summary>
    /// Converts a NameValueCollection into a query string format.
    /// </summary>
    /// <param name="nvc">The NameValueCollection</param>
    /// <returns>A string containing the query string of the NameValueCollection</returns>
    public static string ConvertToQueryString(this NameValueCollection nvc)
    {
      // Keys and values are URL-encoded here, but the hash is computed over the raw values, so the
      // server has to decode them before it verifies the signature.
      var array = (from key in nvc.AllKeys
                   from value in nvc.GetValues(key)
                   select string.Format("{0}={1}", HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(value)))
                 .ToArray();

      // The result always starts with "?", so the base URL must not already contain a query
      // string.
      return "?" + string.Join("&", array);
    }

    /// <summary>
    /// Creates the URL.
    /// </summary>
    /// <param name="baseUrl">The base URL.</param>
    /// <param name="queryStringParameters">The query string parameters.</param>
    /// <returns>A string containing the URL.</returns>
    public static string CreateUrl(string baseUrl, NameValueCollection queryStringParameters)
    {
      return baseUrl + ConvertToQueryString(queryStringParameters);
    }
  }
}
