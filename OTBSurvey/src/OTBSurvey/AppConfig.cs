/*
 * Fetches the web service's settings for this client, reads them from XML into AppConfig, and
 * decides on and carries out a client upgrade. GetAppConfig hands the raw answer to ReadAppConfig,
 * which turns an empty answer into null, "No Content" into a config holding only the current check
 * interval, and anything else into a deserialized AppConfig. A caller can pass the result to
 * UpgradeIsRequired and, when that is true, to UpgradeClient. Failures are logged and come back as
 * null or false rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using log4net;

namespace OTBSurvey
{
    /// <summary>
    /// The web service's settings for this client:
    /// &lt;AppConfig&gt;&lt;AppSurveyCheckInterval&gt;minutes&lt;/AppSurveyCheckInterval&gt;&lt;ClientVersion&gt;1.2.3.4&lt;/ClientVersion&gt;&lt;InstallerUrl&gt;url&lt;/InstallerUrl&gt;&lt;/AppConfig&gt;
    /// </summary>
    public class AppConfig
    {
        public double AppSurveyCheckInterval { get; set; }
        public string ClientVersion { get; set; }
        public string InstallerUrl { get; set; }
    }

    internal static class AppConfigUtil
    {
        private static readonly ILog Log = DawsClient.Logging.GetWinServiceLogger();

        /// <summary>
        /// Null when the answer could not be had or read. "No Content" keeps the current interval
        /// and offers no upgrade.
        /// </summary>
        public static AppConfig GetAppConfig()
        {
            return ReadAppConfig(OTBSurveyWebClient.WebServiceAPIs.GetAppConfig());
        }

        internal static AppConfig ReadAppConfig(string answer)
        {
            if (answer == "")
                return null;
            if (answer == "No Content")
                return new AppConfig { AppSurveyCheckInterval = State.Default.SurveyCheckInterval };
            try
            {
                // With DTDs prohibited, an answer carrying a DOCTYPE fails to read, lands in the
                // catch and gives null.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (var reader = XmlReader.Create(new StringReader(answer), settings))
                    return (AppConfig)new XmlSerializer(typeof(AppConfig)).Deserialize(reader);
            }
            catch (Exception ex)
            {
                Log.Error("Unable to read the AppConfig answer.", ex);
                return null;
            }
        }

        /// <summary>
        /// True when the offered version is newer than the running one.
        /// </summary>
        public static bool UpgradeIsRequired(AppConfig appConfig)
        {
            Version offered;
            return Version.TryParse(appConfig.ClientVersion, out offered) && offered > Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Downloads the installer and starts it; false when either fails.
        /// </summary>
        public static bool UpgradeClient(AppConfig appConfig)
        {
            Log.InfoFormat("Upgrading to version {0} from {1}", appConfig.ClientVersion, appConfig.InstallerUrl);
            // Passing true deletes earlier files ending in "_Installer.exe" before this download.
            string installer = FileUtils.DownloadToTempFile(appConfig.InstallerUrl, "_Installer.exe", true);
            if (installer == "")
                return false;
            try
            {
                // True means only that the process started; the install is not awaited.
                Process.Start(new ProcessStartInfo(installer) { UseShellExecute = false, WorkingDirectory = OTBSurveyWebClient.Constants.File.AppDataPath });
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Unable to start the installer.", ex);
                return false;
            }
        }
    }
}
