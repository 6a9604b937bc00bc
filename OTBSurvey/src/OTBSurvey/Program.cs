using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;
using log4net.Config;

using ApplicationConstants = OTBSurveyWebClient.Constants;

namespace OTBSurvey
{
    /// <summary>
    /// The Windows service "Torritix Customer Connect".
    /// </summary>
    public class Program : ServiceBase
    {
        public Program()
        {
            ServiceName = ApplicationConstants.ClientProductDisplayName;
        }

        public static void Main()
        {
            Run(new Program());
        }

        protected override void OnStart(string[] args)
        {
            Start();
        }

        protected override void OnStop()
        {
            Controller.Instance.ShutDownService();
        }

        /// <summary>
        /// Sets up logging from the service's .config and its data folders, starts the message
        /// service's logging beside the start, and initializes the controller.
        /// </summary>
        public static bool Start()
        {
            XmlConfigurator.Configure();
            Directory.CreateDirectory(ApplicationConstants.File.AppDataUnlockedPath);
            Task.Run(() =>
            {
                if (Core.PlatinumLogging.InitializePlatinumLogging())
                    Core.PlatinumLogging.LogEventToPlatinum(Core.PlatinumLogging.Events.ApplicationStarted, new Dictionary<string, string>());
            });
            return Controller.Instance.Initialize();
        }
    }
}
