/*
 * Finds the system proxy, if any, that Windows would use for a given URL, returning null whenever
 * no separate proxy applies or the lookup fails.
 */
using System;
using log4net;
using System.Net;

namespace OTBSurvey
{
    public class NetworkUtils
    {
        private static readonly ILog Log = DawsClient.Logging.GetWinServiceLogger();

        // https://msdn.microsoft.com/en-us/library/aa384702(v=vs.85).aspx
        private const int InternetConnectionConfigured = 64;
        private const int InternetConnectionLan = 2;
        private const int InternetConnectionModem = 1;
        private const int InternetConnectionOffline = 32;
        private const int InternetConnectionProxy = 4;
        private const int InternetRasInstalled = 16;

        /// <summary>
        /// Returns null in three cases: the URL is bypassed, GetProxy hands back the test URL
        /// itself, or an exception occurs, such as a pingUrl the Uri constructor rejects; otherwise
        /// it returns the proxy URI.
        /// </summary>
        public static Uri GetSystemProxy(string pingUrl = "http://updater.example/noauth/pingURL")
        {
            try
            {
                // Get proxy info
                Uri someUriToTestWith = new Uri(pingUrl);

                var webProxyObject = WebRequest.GetSystemWebProxy();
                var isBypassed = webProxyObject.IsBypassed(someUriToTestWith);

                if (!isBypassed)
                {
                    // When no proxy is set this can return the test URI itself, which is no proxy.
                    var proxyUri = webProxyObject.GetProxy(someUriToTestWith);
                    // Uri equality compares by value, so a proxy equal to the test URL is returned
                    // as null.
                    return proxyUri == someUriToTestWith ? null : proxyUri;
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception getting getSystemProxy: {0}", ex.Message);
            }

            return null;
        }
    }
}
