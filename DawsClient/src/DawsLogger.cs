using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using log4net;

namespace DawsClient
{
  /// <summary>
  /// Class that logs events to DAWS.
  /// </summary>
  public static class DawsLogger
  {
    private static readonly string DawsDeviceInfoHeaderName = "X-Torritix-DeviceInfo";
    private static readonly string DawsApiKeyHeaderName = "X-Torritix-DawsApiKey";

    private static readonly ILog Log = Logging.GetWinServiceLogger();

    private static string LogEventUrlBase
    {
      get
      {
        // Any registry value other than 1, including a missing one that falls back to 0, selects
        // the production endpoint.
        if (RegistryHelper.GetSetting("Debug_UseTestServerDaws", 0) == 1)
        {
          Log.Debug("Using TEST SERVER for DAWS.");
          return RegistryHelper.GetSetting("DawsTestServerUrl", "https://logging-test.example/Action/LogEvent");
        }

        return RegistryHelper.GetSetting("DawsServerUrl", "https://logging.example/Action/LogEvent");
      }
    }

    /// <summary>
    /// Logs an event in the DAWS system.
    /// </summary>
    /// <param name="evt">The event to log.</param>
    /// <returns>
    /// A boolean that denotes whether the event was successfully logged.
    /// </returns>
    public static bool LogEvent(Event evt)
    {
      // FileSize and ExitCode are nullable, so a missing value becomes an empty string here and is
      // then left out of the query by the IsNullOrEmpty checks below.
      return LogEvent(evt.ApiKey, evt.SecretKey, evt.EventType.ToString(), evt.EventDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), evt.AppVersion, evt.Url, evt.Filename, evt.FileVersion, evt.FileSize.ToString(), evt.ExitCode.ToString(), evt.ItemName, evt.AdditionalData1, evt.AdditionalData2, evt.EventTrackingCode);
    }


    /// <summary>
    /// Logs the event.
    /// </summary>
    /// <param name="apiKey">The API key.</param>
    /// <param name="secretKey">The secret key.</param>
    /// <param name="eventTypeName">Name of the event type.</param>
    /// <param name="eventDatetime">The event datetime which is assumed to be in local time. It will be converted to UTC.</param>
    /// <param name="appVersion">The application version number.</param>
    /// <param name="url">The download URL.</param>
    /// <param name="filename">The file name.</param>
    /// <param name="fileVersion">The file version.</param>
    /// <param name="fileSize">The file size (in bytes).</param>
    /// <param name="exitCode">The exit code.</param>
    /// <param name="itemName">The name of an item (i.e. driver) that this event applies to.</param>
    /// <param name="additionalData1">The additional data1.</param>
    /// <param name="additionalData2">The additional data2.</param>
    /// <param name="eventTrackingCode">The event tracking code.</param>
    /// <returns>A bool indicating success or failure.</returns>
    /// <remarks>
    /// <para>The Event Tracking Code is a way for multiple methods to track or correlate events.</para>
    /// </remarks>
    private static bool LogEvent(string apiKey, string secretKey, string eventTypeName, string eventDatetime, string appVersion,
      string url, string filename, string fileVersion, string fileSize, string exitCode, string itemName, string additionalData1,
      string additionalData2, string eventTrackingCode)
    {
      // Every failure, including network errors and bad status codes, ends as false rather than an
      // exception, so the caller must check the return value.
      try
      {
        // The event type and time are always sent, even when empty; every other field is added
        // only when it has a value so absent fields never reach the signature.
        NameValueCollection queryStringParameters = new NameValueCollection
                {
                    {"eventTypeName", eventTypeName},
                    {"eventDateTime", eventDatetime}
                };

        if (!string.IsNullOrEmpty(appVersion)) { queryStringParameters.Add("appVersion", appVersion); }
        if (!string.IsNullOrEmpty(url)) { queryStringParameters.Add("url", url); }
        if (!string.IsNullOrEmpty(filename)) { queryStringParameters.Add("filename", filename); }
        if (!string.IsNullOrEmpty(fileVersion)) { queryStringParameters.Add("fileVersion", fileVersion); }
        if (!string.IsNullOrEmpty(fileSize)) { queryStringParameters.Add("fileSize", fileSize); }
        if (!string.IsNullOrEmpty(exitCode)) { queryStringParameters.Add("exitCode", exitCode); }
        if (!string.IsNullOrEmpty(itemName)) { queryStringParameters.Add("itemName", itemName); }
        if (!string.IsNullOrEmpty(additionalData1)) { queryStringParameters.Add("additionalData1", additionalData1); }
        if (!string.IsNullOrEmpty(additionalData2)) { queryStringParameters.Add("additionalData2", additionalData2); }
        if (!string.IsNullOrEmpty(eventTrackingCode)) { queryStringParameters.Add("eventTrackingCode", eventTrackingCode); }

        // The parameters must be complete before this call, because the signature is computed over
        // the collection at that point; anything added afterwards would not be signed.
        var req = CreateDawsRequest(LogEventUrlBase, queryStringParameters, apiKey, secretKey);

        Stopwatch sw = new Stopwatch();
        sw.Start();

        // GetResponse throws a WebException for most non-success status codes, so the warning
        // branch below only sees responses the framework does not treat as errors.
        using (var res = (HttpWebResponse)req.GetResponse())
        {
          sw.Stop();

          // Only 200 counts as success; any other 2xx status is still reported as a failure.
          if (res.StatusCode == HttpStatusCode.OK)
          {
            Log.DebugFormat("Successfully logged {0} event; Response received in {1}ms.", eventTypeName, sw.ElapsedMilliseconds);
            return true;
          }

          else
          {
            Log.WarnFormat("Failed to log {0} event; HTTP Status Code {1}; Response received in {2}ms", eventTypeName, res.StatusCode, sw.ElapsedMilliseconds);
          }
        }
      }
      catch (WebException ex)
      {
        Log.Debug("Web Exception logging event.", ex);
      }
      catch (Exception ex)
      {
        Log.Debug("Exception logging event.", ex);
      }

      return false;
    }

    /// <summary>
    /// Creates an HTTP Web Request that has full support for DAWS.
    /// </summary>
    /// <param name="baseUrl">The base URL.</param>
    /// <param name="queryStringParameters">The query string parameters.</param>
    /// <param name="apiKey">The API key.</param>
    /// <param name="secretKey">The secret key.</param>
    /// <returns></returns>
    private static HttpWebRequest CreateDawsRequest(string baseUrl, NameValueCollection queryStringParameters, string apiKey, string secretKey)
    {
      // The timestamp is added before the hash so that it is covered by the signature. It uses UTC
      // and the same invariant format as the event time.
      queryStringParameters.Add("ts", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
      // The hmac entry is added after hashing, and ComputeHash skips any key named hmac, so the
      // signature never covers itself.
      queryStringParameters.Add("hmac", Encryption.ComputeHash(secretKey, queryStringParameters));
      string url = HttpHelper.CreateUrl(baseUrl, queryStringParameters);

      Log.DebugFormat("URL is: {0}", url);

      var req = (HttpWebRequest)WebRequest.Create(url);

      // The detailed header is cached after the first call, so every request after the first
      // reuses the same device snapshot.
      req.Headers.Add(DawsDeviceInfoHeaderName, DeviceInfo.GetDeviceInfoHeader(true));
      req.Headers.Add(DawsApiKeyHeaderName, apiKey);

      // The system proxy is resolved for the base URL only; the query string does not affect the
      // choice of proxy.
      IWebProxy proxy = WebRequest.GetSystemWebProxy();
      bool isBypassed = proxy.IsBypassed(new Uri(baseUrl));

      if (!isBypassed)
      {
        var proxyUri = proxy.GetProxy(new Uri(baseUrl));
        // A fresh proxy is built so the current user's default credentials are sent to proxies
        // that require authentication.
        var newProxy = new WebProxy(proxyUri) { Credentials = CredentialCache.DefaultCredentials };

        req.Proxy = newProxy;
      }

      return req;
    }
  }
}
