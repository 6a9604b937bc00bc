using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using log4net;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;


namespace DawsClient
{
    /// <summary>
    /// Device info class
    /// </summary>
    public static class DeviceInfo
    {
        #region Fields...

        /// <summary>
        /// Every cached value uses string.Empty to mean "not fetched yet". A lookup that fails or
        /// really returns empty is therefore tried again on every call.
        /// </summary>
        static private string _deviceInfoHeader = string.Empty;
        static private string _deviceInfoHeaderNoDetails = string.Empty;
        static private string _serviceTag = string.Empty;   // S/N
        static private string _platformName = string.Empty; // Win32_ComputerSystemProduct.Name (e.g., Inspiron N5110)
        static private string _platformId = string.Empty;   // SMBIOS Type 0xd0 (e.g., 0x0223 [This kind of conversion is 
                                                            //required to match meta.47_3223.x])
        static private string _eulaAcceptedSring = string.Empty;
        static private string _languageCultureName = string.Empty;
        private static Browser _browser = null;                        // Default browser info
        static private string _osTypeId = string.Empty;       // OS type; i.e. Win32_OperatingSystem.OSType (e.g. 18 [Win7=18, Win8=18])
        static private string _osVersion = string.Empty;      // OS version (e.g. 6.1.7601  [Win7; Kernel SP]; 6.2.9200  [Win8 RTM (not shown N/A)])
        static private string _osOtherId = string.Empty;      // Win32_OperatingSystem.OperatingSystemSKU (e.g. 4, 48)
        static private string _gigsFree = string.Empty;
        static private string _totalSystemMemory = String.Empty; // physical memory total, in MB (as GB as provided [no decmial point]).
        static private string _biosVersion = String.Empty; // installed BIOS version (e.g., A06)
        static private string _cpuName = String.Empty;   // installed CPU name (e.g., Intel i7 Quad Core 3.3GHz)
        static private string _geoId = string.Empty;     // GeoID (e.g., 244 for United States)
        static private string _dnv = string.Empty;       // DotNET versions
        static private string _ocd = string.Empty;       // OOBE Complete Date
        static private string _isTd = string.Empty;      // Is Test Device

        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// These short keys appear on the wire in the device info header, so renaming one changes
        /// what the server receives.
        /// </summary>
        private static class InfoHeaderKeys
        {
            public static readonly string ServiceTag = "st";
            public static readonly string PlatformName = "pn";
            public static readonly string PlatformId = "pid";
            public static readonly string EulaAccepted = "eula";
            public static readonly string LanguageCultureName = "lc";
            public static readonly string BrowserName = "bn";
            public static readonly string BrowserVersion = "bv";
            public static readonly string OsTypeId = "ostype";
            public static readonly string OsVersion = "osver";
            public static readonly string OsOtherId = "osother";
            public static readonly string GigsFreeSpace = "gbf";
            public static readonly string Memory = "m";
            public static readonly string BiosRevision = "br";
            public static readonly string OobeCompleteDate = "ocd";
            public static readonly string CpuName = "cpu";
            public static readonly string GeoId = "geoid";
            public static readonly string DotNetVersion = "dnv";
            public static readonly string IsTestDevice = "td";
        }

        /// <summary>
        /// Default browser information.
        /// </summary>
        public class Browser
        {
            public string Name;
            public string Version;
        }

        #endregion Fields

        #region Properties

        /// <summary>
        /// Gets the device info header.
        /// </summary>
        /// <param name="includeDetails">Determines if the device info header object only contains the service tag, or all of the details.</param>
        public static string GetDeviceInfoHeader(bool includeDetails)
        {
          // The two forms are cached separately, so the first call with each flag pays for its own
          // lookups.
          if (includeDetails)
          {
            if (_deviceInfoHeader == string.Empty)
            {
              var sb = new StringBuilder();

              // Each pair is written as key=value followed by ";", with no trailing separator
              // after the last pair. Values are not escaped, so a value containing ";" or "="
              // would confuse anyone parsing the header.
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.ServiceTag, GetServiceTag());
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.PlatformName, GetPlatformName());
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.PlatformId, GetPlatformId());
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.EulaAccepted, UserHasAgreedToEula());
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.LanguageCultureName, GetLanguageCultureName());
              // GetDefaultBrowser is called twice, but the second call returns the cached Browser
              // object.
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.BrowserName, GetDefaultBrowser().Name);
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.BrowserVersion, GetDefaultBrowser().Version);
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.OsTypeId, GetOsTypeId());
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.OsVersion, GetOsVersion());
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.OsOtherId, OsSku());
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.GigsFreeSpace, GetHardDriveGigsFree());
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.Memory, GetTotalSystemMemory());
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.BiosRevision, GetBiosVersion());
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.OobeCompleteDate, GetOobeCompleteDate());
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.CpuName, GetCpuName());
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.GeoId, GetGeoId());
              sb.AppendFormat("{0}={1};", InfoHeaderKeys.DotNetVersion, GetDotNetVersions());
              // This is the only pair with no trailing ";".
              sb.AppendFormat("{0}={1}", InfoHeaderKeys.IsTestDevice, GetIsTestDevice());

              _deviceInfoHeader = sb.ToString();

              Log.DebugFormat("Device Info Header: {0}", _deviceInfoHeader);
            }

            return _deviceInfoHeader;
          }

          else
          {
            if (_deviceInfoHeaderNoDetails == string.Empty)
            {
              var sb = new StringBuilder();

              sb.AppendFormat("{0}={1}", InfoHeaderKeys.ServiceTag, GetServiceTag());

              _deviceInfoHeaderNoDetails = sb.ToString();

              Log.DebugFormat("Device Info Header: {0}", _deviceInfoHeaderNoDetails);
            }

            return _deviceInfoHeaderNoDetails;
          }
        }

        /// <summary>
        /// Gets the name of the platform.
        /// </summary>
        private static string GetPlatformName()
        {
            try
            {
                if (_platformName == string.Empty)
                {
                    ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystemProduct");

                    foreach (ManagementObject mo in mos.Get())
                    {
                        // If WMI returns several rows, the last one wins.
                        _platformName = mo["Name"] != null ? mo["Name"].ToString().Trim() : string.Empty;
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
        /// Gets the platform id.
        /// </summary>
        private static string GetPlatformId()
        {
            try
            {
                if (_platformId == string.Empty)
                {
                    // This array is replaced by the SMBIOS data when WMI returns an instance; with
                    // no instance the size stays 0 and the loop below does not run.
                    byte[] myarr = { 0x00, 0x00 };
                    UInt32 myarrSize = 0;
                    Int16 result = 0;

                    ManagementClass managementClass = new ManagementClass(@"\root\wmi:MSSMBios_RawSMBiosTables");
                    EnumerationOptions options = new EnumerationOptions();

                    options.EnumerateDeep = true;
                    ManagementObjectCollection classCollection = managementClass.GetInstances(options);

                    // For loop to iterate each instance in ManagementObjectCollection object 
                    foreach (ManagementObject managementObject in classCollection)
                    {
                        // Setting values to primitive variables 
                        myarr = (byte[])managementObject.Properties["SMBiosData"].Value;
                        myarrSize = (UInt32)managementObject.Properties["Size"].Value;
                    }

                    // The loop walks SMBIOS structures. The byte at k is the structure type and
                    // the byte at k+1 is the length of the formatted area. Strings follow the
                    // formatted area and the structure ends with two zero bytes.
                    for (int k = 0; k < myarrSize; k += 2)
                    {
                        // Type 208 (0xD0) holds the platform id at offsets 8 and 9 of the
                        // structure, stored little-endian.
                        if (myarr[k] == 208)
                        {
                            int highByte = myarr[k + 9];
                            int lowByte = myarr[k + 8];

                            // Example: a low byte of 0x23 and a high byte of 0x02 give 0x0223,
                            // which is formatted as "0223".
                            result = (Int16)(highByte * 256 + lowByte);
                            _platformId = result.ToString("X4");
                            break;
                        }

                        // Advance the pointer to the next string.  This could be multiple end zeros after some strings. Setting a min pointer lenghth of 1.
                        k += myarr[k + 1];

                        // Advance K forward in the array until there are two sequential bytes as 0
                        while (!(myarr[k] == 0x00 && myarr[k + 1] == 0x00))
                        {
                            // This stops on the first 00 00 pair. The loop's k += 2 then steps
                            // over that terminator to the next structure header.
                            k++;
                        }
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
        /// Gets the service tag.
        /// </summary>
        public static string GetServiceTag()
        {
            /* http://msdn.microsoft.com/en-us/library/windows/desktop/aa394077(v=vs.85).aspx

              We're querying the identity number, which the following documentation says should be the service tag:
              http://msdn.microsoft.com/en-us/library/windows/desktop/aa394072(v=vs.85).aspx
            
              "Computer systems have different ways of identifying the chassis. Some identify the chassis with identifiers such as asset tracking numbers, 
               serial numbers, or other identifying markers. Others provide another label such as Part Number. Whatever the vendor's chassis identification 
               scheme, it must be reflected in the IdentifyingNumber property. Vendors can clarify the numbering scheme in the Version property, 
               for example as an asset tag, service manual comment, or descriptive comment. All the individual components that comprise a system enclosure 
               may also be uniquely identified with descriptive numbering using this property."

               We also fall back to get the SerialNumber from BIOS, in cases that the BIOS doesn't provide the service tag (skitch, old model, etc).
               (http://msdn.microsoft.com/en-us/library/windows/desktop/aa394077(v=vs.85).aspx)

                "The SerialNumber property identifies the serial number of a Win32_BIOS object. The serial number is taken from the system approval area."
            */
            try
            {
                // Only a 7-character identifier is accepted, from either source. Anything else
                // leaves the tag empty, so the lookup runs again on the next call.
                if (_serviceTag.Trim() == string.Empty)
                {
                    string serialNumber = "";

                    ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct");

                    foreach (ManagementObject mo in mos.Get())
                    {
                        serialNumber = ((string)mo["IdentifyingNumber"]).Trim();

                        if ((serialNumber != "") && (serialNumber.Length == 7))
                        {
                            _serviceTag = serialNumber;
                            break;
                        }
                    }

                    // The BIOS fallback runs whenever the product identifier gave no tag.
                    if (_serviceTag.Trim() == string.Empty)
                    {
                        mos = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");

                        foreach (ManagementObject mo in mos.Get())
                        {
                            serialNumber = ((string)mo["SerialNumber"]).Trim();

                            if ((serialNumber != "") && (serialNumber.Length == 7))
                            {
                                _serviceTag = serialNumber;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting service tag.", ex);
            }
            
            return _serviceTag;
        }

        /// <summary>
        /// Checks to see if the user has agreed to the EULA.
        /// </summary>
        /// <returns>Returns either 1 or 0 if the user has or has not agreed.</returns>
        public static string UserHasAgreedToEula()
        {
            try
            {
                if (_eulaAcceptedSring == string.Empty)
                {

                    // Either source is enough to report consent. The Win7 source is checked first
                    // and short-circuits the Win8 check.
                    var updatesEula = UserHasAgreedToTorritixUpdatesWin7() || UserHasAgreedToTorritixUpdatesWin8();

                    if (updatesEula)
                        _eulaAcceptedSring = "1";
                    else
                        _eulaAcceptedSring = "0";
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting EULA value.", ex);
            }

            return _eulaAcceptedSring;
        }

        private static bool UserHasAgreedToTorritixUpdatesWin7()
        {
            try
            {
                var val = RegistryHelper.GetValue("HKEY_LOCAL_MACHINE\\Software\\TORRITIX\\SupportSoftware", "Updates");

                // The registry value must be a string equal to "true", ignoring case. Any other
                // value, or a non-string that fails the cast, counts as no consent.
                if (val != null && ((string)val).ToLower() == "true")
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting Win7 Updates EULA value.", ex);
            }

            return false;
        }

        private static bool UserHasAgreedToTorritixUpdatesWin8()
        {
            var ucPath = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.System), @"OOBE\info\userchoices.xml");
            var ucPath64 = @"C:\Windows\Sysnative\OOBE\info\userchoices.xml";

            try
            {
                string tempUcPath = ucPath;

                try
                {
                    RegistryKey oKey = null;
                    // The presence of a Wow6432Node key is used to detect 64-bit Windows. In that
                    // case the Sysnative path is used so that a 32-bit process reads the real
                    // System32 and is not redirected.
                    if ((oKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"software\Wow6432Node")) != null)
                    {
                        tempUcPath = ucPath64;
                        oKey.Close();
                    }
                }
                catch
                {
                }

                if (System.IO.File.Exists(tempUcPath))
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    // DTDs are prohibited and no resolver is set, so loading the file cannot fetch
                    // external entities.
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    settings.XmlResolver = null;

                    XmlReader xReader = XmlReader.Create(tempUcPath, settings);
                    XmlDocument doc = new XmlDocument();

                    doc.Load(xReader);

                    // Consent is read from the first OEM checkbox value in the OOBE user choices
                    // file; only the text "true", ignoring case, means agreed.
                    XmlNode oobeCheckboxValue = doc.SelectSingleNode(@"oobe/oemdata/checkbox1/value");

                    if (oobeCheckboxValue != null && !string.IsNullOrEmpty(oobeCheckboxValue.InnerText))
                    {
                        return (oobeCheckboxValue.InnerText.ToLower() == "true");
                    }

                    xReader.Close();
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting Win8 Updates EULA value.", ex);
            }

            return false;
        }


        /// <summary>
        /// Gets the name of the default browser.
        /// </summary>
        private static Browser GetDefaultBrowser()
        {
            try
            {
                if (_browser == null)
                {
                    var browser = new Browser();

                    try
                    {
                        // If the path is empty or unreadable, the Name and Version fields stay
                        // null, and that Browser object is still cached.
                        var versionInfo = FileVersionInfo.GetVersionInfo(GetDefaultBrowserPath());

                        browser.Version = versionInfo.ProductVersion;
                        browser.Name = versionInfo.ProductName;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error getting default browser.", ex);
                    }

                    _browser = browser;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting browser info.", ex);
            }

            return _browser;
        }

        /// <summary>
        /// Gets the default browser's path
        /// Example Path: C:\Program Files (x86)\Mozilla Firefox\firefox.exe
        /// </summary>
        /// <returns>The default browser's full path.</returns>
        private static string GetDefaultBrowserPath()
        {
            string browser = string.Empty;
            RegistryKey key = null;

            try
            {
                //Getting the browser's full path is as easy as getting the value from:
                //HKEY_CLASSES_ROOT\HTTP\shell\open\command
                //in the 'Default' registry value
                key = Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);

                if (key == null)
                {
                    // This fallback key is opened and read in the same way as the command key.
                    key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http", false);
                }

                if (key != null)
                {
                    string browserCmd = key.GetValue(null) as string;

                    if (browserCmd != null)
                    {
                        // The command is lowercased and its quotes removed. Anything after the
                        // last ".exe", such as arguments, is cut off.
                        browser = browserCmd.ToLower().Replace("\"", "");

                        if (!browser.EndsWith("exe"))
                        {
                            browser = browser.Substring(0, browser.LastIndexOf(".exe") + 4);
                        }
                    }

                    key.Close();
                }
            }
            catch
            {
                return string.Empty;
            }

            return browser;
        }

        /// <summary>
        /// Gets the name of the language culture.
        /// </summary>
        private static string GetLanguageCultureName()
        {
            try
            {
                if (_languageCultureName == string.Empty)
                {
                    _languageCultureName = Thread.CurrentThread.CurrentUICulture.Name;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting LanguageCultureName.", ex);
            }

            return _languageCultureName;
        }

        /// <summary>
        /// Gets the os type id.
        /// </summary>
        private static string GetOsTypeId()
        {
            // One WMI query fills all three OS fields. Each getter triggers it only while its own
            // field is empty.
            if (_osTypeId == string.Empty)
            {
                GetOsInfo();
            }

            return _osTypeId;
        }

        /// <summary>
        /// Gets the os version.
        /// </summary>
        public static string GetOsVersion()
        {
            if (_osVersion == string.Empty)
            {
                GetOsInfo();
            }
          
            return _osVersion;
        }

        /// <summary>
        /// Gets the other id.
        /// </summary>
        private static string OsSku()
        {
            if (_osOtherId == string.Empty)
            {
                GetOsInfo();
            }

            return _osOtherId;
        }

        /// <summary>
        /// Gets the OS info.
        /// </summary>
        private static void GetOsInfo()
        {
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");

                foreach (ManagementObject mo in mos.Get())
                {
                    _osTypeId = ((UInt16)mo["OSType"]).ToString();
                    _osVersion = (string)mo["Version"];
                    _osOtherId = ((UInt32)mo["OperatingSystemSKU"]).ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting OS Information.", ex);
            }
        }

        /// <summary>
        /// Gets the hard drive gigs free.
        /// </summary>
        private static string GetHardDriveGigsFree()
        {
            try
            {
                if (_gigsFree == string.Empty)
                {
                    DriveInfo d = new DriveInfo("c");
                    long freeSpace = d.TotalFreeSpace;

                    // Integer division truncates, for example 15.9 GiB free becomes "15". Only
                    // drive C is measured.
                    _gigsFree = (freeSpace / 1024 / 1024 / 1024).ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting free hard disk space.", ex);
            }

            return _gigsFree;
        }

        /// <summary>
        /// Gets the total system memory.
        /// </summary>
        public static string GetTotalSystemMemory()
        {
            try
            {
                if (_totalSystemMemory == String.Empty)
                {
                    UInt64 memorySum = 0;
                    ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");

                    foreach (ManagementObject mo in mos.Get())
                    {
                        memorySum = (UInt64)mo["TotalPhysicalMemory"];
                    }

                    // 1048576 is 1024*1024, so the value is in MiB. For example, 8589934592 bytes
                    // gives "8192".
                    UInt64 MemoryInMB = memorySum / 1048576;

                    _totalSystemMemory = MemoryInMB.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting total system memory.", ex);
            }

            return _totalSystemMemory;
        }

        /// <summary>
        /// Gets the biosVersion.
        /// </summary>
        private static string GetBiosVersion()
        {
            try
            {
                if (_biosVersion == String.Empty)
                {
                    ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT SMBIOSBIOSVersion FROM WIN32_BIOS");

                    foreach (ManagementObject mo in mos.Get())
                    {
                        _biosVersion = (string)mo["SMBIOSBIOSVersion"];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting BIOS version.", ex);
            }

            return _biosVersion;
        }

        /// <summary>
        /// Gets the CPU name.
        /// </summary>
        private static string GetCpuName()
        {
            try
            {
                if (_cpuName == String.Empty)
                {
                    ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT Name FROM Win32_Processor");

                    foreach (ManagementObject mo in mos.Get())
                    {
                        _cpuName = (string)mo["Name"];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting CPU Name.", ex);
            }

            return _cpuName;
        }


        /// <summary>
        /// Native SYSTEMTIME structure.
        /// </summary>
        private struct SYSTEMTIME
        {
            /// <summary>
            /// Each field is marshalled as a 16-bit unsigned value, which matches the native
            /// 16-byte SYSTEMTIME layout.
            /// </summary>
            [MarshalAs(UnmanagedType.U2)]
            public short Year;
            [MarshalAs(UnmanagedType.U2)]
            public short Month;
            [MarshalAs(UnmanagedType.U2)]
            public short DayOfWeek;
            [MarshalAs(UnmanagedType.U2)]
            public short Day;
            [MarshalAs(UnmanagedType.U2)]
            public short Hour;
            [MarshalAs(UnmanagedType.U2)]
            public short Minute;
            [MarshalAs(UnmanagedType.U2)]
            public short Second;
            [MarshalAs(UnmanagedType.U2)]
            public short Milliseconds;
        };
        public enum _SL_GENUINE_STATE
        {
            SL_GEN_STATE_IS_GENUINE = 0x00000000,
            SL_GEN_STATE_INVALID_LICENSE = 0x00000001,
            SL_GEN_STATE_TAMPERED = 0x00000002,
            SL_GEN_STATE_LAST = 0x00000003
        }

        [DllImport("kernel32.dll")]
        private static extern int GetUserGeoID(int geoId);

        [DllImport("Slwga.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int SLIsGenuineLocal(ref Guid pAppId, ref _SL_GENUINE_STATE pGenuineState, IntPtr pUIOptions);


        /// <summary>
        /// Checks to see if this device is a test device or not.
        /// </summary>
        /// <returns>
        /// A boolean from 0 to 1 which denotes whether or not the device is a test device.
        /// </returns>
        private static string GetIsTestDevice()
        {
          try
          {
            // A test device caches "1"; any other device, or an exception, caches "0".
            if (_isTd == string.Empty)
              if (IsTestDevice())
                _isTd = "1";
              else
                _isTd = "0";
          }
          catch (Exception ex)
          {
            _isTd = "0";
            Log.Error("Error getting .NET Versions.", ex);
          }

          return _isTd;
        }

        /// <summary>
        /// Checks to see if this device is a testing device.
        /// </summary>
        private static bool IsTestDevice()
        {
          string keyPath;
          object value;

          // try test cert method first...

          try
          {
            // The presence of a certificate with this thumbprint in the machine root store marks a
            // test device.
            keyPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\SystemCertificates\\ROOT\\Certificates\\2BD63D28D7BCD0E251195AEB519243C13142EBC3";

            value = RegistryHelper.GetValue(keyPath, "Blob");

            if (value != null)
              return true;
          }
          catch
          {
            // Trying next option...
          }

          // try SLGA method...

          try
          {
            var AppId = new Guid("55c92734-d682-4d71-983e-d6ec3f16059f");
            var GenuineType = _SL_GENUINE_STATE.SL_GEN_STATE_IS_GENUINE;

            // The return code is ignored; only the state written back is checked, so any state
            // other than genuine counts as a test device.
            SLIsGenuineLocal(ref AppId, ref GenuineType, IntPtr.Zero);

            if (GenuineType == _SL_GENUINE_STATE.SL_GEN_STATE_IS_GENUINE)
              return false;

            return true;
          }
          catch
          {
            // Trying next option...
          }

          return false;
        }

        /// <summary>
        /// Gets any .NET versions that are installed on the device.
        /// </summary>
        /// <returns>A string containing any installed .NET versions</returns>
        private static string GetDotNetVersions()
        {
            try
            {
                if (_dnv == string.Empty)
                {
                    // Each version is appended with a trailing space and the result is trimmed,
                    // giving a space-separated list such as "2.0.50727 3.5 4.5.51209".
                    foreach (Version version in InstalledDotNetVersions())
                    {
                        _dnv += version + " ";
                    }

                    _dnv = _dnv.Trim();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting .NET Versions.", ex);
            }

            return _dnv;
        }

        private static Collection<Version> InstalledDotNetVersions()
        {
            Collection<Version> versions = new Collection<Version>();

            using RegistryKey installedVersions = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP");
            if (installedVersions != null)
            {
                string[] versionNames = installedVersions.GetSubKeyNames();
                foreach (string versionName in versionNames)
                {
                    using RegistryKey versionKey = installedVersions.OpenSubKey(versionName), clientKey = versionKey.OpenSubKey("Client"), fullKey = versionKey.OpenSubKey("Full");
                    GetDotNetVersion(versionKey, versionName, versions);
                    // The Client and Full subkeys are checked separately. Duplicate versions are
                    // dropped by the Contains check in GetDotNetVersion.
                    GetDotNetVersion(clientKey, versionName, versions);
                    GetDotNetVersion(fullKey, versionName, versions);
                }
            }

            return versions;
        }

        private static void GetDotNetVersion(RegistryKey parentKey, string subVersionName, Collection<Version> versions)
        {
            if (parentKey != null)
            {
                string installKey = Convert.ToString(parentKey.GetValue("Install"));
                if (installKey == "1")
                {
                    string version = Convert.ToString(parentKey.GetValue("Version"));

                    if (string.IsNullOrEmpty(version))
                    {
                        // When the Version value is missing, the key name is used instead. For
                        // example, "v4.0" becomes "4.0".
                        if (subVersionName.StartsWith("v"))
                        {
                            version = subVersionName.Substring(1);
                        }
                        else
                        {
                            version = subVersionName;
                        }
                    }

                    // A name that is not a valid version string, such as a non-version subkey,
                    // throws here, and the exception propagates out of InstalledDotNetVersions.
                    Version newestVersion = new Version(version);

                    if (!versions.Contains(newestVersion))
                    {
                        versions.Add(newestVersion);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the OOBE completion date.
        /// </summary>
        /// <returns>A string containing the OOBE completion date</returns>
        private static string GetOobeCompleteDate()
        {
            if (_ocd == string.Empty)
            {
                try
                {
                    const string keyPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\OOBE\\Stats";

                    const string valueName = "EndTimeStamp";

                    // The stored bytes are read as a native SYSTEMTIME, and only the first 16
                    // bytes are copied.
                    var value = (byte[])RegistryHelper.GetValue(keyPath, valueName);

                    if (value != null)
                    {
                        var systemTime = new SYSTEMTIME();

                        int sz = Marshal.SizeOf(systemTime);

                        IntPtr ptr = Marshal.AllocHGlobal(sz);
                        try
                        {
                            Marshal.Copy(value, 0, ptr, sz);

                            systemTime = (SYSTEMTIME)Marshal.PtrToStructure(ptr, systemTime.GetType());
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(ptr);
                        }

                        // The parts are not zero-padded, so a date such as 5 March 2013 becomes
                        // "2013-3-5".
                        _ocd = systemTime.Year + "-" + systemTime.Month + "-" + systemTime.Day;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error getting OOBE Complete date.", ex);
                }
            }

            return _ocd;
        }

        /// <summary>
        /// Gets the GEO ID.
        /// </summary>
        /// <returns>A string containing the GEO ID value</returns>
        private static string GetGeoId()
        {
            try
            {
                if (_geoId == string.Empty)
                {
                    // 16 is passed as the geo class argument; the numeric id that comes back is
                    // sent as it is.
                    _geoId = GetUserGeoID(16).ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting GeoId.", ex);
            }

            return _geoId;
        }
        #endregion Properties
    }
}
