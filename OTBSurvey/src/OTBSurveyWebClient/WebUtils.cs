/*
 * Sends signed HTTP requests to a web API and gathers device and OS facts. WebUtils picks the base
 * URL from registry settings, switching to the dev URL when the debug flag is 1, and appends the
 * event type name. CreateRequest builds an HttpWebRequest with API-key, timestamp and HMAC headers
 * plus an optional proxy. sendWebRequest writes the body and returns the response or null, and
 * GetWebResponseText reads the body back. DeviceInfo queries WMI, the raw SMBIOS table, the
 * registry, a native DLL and a text file, and caches most results in static strings where empty
 * means "not yet known".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Diagnostics;
using log4net;

namespace OTBSurveyWebClient
{
    public static class WebUtils
    {
        private static readonly ILog Log = DawsClient.Logging.GetWinServiceLogger();

        /// <summary>
        /// Read from the registry on every access, so a changed setting applies to the next
        /// request. A built-in default is used when the setting is missing.
        /// </summary>
        static string EventUrlBase
        {
            get { return OTBSurvey.RegistryHelper.GetSetting(Constants.ConfigKey.WebApiUrl, "https://api.example/api/"); }
        }

        static string EventUrlDevBase
        {
            get { return OTBSurvey.RegistryHelper.GetSetting(Constants.ConfigKey.WebApiDevUrl, "https://api-staging.example/api/"); }
        }

        /// <summary>
        /// Returns null when any step throws, and that includes HTTP error statuses, because
        /// GetResponse throws WebException for them. Callers must handle null and own the returned
        /// response.
        /// </summary>
        public static HttpWebResponse sendWebRequest(EventType eventType, string restfulMethod, string httpType, string httpRequest)
        {
            HttpWebResponse httpResponse = null;
            var sw = new Stopwatch();
            try
            {
                var eventUrl = EventUrlBase;
                // The dev base is used only when Debug_UseDevServer is exactly the integer 1.
                if (OTBSurvey.RegistryHelper.GetSetting(Constants.ConfigKey.Debug_UseDevServer, 0) == 1)
                {
                    Log.DebugFormat("Using Dev Server {0}", EventUrlDevBase);
                    eventUrl = EventUrlDevBase;
                }
                // The enum name is appended directly, so the base must end with a slash. For
                // example, SurveyResults gives base + "SurveyResults".
                eventUrl = eventUrl + eventType.ToString();
                HttpWebRequest request = CreateRequest(eventUrl, restfulMethod, httpType, httpRequest, Constants.OTBSApiKey, Constants.OTBSSecretKey);

                // Times are in milliseconds: 360000 ms is six minutes for the response and the
                // 100-Continue wait, and 300000 ms is five minutes for stream reads and writes.
                request.Timeout = 360000;
                request.ReadWriteTimeout = 300000;
                request.ContinueTimeout = 360000;

                // The stopwatch times the body upload and the wait for the response, not the
                // building of the request.
                sw.Start();
                // For GET, CreateRequest already appended httpRequest to the URL, so no body is
                // sent.
                if (restfulMethod != "GET")
                {
                    // UTF-16 bytes are sent only for SurveyResults when UTFSetting is "utf-16".
                    // Every other body has its encoding declaration rewritten to utf-8 and is sent
                    // as UTF-8.
                    Byte[] bytes = Encoding.Unicode.GetBytes(httpRequest);
                    if (eventType == EventType.SurveyResults && OTBSurvey.State.Default.UTFSetting == "utf-16")
                    {
                        request.ContentType = "application/xml; charset=utf-16";
                    }
                    else
                    {
                        // Both spellings are rewritten so that the XML declaration matches the
                        // UTF-8 bytes. Any other "utf-16" text in the body is changed as well.
                        var inString = httpRequest.Replace("utf-16", "utf-8");
                        inString = inString.Replace("UTF-16", "utf-8");
                        bytes = Encoding.UTF8.GetBytes(inString);
                    }
                    // ContentLength counts bytes, not characters. For example, "é" is two bytes in
                    // UTF-8, and two in UTF-16 as well.
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush();
                    }
                }
                httpResponse = (HttpWebResponse)request.GetResponse();
                sw.Stop();
            }
            catch (WebException ex)
            {
                Log.Error("Web Exception logging event.", ex);
                // Closing the error response releases its connection, and the method then returns
                // null.
                if (ex.Response != null) ex.Response.Close();
            }
            catch (Exception ex)
            {
                Log.Error("Exception logging event.", ex);
            }
            // This is logged on failure too, showing the time until the failure, or 0 if the
            // stopwatch never started.
            Log.DebugFormat("Response received in {0}ms for web request {1}.", sw.ElapsedMilliseconds, eventType);
            return httpResponse;
        }

        /// <summary>
        /// Returns the whole body as a string, or "" when reading fails, for instance when given
        /// the null that a failed sendWebRequest returns. The caller still owns the response.
        /// </summary>
        public static string GetWebResponseText(HttpWebResponse response)
        {
            string webResponse = "";
            try
            {
                var webResponseStream = response.GetResponseStream();
                var readStream = new StreamReader(webResponseStream);
                webResponse = readStream.ReadToEnd();
                readStream.Close();
                webResponseStream.Close();



            }
            catch (Exception ex)
            {
                Log.Error("Exception getting app config.", ex);
            }
            return webResponse;
        }

        /// <summary>
        /// For GET the query text is appended to the base URL; for other methods it is ignored here
        /// and written later as the body by the caller. An httpType of exactly "XML" gives an XML
        /// content type, and anything else gives JSON.
        /// </summary>
        public static HttpWebRequest CreateRequest(string baseUrl, string restfulMethod, string httpType, string httpRequest, string apiKey, string secretKey)
        {
            string eventUrl = baseUrl;
            if (restfulMethod == "GET")
            {
                eventUrl += httpRequest;
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(eventUrl);
            request.Method = restfulMethod;
            if (httpType == "XML")
            {
                request.ContentType = "application/xml; charset=utf-8";
            }
            else
            {
                request.ContentType = "application/json; charset=utf-8";
            }

            // Hash
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            // The signed text is the UTC timestamp with milliseconds, the method and the absolute
            // URI, joined by commas, as in "<timestamp>,POST,<absolute URI>".
            // Encryption.ComputeHash uppercases the secret, computes HMAC-SHA256 over the UTF-8
            // bytes and returns Base64, so the receiver must rebuild the same text to verify it.
            string stringToHash = timestamp;
            stringToHash += "," + request.Method;
            // AbsoluteUri is the escaped form that Uri produces, and for GET it includes the
            // appended query, so the query is covered by the signature.
            stringToHash += "," + request.RequestUri.AbsoluteUri;
            Log.DebugFormat("string to hash is: {0}", stringToHash);
            string hmac = Encryption.ComputeHash(secretKey, stringToHash);

            // Create Http Headers
            request.Headers.Add(Constants.OTBSApiKeyHeaderName, apiKey);
            // The header must carry the exact timestamp string that was hashed, or the receiver
            // cannot reproduce the HMAC.
            request.Headers.Add(Constants.OTBSEventDateTimeHeaderName, timestamp);
            request.Headers.Add(Constants.OTBSHmacHeaderName, hmac);

            // A proxy is set only when the system proxy does not bypass the base URL and names
            // another address than the URL itself, and it authenticates with the service
            // account's default credentials.
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            // The proxy decision is made from baseUrl alone, not from the full event URL with its
            // query.
            bool bypassURL = proxy.IsBypassed(new Uri(baseUrl));
            var uri = proxy.GetProxy(new Uri(baseUrl));
            if (!bypassURL && uri != new Uri(baseUrl))
            {
                var yourProxy = new WebProxy(uri);
                yourProxy.Credentials = CredentialCache.DefaultCredentials;
                request.Proxy = yourProxy;
            }

            return request;
        }
    }

    /// <summary>
    /// Collects device facts from several system sources. Each getter logs and swallows its errors
    /// and returns whatever value is cached.
    /// </summary>
    public static class DeviceInfo
    {
        /// <summary>
        /// Uppercases the platform name and returns a fixed spelling for the first keyword found.
        /// Order matters: a name containing two keywords maps to the one tested first. With no
        /// match, the raw cached name is returned, which may be empty.
        /// </summary>
        public static string LOB()
        {
            try
            {
                string PlatformName = GetPlatformName();

                if (PlatformName.ToUpper().Contains("LOB"))
                    return "LOB";
                if (PlatformName.ToUpper().Contains("INSPIRON"))
                    return "Inspiron";
                if (PlatformName.ToUpper().Contains("VENUE"))
                    return "Venue";
                if (PlatformName.ToUpper().Contains("LATITUDE"))
                    return "Latitude";
                if (PlatformName.ToUpper().Contains("XPS"))
                    return "XPS";
                if (PlatformName.ToUpper().Contains("VOSTRO"))
                    return "Vostro";
                if (PlatformName.ToUpper().Contains("PRECISION"))
                    return "Precision";
                if (PlatformName.ToUpper().Contains("ALIENWARE"))
                    return "Alienware";
                if (PlatformName.ToUpper().Contains("OPTIPLEX"))
                    return "Optiplex";
            }
            catch (Exception ex)
            {
                Log.Error("Error getting platform name.", ex);
            }

            return _platformName;
        }

        /// <summary>
        /// Cache fields in which string.Empty means "not fetched yet". A getter that stores null
        /// never refetches, because null is not equal to string.Empty. The service tag field is
        /// refetched on every call.
        /// </summary>
        private static string _serviceTag = string.Empty;
        private static string _platformName = string.Empty;
        private static string _platformId = string.Empty;
        private static string _displaySize = string.Empty;
        private static string _dpi = string.Empty;
        private static string _languageCultureName = string.Empty;
        private static string _osTypeId = string.Empty;
        private static string _osVersion = string.Empty;
        private static string _osOtherId = string.Empty;
        private static string _ocd = string.Empty;
        private static string _bios = string.Empty;
        private static readonly ILog Log = DawsClient.Logging.GetWinServiceLogger();

        /// <summary>
        /// Takes the Name of the last Win32_ComputerSystemProduct object. A null Name leaves the
        /// cache empty, so the next call queries again.
        /// </summary>
        public static string GetPlatformName()
        {
            try
            {
                if (_platformName == string.Empty)
                {
                    var searcher = new System.Management.ManagementObjectSearcher(
                        "root\\CIMV2",
                        "SELECT * FROM Win32_ComputerSystemProduct");
                    foreach (System.Management.ManagementObject queryObj in searcher.Get())
                    {
                        _platformName = queryObj["Name"] != null ? queryObj["Name"].ToString().Trim() : string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting platform name.", ex);
            }

            return _platformName;
        }

        /// <summary>
        /// Eight unsigned 16-bit fields making 16 bytes, laid out like the Windows SYSTEMTIME
        /// structure, into which the binary EndTimeStamp value is copied.
        /// </summary>
        private struct SYSTEMTIME
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
            public short Year;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
            public short Month;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
            public short DayOfWeek;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
            public short Day;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
            public short Hour;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
            public short Minute;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
            public short Second;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
            public short Milliseconds;
        }


        /// <summary>
        /// Reads the raw SMBIOS table through WMI and takes a 16-bit value from the first structure
        /// of type 208, formatted as four hex digits.
        /// </summary>
        public static string GetPlatformId()
        {
            try
            {
                if (_platformId == string.Empty)
                {
                    byte[] data = new byte[2];
                    uint size = 0;
                    short Result = 0;

                    // Search for object providing raw SMBIOS firmware table
                    var searcher = new System.Management.ManagementClass("\\root\\wmi:MSSMBios_RawSMBiosTables");
                    var options = new System.Management.EnumerationOptions();
                    options.EnumerateDeep = true;

                    // When several instances exist, the data and size of the last one are used.
                    var queryObj = searcher.GetInstances(options);

                    foreach (System.Management.ManagementObject mo in queryObj)
                    {
                        // Access byte data member of the property bank
                        data = (byte[])mo.Properties["SMBiosData"].Value;
                        size = (uint)mo.Properties["Size"].Value;
                    }

                    // Search for Type 208 structure
                    for (int i = 0; i < size; i += 2)
                    {
                        // Bytes 8 and 9 form a little-endian word. For example, 0x34 at offset 8
                        // and 0x12 at offset 9 give 0x1234, formatted as "1234"; X4 pads shorter
                        // values to four digits.
                        if (data[i] == 208)
                        {
                            int highByte = data[i + 9];
                            int lowByte = data[i + 8];
                            Result = (short)(highByte * 256 + lowByte);
                            _platformId = Result.ToString("X4");
                            break;
                        }

                        // Jumps past the formatted area, then stops at the first of the two zero
                        // bytes. The loop's i += 2 then lands on the next header. For example, a
                        // length of 24 followed by "A\0\0" moves i from 0 to 25, then to 27.
                        i = i + data[i + 1];
                        while ((data[i] != 0) || (data[i + 1] != 0))
                        {
                            i++;
                        }
                    }

                    // While no ID is found the cache stays empty, so this telemetry event is sent
                    // again on every call.
                    if (_platformId.Trim() == string.Empty)
                    {
                        // Platform ID is empty. This could be that the SMBIOS data is not available,
                        // or this is simply a test platform. Send this to AppInsights for monitoring.
                        var appProperties = new Dictionary<string, string>
                        {
                            { "AppVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString() }
                        };
                        var appMetrics = new Dictionary<string, double>();
                        OTBSurvey.Core.AppInsights.LogAppInsightsTrackEvent("EmptyBiosId", appProperties, appMetrics);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting platform ID.", ex);
            }

            return _platformId;
        }

        /// <summary>
        /// Tries the sources in turn: the native DLL, then the WMI classes ComputerSystemProduct,
        /// BIOS, SystemEnclosure and Baseboard. A later source is consulted only while the current
        /// value fails ValidateServiceTag, and an exception in one source just moves on to the
        /// next.
        /// </summary>
        public static string GetServiceTag()
        {
            try
            {
                try
                {
                    // A null result from the DLL is turned into an empty string so that the later
                    // checks and Trim calls work on a string.
                    _serviceTag = ServiceTagWrapper.GetServiceTagFromDll();
                    if (_serviceTag == null)
                    {
                        _serviceTag = string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error getting service tag from DLL.", ex);
                }

                try
                {
                    // Within each query, the first non-empty serial ends the loop, even if it
                    // later fails validation.
                    if (!ValidateServiceTag(_serviceTag))
                    {
                        var searcher = new System.Management.ManagementObjectSearcher(
                            "SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct");
                        foreach (System.Management.ManagementObject queryObj in searcher.Get())
                        {
                            _serviceTag = ((string)queryObj["IdentifyingNumber"]).Trim();
                            queryObj.Dispose();

                            if (_serviceTag != string.Empty)
                                break;
                        }
                        searcher.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error getting service tag from Win32_ComputerSystemProduct.", ex);
                }

                try
                {
                    if (!ValidateServiceTag(_serviceTag))
                    {
                        var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
                        foreach (System.Management.ManagementObject queryObj in searcher.Get())
                        {
                            _serviceTag = ((string)queryObj["SerialNumber"]).Trim();
                            queryObj.Dispose();

                            if (_serviceTag != string.Empty)
                                break;
                        }
                        searcher.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error getting service tag from Win32_BIOS.", ex);
                }

                try
                {
                    if (!ValidateServiceTag(_serviceTag))
                    {
                        var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_SystemEnclosure");
                        foreach (System.Management.ManagementObject queryObj in searcher.Get())
                        {
                            _serviceTag = ((string)queryObj["SerialNumber"]).Trim();
                            queryObj.Dispose();

                            if (_serviceTag != string.Empty)
                                break;
                        }
                        searcher.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error getting service tag from Win32_SystemEnclosure.", ex);
                }

                try
                {
                    if (!ValidateServiceTag(_serviceTag))
                    {
                        var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_Baseboard");
                        foreach (System.Management.ManagementObject queryObj in searcher.Get())
                        {
                            _serviceTag = ((string)queryObj["SerialNumber"]).Trim();
                            queryObj.Dispose();

                            if (_serviceTag != string.Empty)
                            {
                                // For example, "ABCD/1234567" becomes "1234567". A serial with no
                                // separator makes parts[1] throw; that is caught below and leaves
                                // the whole serial in place.
                                var parts = _serviceTag.Split(new[] { '/', '.', ',' }); // laptop baseboard serial numbers are typically <machine type>/<service tag>
                                _serviceTag = parts[1];
                                break;
                            }


                        }
                        searcher.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error getting service tag from Win32_SystemEnclosure.", ex);
                }

                // An invalid value is still returned after all sources are tried; it is only
                // logged.
                if (!ValidateServiceTag(_serviceTag))
                {
                    Log.Error("Invalid service tag found: " + _serviceTag);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting service tag.", ex);
            }

            return _serviceTag;
        }

        /// <summary>
        /// A tag is valid when it is non-blank, at most 7 characters long and made only of ASCII
        /// letters and digits. For example, "AB12CD3" passes, while "AB-12" and "ABCDEFGH" fail.
        /// </summary>
        public static bool ValidateServiceTag(string serviceTag)
        {
            if (string.IsNullOrWhiteSpace(serviceTag))
            {
                return false;
            }

            try
            {
                // The pattern allows an empty string, but blank input was already rejected above.
                System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("^[a-zA-Z0-9]*$");
                if (serviceTag == null || string.IsNullOrWhiteSpace(serviceTag) || serviceTag.Length > 7 || !reg.IsMatch(serviceTag))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public static string GetDisplaySize()
        {
            try
            {
                if (_displaySize == string.Empty)
                {
                    string path = System.IO.Path.Combine(Constants.File.AppDataUnlockedPath, "DPI.txt");
                    using (var sr = new StreamReader(path))
                    {
                        _displaySize = sr.ReadLine();
                    }
                    return _displaySize;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting display size.", ex);
            }
            return _displaySize;
        }

        public static string GetDPI()
        {
            try
            {
                if (_dpi == string.Empty)
                {
                    string path = System.IO.Path.Combine(Constants.File.AppDataUnlockedPath, "DPI.txt");
                    using (var sr = new StreamReader(path))
                    {
                        _dpi = sr.ReadLine();
                        _dpi = sr.ReadLine();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting DPI.", ex);
            }

            return _dpi;
        }

        public static string GetLanguageCultureName()
        {
            try
            {
                if (_languageCultureName == string.Empty)
                {
                    string path = System.IO.Path.Combine(Constants.File.AppDataUnlockedPath, "DPI.txt");
                    using (var sr = new StreamReader(path))
                    {
                        _languageCultureName = sr.ReadLine();
                        _languageCultureName = sr.ReadLine();
                        _languageCultureName = sr.ReadLine();
                    }
                }
            }
            catch (Exception ex)
            {
                _languageCultureName = "en-us";
                Log.Error("Error getting LanguageCultureName.", ex);
            }

            return _languageCultureName;
        }

        /// <summary>
        /// Fetches lazily. If the WMI query fails, the version stays empty and is retried on the
        /// next call.
        /// </summary>
        public static string GetOsVersion()
        {
            if (_osVersion == string.Empty)
                GetOsInfo();
            return _osVersion;
        }

        /// <summary>
        /// Fills the OS type, version and SKU fields from the last Win32_OperatingSystem object.
        /// The casts match the WMI property types: OSType is a uint16 and OperatingSystemSKU a
        /// uint32.
        /// </summary>
        private static void GetOsInfo()
        {
            try
            {
                var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                foreach (System.Management.ManagementObject queryObj in searcher.Get())
                {
                    _osTypeId = ((UInt16)queryObj["OSType"]).ToString();
                    _osVersion = (string)queryObj["Version"];
                    _osOtherId = ((UInt32)queryObj["OperatingSystemSKU"]).ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting OS Information.", ex);
            }
        }

        /// <summary>
        /// Misleading name - this is the platform ID
        /// </summary>
        public static string GetBiosInformation()
        {
            if (_bios == string.Empty)
                _bios = GetPlatformId();
            return _bios;
        }

        /// <summary>
        /// Returns the OOBE end date as an ISO-style UTC midnight string, cached after the first
        /// success.
        /// </summary>
        public static string GetOobeCompleteDate()
        {
            if (_ocd == string.Empty)
            {
                try
                {
                    // A full path, so GetValue tries the 64-bit registry view before the 32-bit
                    // one.
                    byte[] value = (byte[])OTBSurvey.RegistryHelper.GetValue(
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\OOBE\Stats",
                        "EndTimeStamp");
                    if (value != null)
                    {
                        SYSTEMTIME systemTime = new SYSTEMTIME();
                        // The struct is 16 bytes, so a value of at least that length is needed.
                        int sizeOfStruct = System.Runtime.InteropServices.Marshal.SizeOf(systemTime);
                        IntPtr ptrReadData = System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeOfStruct);
                        try
                        {
                            // Copies the first 16 bytes, so a shorter value throws and leaves the
                            // cache empty. The HGlobal block is freed either way.
                            System.Runtime.InteropServices.Marshal.Copy(value, 0, ptrReadData, sizeOfStruct);

                            systemTime = (SYSTEMTIME)System.Runtime.InteropServices.Marshal.PtrToStructure(ptrReadData, systemTime.GetType());
                        }
                        finally
                        {
                            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptrReadData);
                        }
                        // Numbers are not zero-padded: month 7 and day 3 give "-7-3".
                        _ocd = systemTime.Year + "-" + systemTime.Month + "-" + systemTime.Day;
                    }
                    else
                    {
                        // A fixed fallback date is used when the registry value is absent.
                        _ocd = "2000-1-1"; // for vm - since this doesnt exist.
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error getting OOBE Complete date.", ex);
                }

            }
            // The time suffix is always appended. If an exception left the cache empty, only
            // "T00:00:00.00Z" is returned and the next call tries again.
            return _ocd + "T00:00:00.00Z";
        }


        public class Browser
        {
            public string Name;
            public string Version;
        }

        /// <summary>
        /// Short key names paired with the device facts above.
        /// </summary>
        private static class InfoHeaderKeys
        {
            public static readonly string ServiceTag = "st";
            public static readonly string PlatformName = "pn";
            public static readonly string PlatformId = "pid";
            public static readonly string LanguageCultureName = "lc";
            public static readonly string OsVersion = "osver";
            public static readonly string OobeCompleteDate = "ocd";
        }

        public static class ServiceTagWrapper
        {
            /// <summary>
            /// A native export whose return value is marshalled from a BSTR. If the DLL cannot be
            /// loaded, the call throws, and GetServiceTag catches that and falls back to WMI.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("ServiceTagPlusPlus.dll", EntryPoint = "_GetServiceTag")]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            private static extern string _GetServiceTag();

            public static string GetServiceTagFromDll()
            {
                return _GetServiceTag();
            }
        }
    }
}
