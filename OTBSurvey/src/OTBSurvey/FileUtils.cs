using System;
using System.IO;
using log4net;

using ApplicationConstants = OTBSurveyWebClient.Constants;

namespace OTBSurvey
{
    /// <summary>
    /// The service's temporary files: each named by a fresh GUID and its kind's ending, in AppDataPath.
    /// </summary>
    internal static class FileUtils
    {
        private static readonly ILog Log = DawsClient.Logging.GetWinServiceLogger();

        public static void CleanOldTempFiles(string endsWith)
        {
            foreach (var file in Directory.GetFiles(ApplicationConstants.File.AppDataPath, "*" + endsWith))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Log.WarnFormat("Unable to delete old temp file {0}: {1}", file, ex.Message);
                }
            }
        }

        /// <summary>
        /// Downloads the file, first cleaning the old copies when asked; returns its path, or "" on failure.
        /// </summary>
        public static string DownloadToTempFile(string url, string fileName, bool cleanOldFiles)
        {
            try
            {
                if (cleanOldFiles)
                    CleanOldTempFiles(fileName);
                string path = Path.Combine(ApplicationConstants.File.AppDataPath, Guid.NewGuid() + fileName);
                using (var client = new OTBWebClient())
                    client.DownloadFile(url, path);
                return path;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Unable to download {0}: {1}", url, ex.Message);
                return "";
            }
        }
    }
}
