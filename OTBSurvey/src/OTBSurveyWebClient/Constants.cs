using System;
using System.IO;

namespace OTBSurveyWebClient
{
    /// <summary>
    /// The service's names, paths, registry setting names, and the keys of this build. The keys and
    /// secrets are placeholders that the stand-ins share; a release build carries its own.
    /// </summary>
    public static class Constants
    {
        public const string SystemKeyBase = "Torritix";
        public const string ClientProductDisplayName = "Torritix Customer Connect";

        public const string WinSvcPipeBaseUri = "net.pipe://localhost/";
        public const string WinSvcPipeName = "TorritixCustomerConnect";
        public const string WinSvcEndpointName = "UiSession";
        public const string WcfAuthKey = "WCF-PLACEHOLDER-KEY";

        public const string DawsApiKey = "DAWS-PLACEHOLDER-KEY";
        public const string DawsSecretKey = "DAWS-PLACEHOLDER-SECRET";

        public const string OTBSApiKey = "OTBS-PLACEHOLDER-KEY";
        public const string OTBSSecretKey = "OTBS-PLACEHOLDER-SECRET";
        public const string OTBSApiKeyHeaderName = "X-Torritix-OTBSApiKey";
        public const string OTBSEventDateTimeHeaderName = "X-Torritix-EventDateTime";
        public const string OTBSHmacHeaderName = "X-Torritix-Hmac";

        public const string PlatinumApiKey = "PLATINUM-PLACEHOLDER-KEY";
        public const string PlatinumApiKeyCode = "PLATINUM-PLACEHOLDER-KEYCODE";
        public const string PlatinumSecretKey = "PLATINUM-PLACEHOLDER-SECRET";

        public static string PlatinumWebSvcEndPoint
        {
            get { return OTBSurvey.RegistryHelper.GetSetting(ConfigKey.PlatinumWebSvcEndPoint, "https://platinum.example/"); }
        }

        /// <summary>
        /// Value names under HKLM\SOFTWARE\Torritix\Torritix Customer Connect.
        /// </summary>
        public static class ConfigKey
        {
            public const string LogEventsToDaws = "LogEventsToDaws";
            public const string Debug_UseDebugCode = "Debug_UseDebugCode";
            public const string Debug_UseDevServer = "Debug_UseDevServer";
            public const string Debug_UseLocalResponseXMLFile = "Debug_UseLocalResponseXMLFile";
            public const string AppInstallType = "AppInstallType";
            public const string OriginallyFactoryInstalled = "OriginallyFactoryInstalled";
            public const string WebApiUrl = "WebApiUrl";
            public const string WebApiDevUrl = "WebApiDevUrl";
            public const string PlatinumWebSvcEndPoint = "PlatinumWebSvcEndPoint";
        }

        public static class File
        {
            /// <summary>
            /// The service's own folder, ending with a separator.
            /// </summary>
            public static string AppPath
            {
                get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; }
            }

            public static string AppDataPath
            {
                get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), SystemKeyBase, ClientProductDisplayName); }
            }

            /// <summary>
            /// The folder that the tray and survey programs, running as the user, write to.
            /// </summary>
            public static string AppDataUnlockedPath
            {
                get { return Path.Combine(AppDataPath, "Unlocked"); }
            }

            public const string TrayAppExe = "OTBSTray.exe";
            public const string SurveyXMLFileName = "_TorritixOTBS.xml";
            public const string SurveyExeFileName = "OTBSurveyFrame.exe";
            public const string SurveyRtfFileName = "_ReviewGuidelines.rtf";
        }
    }

    /// <summary>
    /// The web API's methods; WebUtils appends the member's name to the base address.
    /// </summary>
    public enum EventType
    {
        RegisterSystem,
        AppConfig,
        SurveyRequest,
        SurveyResults
    }
}
