/*
 * WebClient subclass that, on construction, adds a user-agent header built from the assembly
 * version and switches to the system proxy when one is found. The proxy lookup is tried as the
 * desktop user first and then as the process itself, and any failure leaves the default proxy in
 * place.
 */
using System;
using System.Net;
using System.Reflection;
using log4net;

using DawsClient;

namespace OTBSurvey
{
    public class OTBWebClient : WebClient
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        public OTBWebClient() : base()
        {
            Version appVersion = Assembly.GetExecutingAssembly().GetName().Version;

            // UserAgent
            string userAgent =
                $"Torritix Customer Connect/{appVersion}";
            Headers.Add("user-agent", userAgent);

            // Enable proxy

            bool usingProxy = EnableProxy();

            Log.DebugFormat("Web Client instantiated with user-agent header \"{0}\"; Using Proxy: {1}", userAgent, usingProxy);
        }

        private bool EnableProxy()
        {
            try
            {
                Uri proxyUri = null;

                bool success = Impersonator.RunImpersonated(() =>
                {
                    proxyUri = NetworkUtils.GetSystemProxy("http://updater.example/noauth/pingURL");
                }, "Getting Proxy");

                // RunImpersonated reporting false leads to a second lookup under the process's own
                // identity.
                if (!success)
                {
                    proxyUri = NetworkUtils.GetSystemProxy("http://updater.example/noauth/pingURL");
                }

                if (proxyUri != null)
                {
                    // The true argument makes local addresses bypass this proxy.
                    WebProxy proxy = new WebProxy(proxyUri, true);
                    this.Proxy = proxy;
                    Log.InfoFormat("Using proxy server: {0}", proxyUri);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Not using proxy due to error: {0}", ex.Message);
            }

            return false;
        }

    }
}
