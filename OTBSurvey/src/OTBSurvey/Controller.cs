/*
 * Runs the survey service's controller: one instance, started through Initialize, opens a
 * named-pipe WCF endpoint for the UI and then drives a polling loop on thread-pool timers. Each
 * poll fetches app configuration, may upgrade and stop the service, registers the machine once,
 * and asks the web service for a survey. A survey's XML and executable are downloaded and the user
 * is prompted through a tray process. Exit codes from the tray and survey processes decide whether
 * to re-prompt or re-run after 24 hours, or to send a real or default response. All progress lives
 * in State.Default and is saved after changes, so a later Initialize can resume reminders missed
 * while the service was down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using log4net;
using System.Xml;
using System.Text;
using System.Globalization;

using ApplicationConstants = OTBSurveyWebClient.Constants;
using System.Collections.Generic;

namespace OTBSurvey
{
    /// <summary>
    /// Three one-shot timers (poll, submit-later, prompt-later) each hold at most one pending
    /// callback, because every setter disposes the previous timer before creating a new one. Timer
    /// callbacks run on thread-pool threads and share State.Default with calls that arrive from the
    /// UI pipe. Dispose unhooks the power events, stops the timers and closes the host.
    /// </summary>
    public class Controller : IDisposable
    {
        private static readonly ILog Log = DawsClient.Logging.GetWinServiceLogger();
        private readonly AutoResetEvent _forcePollForUpdatesEvt = new AutoResetEvent(false);
        private readonly EventWaitHandle _stopThreadEvt = new EventWaitHandle(false, EventResetMode.ManualReset);
        private readonly EventWaitHandle _interruptWaitEvt = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// Each timer is created with an infinite period, so it fires once; it is re-created rather
        /// than changed, and the field always refers to the latest pending callback.
        /// </summary>
        private Timer _pollingTimer = null;
        private Timer _SubmitLaterTimer = null;
        private Timer _PromptUserLaterTimer = null;

        /// <summary>
        /// 24 hours in milliseconds, which is 86,400,000. It is the full delay before a deferred
        /// survey is re-run, and SetSubmitLaterTimer and SubmitLaterTimerExpired() both measure the
        /// remaining time against it.
        /// </summary>
        private readonly long _SubmitLaterTimerInterval = Convert.ToInt64(TimeSpan.FromHours(24).TotalMilliseconds);
        /// <summary>
        /// The same 24 hours, used as the delay before the survey offer is shown again;
        /// SetPromptUserLaterTimer and PromptUserLaterTimerExpired() measure against it.
        /// </summary>
        private readonly long _PromptUserLaterTimerInterval = Convert.ToInt64(TimeSpan.FromHours(24).TotalMilliseconds);

        /// <summary>
        /// Cache for getRtfLanguageFile. It is static, so there is one value per process, and an
        /// empty string means it has not been computed yet.
        /// </summary>
        private static string languageFile = "";

        /// <summary>
        /// Hosts UiOTBSWcfSession on a named pipe; it is set in Initialize and closed and cleared
        /// in Dispose.
        /// </summary>
        private ServiceHost _host;
        /// <summary>
        /// In-memory time of the latest poll timer expiry. It stays MinValue until the first expiry
        /// in this process, after which SetSurveyRequestTimer prefers it over the saved
        /// LastSurveyCheckDate.
        /// </summary>
        private DateTime _lastPollingTime = DateTime.MinValue;

        /// <summary>
        /// Returns the controller held by Inner, so every caller that goes through this property
        /// shares the same object and its timers.
        /// </summary>
        public static Controller Instance
        {
            get { return Inner.Instance; }
        }

        /// <summary>
        /// Starts the service side in a fixed order and returns true once the poll timer is armed.
        /// Any exception that escapes the steps below is logged as fatal and yields false, leaving
        /// whatever had already started in place.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                Core.AppInsights.InitializeAppInsights();

                // Subscribed first so that a resume or a power change re-arms the poll timer;
                // Dispose removes the handler.
                Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerChange;

                // delete any old flag files for the tray app
                try
                {
                    // Removes the tray app's flag file before the tray process is launched, so it
                    // never sees a stale file; a failed delete is ignored.
                    File.Delete(Path.Combine(ApplicationConstants.File.AppDataUnlockedPath, "DPI.txt"));
                }
                catch { }

                // start tray app process
                String trayCmdExe = ApplicationConstants.File.AppPath + ApplicationConstants.File.TrayAppExe;
                int trayExitCode;
                // The exit code is not examined here; the same delete-and-launch is repeated on
                // every poll in CheckForUpgradeAndSurveyReady.
                runProgram(trayCmdExe, "DPI", out trayExitCode);

                // log to App Inights we've been started
                Core.AppInsights.LogAppInsightsServiceStarted();

                RegistryHelper.SaveSetting(ApplicationConstants.ConfigKey.LogEventsToDaws, 1);
                MiscUtils.LogEventToDaws(new DawsClient.Event { EventType = DawsClient.EventType.SystemStatus_ServiceStarted }, true);

                // Hooked before the host opens, so a notification click arriving over the pipe
                // reaches NotificationClicked as soon as sessions can start.
                UiOTBSWcfSession.OnNotificationClicked += new UiOTBSWcfSession.NotificationClickedDelegate(this.NotificationClicked);

                _host = new ServiceHost(typeof(UiOTBSWcfSession), new Uri(String.Format("{0}{1}", ApplicationConstants.WinSvcPipeBaseUri, ApplicationConstants.WinSvcPipeName)));

                // An ordered reliable session with no inactivity limit, together with the maximum
                // receive timeout set below, keeps an idle UI connection from being dropped while
                // the service waits for the user.
                ReliableSessionBindingElement reliableSession = new ReliableSessionBindingElement { Ordered = true, InactivityTimeout = TimeSpan.MaxValue};

                var binding = new CustomBinding(
                    reliableSession,
                    new NamedPipeTransportBindingElement());
                binding.ReceiveTimeout = TimeSpan.MaxValue;

                _host.AddServiceEndpoint(
                    typeof(IOTBSWcfSession),
                    binding,
                    ApplicationConstants.WinSvcEndpointName);

                try
                {
                    // A failure to open is logged but not rethrown: the survey timers still start,
                    // and only the UI channel is missing.
                    _host.Open();
                }
                catch (Exception ex)
                {
                    Log.Error("Unable to open the UI channel.", ex);
                }

                // A survey finished before the last shutdown still has unsent results. They are
                // sent now, and the per-survey state is cleared and saved in the same way
                // sendResponseToWeb does it.
                if (State.Default.SurveyComplete)
                {
                    OTBSurveyWebClient.WebServiceAPIs.SendSurveyResults(State.Default.ResponseXmlfile);

                    State.Default.SurveyStarted = false;
                    State.Default.SurveyXmlFile = "";
                    State.Default.PromptUserLaterCount = "";
                    State.Default.UserClickedXCount = 0;
                    State.Default.SubmitLaterCount = 0;
                    State.Default.Save();
                }

                // Recovers reminders lost while the service was down. Each check either reports
                // that its 24-hour deadline has passed, or re-arms its timer for the remaining
                // time and returns false, so calling the check is itself what restores a pending
                // reminder. The poll timer is armed on every path.
                if (PromptUserLaterTimerExpired())
                {
                    // we missed the prompt user later timer so set it off
                    PromptUserForSurvey(State.Default.SurveyXmlFile);
                    SetSurveyRequestTimer();
                }
                else
                {
                    // A passed submit-later deadline re-runs the survey only when one was in
                    // progress; the check has already cleared the saved start time.
                    if (SubmitLaterTimerExpired())
                    {
                        // we missed a timer to set the survey off
                        if (State.Default.SurveyStarted)
                        {
                            // runsurvey will reset the save later timer.
                            RunSurvey(State.Default.SurveyXmlFile);
                        }
                        SetSurveyRequestTimer();
                    }
                    else
                    {
                        SetSurveyRequestTimer();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Fatal("Controller Initialize Exception", ex);
            }
            return false;
        }

        /// <summary>
        /// Resume, and every mode other than Suspend, recomputes the poll deadline from the last
        /// poll time. Suspend only persists State.Default before the machine sleeps.
        /// </summary>
        private void OnPowerChange(object s, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            Log.InfoFormat("Power change detected.  Mode: {0}", e.Mode);
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    Log.InfoFormat("Setting polling timer due to system resume.");
                    SetSurveyRequestTimer();
                    break;

                case PowerModes.Suspend:
                    State.Default.Save();
                    break;

                case PowerModes.StatusChange:
                default:
                    Log.InfoFormat("Setting polling timer due to system power change.");
                    SetSurveyRequestTimer();
                    break;
            }
        }

        /// <summary>
        /// Work done on each poll expiry while no survey is started: obtain app configuration,
        /// apply an interval change, upgrade if required, refresh the tray flag, perform the
        /// one-time registration, then look for a survey. It can hold the timer thread for a long
        /// time, because both retry loops sleep between attempts.
        /// </summary>
        private void CheckForUpgradeAndSurveyReady()
        {
            int sleepPeriodMinutes = 1;
            AppConfig appConfig;
            // Retries until a config is returned, sleeping 1, 2, 4, 8, 16 and then 32 minutes
            // between attempts. The wait doubles only while it is below 32, so it stays at 32
            // minutes from the sixth retry on.
            while ((appConfig = AppConfigUtil.GetAppConfig()) == null)
            {
                Log.WarnFormat("AppConfig not processed; Will retry in {0} minutes.", sleepPeriodMinutes);
                Thread.Sleep(sleepPeriodMinutes * 60 * 1000);
                if (sleepPeriodMinutes < 32) sleepPeriodMinutes *= 2;
            }

            // A changed interval is saved, and the poll timer is replaced with one for the full
            // new interval, overriding the timer SurveyRequestTimerExpired has just armed.
            // Example: if the interval changes from 1440 to 720 minutes, the next poll comes 720
            // minutes from now.
            if (State.Default.SurveyCheckInterval != Convert.ToDouble(appConfig.AppSurveyCheckInterval))
            {
                State.Default.SurveyCheckInterval = Convert.ToDouble(appConfig.AppSurveyCheckInterval);
                State.Default.Save();
                ResetSurveyRequestTimer();
            }

            // check for client upgrade
            if (AppConfigUtil.UpgradeIsRequired(appConfig))
            {
                // On a successful upgrade the last check date is cleared, so SetSurveyRequestTimer
                // will treat the last poll as never. The service then stops itself by name and
                // this poll ends without looking for a survey.
                var upgradeSuccess = AppConfigUtil.UpgradeClient(appConfig);
                if (upgradeSuccess)
                {
                    State.Default.LastSurveyCheckDate = DateTime.MinValue;

                    // the recently installed upgrade may nave changed the service code; so stop the service
                    // to force it to restart and run the new upgraded code.
                    Log.InfoFormat("Stopping windows service because upgrade is about to be installed.");
                    var thisService = new ServiceController("Torritix Customer Connect");
                    thisService.Stop();
                    return;
                }
            }
            try
            {
                // Same flag-file reset and tray launch as in Initialize, repeated on every poll.
                File.Delete(Path.Combine(ApplicationConstants.File.AppDataUnlockedPath, "DPI.txt"));
            }
            catch { }
            String trayCmdExe = ApplicationConstants.File.AppPath + ApplicationConstants.File.TrayAppExe;
            int trayExitCode;
            runProgram(trayCmdExe, "DPI", out trayExitCode);

            // This block runs until registration succeeds once. The flag is saved afterwards, so
            // later polls skip both the copies and the registration.
            if (!State.Default.WebServiceCheckIn)
            {
                // copy over the libraries needed to the user space
                if (File.Exists(Path.Combine(ApplicationConstants.File.AppDataPath, "Telerik.Windows.Controls.dll")) == false)
                {
                    try
                    {
                        File.Copy(Path.Combine(ApplicationConstants.File.AppPath, "Telerik.Windows.Controls.dll"), Path.Combine(ApplicationConstants.File.AppDataPath, "Telerik.Windows.Controls.dll"));
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Exception trying to copy Telerik file: {0}", ex.Message);
                    }
                }

                if (File.Exists(Path.Combine(ApplicationConstants.File.AppDataPath, "DawsClient.dll")) == false)
                {
                    try
                    {
                        File.Copy(Path.Combine(ApplicationConstants.File.AppPath, "DawsClient.dll"), Path.Combine(ApplicationConstants.File.AppDataPath, "DawsClient.dll"));
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Exception trying to copy DawsClient file: {0}", ex.Message);
                    }
                }

                if (File.Exists(Path.Combine(ApplicationConstants.File.AppDataPath, "Microsoft.ApplicationInsights.dll")) == false)
                {
                    try
                    {
                        File.Copy(Path.Combine(ApplicationConstants.File.AppPath, "Microsoft.ApplicationInsights.dll"), Path.Combine(ApplicationConstants.File.AppDataPath, "Microsoft.ApplicationInsights.dll"));
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Exception trying to copy Microsoft.ApplicationInsights.dll file: {0}", ex.Message);
                    }
                }

                if (File.Exists(Path.Combine(ApplicationConstants.File.AppDataPath, "Microsoft.ApplicationInsights.xml")) == false)
                {
                    try
                    {
                        File.Copy(Path.Combine(ApplicationConstants.File.AppPath, "Microsoft.ApplicationInsights.xml"), Path.Combine(ApplicationConstants.File.AppDataPath, "Microsoft.ApplicationInsights.xml"));
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Exception trying to copy Microsoft.ApplicationInsights.xml file: {0}", ex.Message);
                    }
                }
                if (File.Exists(Path.Combine(ApplicationConstants.File.AppDataPath, "Torritix.Pla.Azure.MessageClient.dll")) == false)
                {
                    try
                    {
                        File.Copy(Path.Combine(ApplicationConstants.File.AppPath, "Torritix.Pla.Azure.MessageClient.dll"), Path.Combine(ApplicationConstants.File.AppDataPath, "Torritix.Pla.Azure.MessageClient.dll"));
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Exception trying to copy Torritix.Pla.Azure.MessageClient.dll file: {0}", ex.Message);
                    }
                }

                if (File.Exists(Path.Combine(ApplicationConstants.File.AppDataPath, "Torritix.Pla.Common.dll")) == false)
                {
                    try
                    {
                        File.Copy(Path.Combine(ApplicationConstants.File.AppPath, "Torritix.Pla.Common.dll"), Path.Combine(ApplicationConstants.File.AppDataPath, "Torritix.Pla.Common.dll"));
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Exception trying to copy Torritix.Pla.Common.dll file: {0}", ex.Message);
                    }
                }
                sleepPeriodMinutes = 1;
                // Registration uses the same 1-to-32-minute backoff as the config loop and has no
                // attempt limit.
                while (!OTBSurveyWebClient.WebServiceAPIs.RegisterSystem())
                {
                    Log.WarnFormat("RegisterSystem not processed; Will retry in {0} minutes.", sleepPeriodMinutes);
                    Thread.Sleep(sleepPeriodMinutes * 60 * 1000);
                    if (sleepPeriodMinutes < 32) sleepPeriodMinutes *= 2;
                }

                State.Default.WebServiceCheckIn = true;
                State.Default.Save();
            }

            // A survey already in progress is never replaced by a new request.
            if (!State.Default.SurveyStarted) CheckIfSurveyReady();
        }

        public void ShutDownService()
        {
            Log.Info("Service shutting down.");
            Dispose();
        }

        /// <summary>
        /// Saves State first so counters and start times survive the shutdown, then stops the power
        /// notifications and all three timers. The host is closed only when it is Opened, and the
        /// field is cleared either way, so a second call skips it.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Controller.Dispose()");
            State.Default.Save();

            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerChange;
            if (_pollingTimer != null) _pollingTimer.Dispose();
            if (_SubmitLaterTimer != null) _SubmitLaterTimer.Dispose();
            if (_PromptUserLaterTimer != null) _PromptUserLaterTimer.Dispose();

            if (_host != null)
            {
                if (CommunicationState.Opened == _host.State)
                {
                    _host.Close();
                }
                _host = null;
            }
        }

        private void toast_activated(string args)
        {
            // should never reach here 
            Log.Debug("toast activated in controller");
        }

        /// <summary>
        /// Asks the web service for a survey and stores the reply as a temp XML file. It then
        /// downloads the survey executable and the RTF asset the reply names, rewrites their Url
        /// attributes to the local paths and prompts the user. Every failure path logs and returns
        /// without prompting, and exceptions are caught at the end.
        /// </summary>
        private void CheckIfSurveyReady()
        {
            string response;
            response = OTBSurveyWebClient.WebServiceAPIs.SurveyRequest();
            // When the debug registry value is 1, the web reply is replaced by OTBSXml.xml from
            // the install folder; the web request is still made first.
            using (RegistryKey thisAppKey = Registry.LocalMachine.OpenSubKey(String.Format("SOFTWARE\\{0}\\{1}", ApplicationConstants.SystemKeyBase, ApplicationConstants.ClientProductDisplayName)))
            {
                if (thisAppKey != null && (Int32)thisAppKey.GetValue(ApplicationConstants.ConfigKey.Debug_UseLocalResponseXMLFile, 0) == 1)
                {
                    string thisAppPath = ApplicationConstants.File.AppPath + "OTBSXml.xml";
                    StreamReader sr1 = new StreamReader(thisAppPath);
                    response = sr1.ReadToEnd();
                    sr1.Close();
                }
            }

            // An empty reply means no survey is offered, and the method only logs a warning.
            if (response != "")
            {
                try
                {
                    // DTD processing is prohibited and no resolver is set, so parsing the reply
                    // cannot pull in external entities or documents.
                    XmlReaderSettings set = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    XmlReader reader = XmlReader.Create(new StringReader(response ?? ""), set);
                   
                    var doc = new XmlDocument();
                    doc.Load(reader);

                    // A new survey starts with both deferral counters at zero; they are persisted
                    // by the next Save below.
                    State.Default.SubmitLaterCount = 0;
                    State.Default.UserClickedXCount = 0;

                    try
                    {
                        Log.Debug("Cleaning up old temp files ending with _TorritixOTBS.xml");
                        FileUtils.CleanOldTempFiles(ApplicationConstants.File.SurveyXMLFileName);
                    }
                    catch (Exception)
                    {
                        Log.Error("Error cleaning up old temp files");
                    }
                        
                    // A fresh GUID prefix gives each survey its own file name, and the suffix is
                    // the one passed to the cleanup call just above.
                    string tempXMLFile = Path.Combine(ApplicationConstants.File.AppDataPath, Guid.NewGuid() + ApplicationConstants.File.SurveyXMLFileName);

                    // Reads the five characters after 'encoding="'. For <?xml version="1.0"
                    // encoding="utf-8"?>, IndexOf finds 'encoding', adding 10 skips that word plus
                    // '="', and the substring is utf-8. Any other five characters select the
                    // UTF-16 branch, and the choice is saved as UTFSetting for
                    // CreateSurveyResponseXmlFile.
                    string encoding = response.Substring(response.IndexOf("encoding") + 10, 5);

                    if (encoding.ToLower() == "utf-8")
                    {
                        State.Default.UTFSetting = "utf-8";
                        State.Default.Save();
                        // The raw reply is written in the detected encoding; doc.Save overwrites
                        // it below once the local paths are known.
                        using (StreamWriter sw = new StreamWriter(tempXMLFile, false, System.Text.Encoding.UTF8))
                        {
                            sw.WriteLine(response);
                            sw.Close();
                        }
                    }
                    else
                    {
                        State.Default.UTFSetting = "utf-16";
                        State.Default.Save();
                        using (StreamWriter sw = new StreamWriter(tempXMLFile, false, System.Text.Encoding.Unicode))
                        {
                            sw.WriteLine(response);
                            sw.Close();
                        }
                    }

                    using (var client = new OTBWebClient())
                    {
                        string surveyURL, surveyRTF, surveyWPFURL;
                        surveyURL = "";
                        surveyWPFURL = "";
                        surveyRTF = "";

                        // Each Asset's Type is compared case-insensitively to pick its Url, and a
                        // later asset of the same type replaces an earlier one. An Asset without a
                        // Type or Url attribute throws, which ends the method in the outer catch.
                        XmlNodeList xmlAssets = doc.SelectNodes("Survey/Assets/Asset");
                        if (xmlAssets != null && xmlAssets.Count > 0)
                        {
                            foreach (XmlNode xnod in xmlAssets)
                            {
                                if (xnod.Attributes["Type"].Value.ToLower() == "xmlfile")
                                {
                                    surveyURL = xnod.Attributes["Url"].Value;
                                    Log.InfoFormat("Read from XML survey XAML file: {0}", surveyURL);
                                }
                                if (xnod.Attributes["Type"].Value.ToLower() == "wpffile")
                                {
                                    surveyWPFURL = xnod.Attributes["Url"].Value;
                                    Log.InfoFormat("Read from XML survey WPF file: {0}", surveyWPFURL);
                                }
                                if (xnod.Attributes["Type"].Value.ToLower() == "rtffile")
                                {
                                    surveyRTF = xnod.Attributes["Url"].Value; // set the RTF file (language based) and populate the XAML file

                                    Log.InfoFormat("Read from XML survey RTF file: {0}", surveyRTF);
                                }
                            }
                        }
                        else
                        {
                            // Without any Asset nodes there is nothing to download, so the method
                            // returns before prompting.
                            Log.Error("Unable to get file info from XML file.");
                            return;
                        }

                        string ffn = "";
                        string rtf = "";
                        // Download survey xaml file
                        if (surveyWPFURL != "")
                        {
                            // Only the WPF executable URL is required. If the registry key is
                            // absent, ffn stays empty, the File.Exists check below fails and an
                            // error is logged.
                            using (RegistryKey thisAppKey = Registry.LocalMachine.OpenSubKey(String.Format("SOFTWARE\\{0}\\{1}", ApplicationConstants.SystemKeyBase, ApplicationConstants.ClientProductDisplayName)))
                            {
                                if (thisAppKey != null)
                                {
                                    // The debug value uses the locally installed
                                    // OTBSurveyFrame.exe instead of downloading one, and rtf stays
                                    // empty.
                                    if ((Int32)thisAppKey.GetValue(ApplicationConstants.ConfigKey.Debug_UseDebugCode, 0) == 1)
                                    {
                                        ffn = ApplicationConstants.File.AppPath + "OTBSurveyFrame.exe";
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // One tracking code ties together the download,
                                            // failure and success events for both files.
                                            string eventTrackingCode = Guid.NewGuid().ToString();

                                            Log.InfoFormat("Attempting to read survey Exe file: {0}", surveyWPFURL);
                                            MiscUtils.LogEventToDaws(new DawsClient.Event { EventType = DawsClient.EventType.Interaction_FileDownload, Url = surveyWPFURL, EventTrackingCode = eventTrackingCode }, true);

                                            ffn = FileUtils.DownloadToTempFile(surveyWPFURL, ApplicationConstants.File.SurveyExeFileName, true);

                                            // An empty path from the download means it failed. The
                                            // failure goes to Application Insights and to
                                            // MiscUtils with a wait, and no prompt is shown.
                                            if (ffn == "")
                                            {
                                                Log.ErrorFormat("Unable to read file: {0}", surveyWPFURL);

                                                var eventData = new Dictionary<string, string>
                                                {
                                                    {"URL", surveyWPFURL},
                                                };

                                                var eventDataDouble = new Dictionary<string, double>
                                                {
                                                    {"", 0.0},
                                                };

                                                Core.AppInsights.LogAppInsightsTrackEvent("DownloadFailed", eventData, eventDataDouble);
                                                MiscUtils.LogEventToDawsAndWait(new DawsClient.Event { EventType = DawsClient.EventType.Interaction_Failure, Url = surveyWPFURL, EventTrackingCode = eventTrackingCode }, true);

                                                return;
                                            }
                                            // log to Daws success
                                            MiscUtils.LogEventToDawsAndWait(new DawsClient.Event { EventType = DawsClient.EventType.Interaction_Success, Url = surveyWPFURL, EventTrackingCode = eventTrackingCode }, true);

                                            // get the rtf file for this language
                                            getFullRtfFilePath(surveyRTF);

                                            MiscUtils.LogEventToDaws(new DawsClient.Event { EventType = DawsClient.EventType.Interaction_FileDownload, Url = surveyRTF, EventTrackingCode = eventTrackingCode }, true);
                                            Log.InfoFormat("Attempting to read survey RTF file: {0}", surveyRTF);

                                            // The RTF asset is optional: if its download fails,
                                            // rtf stays empty and the survey continues without it.
                                            rtf = FileUtils.DownloadToTempFile(surveyRTF, ApplicationConstants.File.SurveyRtfFileName, false);

                                            if (rtf == "")
                                            {
                                                Log.ErrorFormat("Unable to read file: {0}", surveyRTF);

                                                var eventData = new Dictionary<string, string>
                                                {
                                                    {"URL", surveyRTF},
                                                };

                                                var eventDataDouble = new Dictionary<string, double>
                                                {
                                                    {"", 0.0},
                                                };

                                                Core.AppInsights.LogAppInsightsTrackEvent("DownloadFailed", eventData, eventDataDouble);
                                                MiscUtils.LogEventToDawsAndWait(new DawsClient.Event { EventType = DawsClient.EventType.Interaction_Failure, Url = surveyRTF, EventTrackingCode = eventTrackingCode }, true);

                                                // don't fail here continue.
                                            }
                                            else
                                            {
                                                // log to Daws success
                                                MiscUtils.LogEventToDawsAndWait(new DawsClient.Event { EventType = DawsClient.EventType.Interaction_Success, Url = surveyRTF, EventTrackingCode = eventTrackingCode }, true);
                                            }
                                        }
                                        catch (System.Exception ex)
                                        {
                                            Log.ErrorFormat("Exception trying to read file: {0}", ex.Message);
                                            return;
                                        }
                                    }
                                }
                            }
                            // Both Url attributes in the loaded document now point at local files,
                            // and the document is saved over the temp file. The survey process and
                            // any later re-run therefore read local paths only.
                            if (File.Exists(ffn))
                            {
                                State.Default.SurveyExeFile = ffn;
                                State.Default.Save();
                                foreach (XmlNode xnod in xmlAssets)
                                {
                                    if (xnod.Attributes["Type"].Value.ToLower() == "wpffile")
                                    {
                                        xnod.Attributes["Url"].Value = ffn;
                                    }
                                    if (xnod.Attributes["Type"].Value.ToLower() == "rtffile")
                                    {
                                        xnod.Attributes["Url"].Value = rtf;
                                    }
                                }
                                doc.Save(tempXMLFile);

                                // The survey's results are looked for at this fixed path, both by
                                // sendResponseToWeb and by CreateSurveyResponseXmlFile.
                                State.Default.ResponseXmlfile = Path.Combine(OTBSurveyWebClient.Constants.File.AppDataUnlockedPath, "OTBSResults.XML");
                                State.Default.Save();
                            
                                // we have the survey file and exe file so popup user
                                PromptUserForSurvey( tempXMLFile);
                            }
                            else
                            {
                                Log.Error("unable to download one or more survey files.");
                            }
                        }
                        else
                        {
                            Log.Error("One or more survey files not defined.");
                            return;
                        }
                    }

                    reader.Close();
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Exception in CheckIfSurveyReady: {0}", ex.Message);
                }
            }
            else
            {
                Log.Warn("Empty web response to SurveyRequest API call.");
            }
           
        }

        /// <summary>
        /// Shows the survey offer through the tray process, passing the survey XML path, and acts
        /// on the exit code. The path is stored as SurveyXmlFile but is persisted only by the cases
        /// that call Save. The method always returns false.
        /// </summary>
        public bool PromptUserForSurvey(string tempXMLFile)
        {
            int trayExitCode = 99;

            State.Default.SurveyXmlFile = tempXMLFile;

            String trayCmdExe = ApplicationConstants.File.AppPath + ApplicationConstants.File.TrayAppExe;
            // runProgram reports 1 when the launch fails, so a failed launch takes the Submit
            // Later branch.
            runProgram(trayCmdExe, tempXMLFile, out trayExitCode);

            Log.DebugFormat("Systray return code: {0}", trayExitCode);

            var eventData = new Dictionary<string, string>
                                            {
                                                {"", ""},
                                            };

            var eventDataDouble = new Dictionary<string, double>
                                            {
                                                {"ExitCode", trayExitCode},
                                            };

            Core.AppInsights.LogAppInsightsTrackEvent("SurveyPromptResponse", eventData, eventDataDouble);

            switch (trayExitCode)
            {
                case 1: // Submit Later
                    // The first two Submit Later answers re-arm a 24-hour prompt timer. The third
                    // resets the count and sends the existing response file or, if there is none,
                    // a default response with OptOut 0. Example: counts 0 and 1 defer, and count 2
                    // sends.
                    if (State.Default.SubmitLaterCount < 2)
                    {
                        SetPromptUserLaterTimer(_PromptUserLaterTimerInterval);
                        State.Default.SubmitLaterCount += 1;
                        State.Default.Save();
                    }
                    else
                    {
                        State.Default.SubmitLaterCount = 0;
                        State.Default.Save();
                        sendResponseToWeb();
                    }

                    break;
                case 2: // Dismissed - no unlock
                case 3: // Dismissed - unlock survey
                    // Dismissals always defer and add to the count. The limit of two is applied
                    // when the prompt timer fires, where a count of 2 or more sends a default
                    // response instead of prompting again.
                    SetPromptUserLaterTimer(_PromptUserLaterTimerInterval);
                    State.Default.SubmitLaterCount += 1;
                    State.Default.Save();
                    break;
                // Start takes no further action in this method.
                case 0: // Start Survey
                    break;
                case 4: // Don't Run
                    // Don't Run sends a response marked OptOut 1 and clears all survey state, so
                    // the next poll can request a new survey.
                    OTBSurveyWebClient.WebServiceAPIs.SendSurveyResults(CreateSurveyResponseXmlFile("1"));

                    State.Default.SurveyStarted = false;
                    State.Default.SurveyXmlFile = "";
                    State.Default.PromptUserLaterCount = "";
                    State.Default.UserClickedXCount = 0;
                    State.Default.SubmitLaterCount = 0;
                    State.Default.Save();
                    break;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Invoked through UiOTBSWcfSession.OnNotificationClicked, which Initialize hooks up. Only
        /// code 0 acts: the saved prompt-later start time is cleared so a restart does not prompt
        /// again, and the survey runs with the saved XML path. Other codes are only logged.
        /// </summary>
        public void NotificationClicked(int exitCode)
        {
            Log.DebugFormat("NotificationClicked return code: {0}", exitCode);

            if (exitCode == 0)  // user clicked the submit survey button
            {
                // reset the login to be retriggered
                State.Default.PromptUserLaterSet = false;
                State.Default.PromptUserLaterTimerStartTime = DateTime.MinValue;
                State.Default.Save();

                Log.DebugFormat("NotificationClicked running survey: {0}", State.Default.SurveyXmlFile);
                RunSurvey(State.Default.SurveyXmlFile);
            }
        }

        /// <summary>
        /// Runs the downloaded survey executable on the XML path and uses its exit code to decide
        /// whether to send results now or re-run after 24 hours. The calling thread is blocked
        /// until runProgram returns, plus five more seconds.
        /// </summary>
        public void RunSurvey(string tempXMLFile)
        {
            // Load XML file and look for Xaml file to download and start the survey.
            // run survey and upon completion return the data back to the web site

            if (!File.Exists(tempXMLFile) || !File.Exists(State.Default.SurveyExeFile))
            {
                // With either file gone the survey cannot run, and clearing SurveyStarted lets the
                // next poll request a new survey.
                State.Default.SurveyStarted = false;
                State.Default.Save();
                return; // exit as one of the survey files has been removed
            }

            State.Default.SurveyXmlFile = tempXMLFile;
            // Saved before launching, so that if the service restarts during the survey,
            // Initialize re-runs it once the submit-later deadline has passed.
            State.Default.SurveyStarted = true;
            State.Default.Save();

            // Pending reminders are dropped so that neither of them fires a prompt or a re-run
            // while this survey is open.
            if (_PromptUserLaterTimer != null) _PromptUserLaterTimer.Dispose();
            if (_SubmitLaterTimer != null) _SubmitLaterTimer.Dispose();

            string eventTrackingCode = Guid.NewGuid().ToString();

            MiscUtils.LogEventToDaws(new DawsClient.Event { EventType = DawsClient.EventType.SystemUXEvents_ActivityLaunched, ItemName = "SurveyStarted", EventTrackingCode = eventTrackingCode }, true);

            Log.DebugFormat("Calling runProgram: {0} {1}", State.Default.SurveyXmlFile, tempXMLFile);
            int exitCode = 0;
            // A failed launch yields exit code 1 and is handled as Submit Later.
            runProgram(State.Default.SurveyExeFile, tempXMLFile, out exitCode);

            Log.DebugFormat("returning from runProgram: {0} {1} {2}", State.Default.SurveyXmlFile, State.Default.ResponseXmlfile, exitCode);

            var eventData = new Dictionary<string, string>
                                            {
                                                {"", ""},
                                            };

            var eventDataDouble = new Dictionary<string, double>
                                            {
                                                {"ExitCode", exitCode},
                                            };

            Core.AppInsights.LogAppInsightsTrackEvent("SurveyReturn", eventData, eventDataDouble);

            MiscUtils.LogEventToDaws(new DawsClient.Event { EventType = DawsClient.EventType.SystemUXEvents_ActivityLaunched, ItemName = "SurveyStopped", ExitCode = exitCode, EventTrackingCode = eventTrackingCode }, true);

            // give 5 seconds for the file to clean up
            Thread.Sleep(5000);

            switch (exitCode)
            {
                case 0: // Completed Survey
                case 3: // Opted out 
                case 4: // Don't run now
                    sendResponseToWeb();
                    break;
                case 1: // Submit Later Selected
                case 2: // Don't Run
                    // Allows up to five deferrals of 24 hours each before the results gathered so
                    // far are sent. The count is shared with PromptUserForSurvey and is reset
                    // whenever a survey is fetched or sent.
                    if (State.Default.SubmitLaterCount < 5)
                    {
                        SetSubmitLaterTimer(_SubmitLaterTimerInterval);
                        State.Default.SubmitLaterCount += 1;
                    }
                    else
                    {
                        sendResponseToWeb();
                    }
                    
                    break;
                case 5: // x button clicked.
                    // Closing with the X defers twice; the third close sends the results.
                    if (State.Default.UserClickedXCount < 2)
                    {
                        SetSubmitLaterTimer(_SubmitLaterTimerInterval);
                        State.Default.UserClickedXCount += 1;
                    }
                    else
                    {
                        sendResponseToWeb();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Finishes a survey: it sends the survey's own result file when present, otherwise a
        /// generated one with OptOut 0. It then clears the survey state and arms the poll timer for
        /// one full interval from now. This bypasses SetSurveyRequestTimer, so LastSurveyCheckDate
        /// is left unchanged.
        /// </summary>
        private void sendResponseToWeb()
        {
            if (File.Exists(State.Default.ResponseXmlfile))
            {
                Log.DebugFormat("Sending response to web: {0}", State.Default.SurveyXmlFile);
                OTBSurveyWebClient.WebServiceAPIs.SendSurveyResults(State.Default.ResponseXmlfile); 

            }
            else
            {
                Log.DebugFormat("Response file doesnt' exits - Sending default response to web: {0}", State.Default.SurveyXmlFile);
                OTBSurveyWebClient.WebServiceAPIs.SendSurveyResults(CreateSurveyResponseXmlFile("0"));
            }

            State.Default.SurveyStarted = false;
            State.Default.SurveyXmlFile = "";
            State.Default.PromptUserLaterCount = "";
            State.Default.UserClickedXCount = 0;
            State.Default.SubmitLaterCount = 0;
            State.Default.Save();

            Log.InfoFormat("Scheduling next poll for {0:0.#} minutes from now.", State.Default.SurveyCheckInterval);
            if (_pollingTimer != null) _pollingTimer.Dispose();
            _pollingTimer = new Timer(SurveyRequestTimerExpired,
                String.Format("Scheduled for {0} minutes by SetPollingTimer", State.Default.SurveyCheckInterval),
                TimeSpan.FromMinutes(State.Default.SurveyCheckInterval), Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Builds a minimal SurveyResult file with SurveyId, OptOut and start and end times, and
        /// returns its path. Values come from the survey's own result file when it exists,
        /// otherwise from the Id attribute of the survey XML's root. Current UTC times serve as
        /// defaults, and an unreadable source leaves SurveyId at 0.
        /// </summary>
        private string CreateSurveyResponseXmlFile(string optOut)
        {
            string surveyResponseXmlFile = "";

            try
            {
                string surveyId = "0";
                // Format "s" gives yyyy-MM-ddTHH:mm:ss with no zone, so Z is appended to mark
                // these values as UTC.
                string userStart = DateTime.UtcNow.ToString("s") + "Z";
                string userEnd = DateTime.UtcNow.ToString("s") + "Z";
                string userReceived = DateTime.UtcNow.ToString("s") + "Z";
                string dateTimeStamp = DateTime.UtcNow.ToString("s") + "Z";

                // get surveyid, and dates from returning response file
                try
                {
                    if (File.Exists(State.Default.ResponseXmlfile))
                    {
                        using var readerResponse = XmlReader.Create(State.Default.ResponseXmlfile, new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
                        var docResponse = new XmlDocument();
                        docResponse.Load(readerResponse);

                        XmlNodeList xmlAssets = docResponse.SelectNodes("SurveyResult/SurveyId");
                        if (xmlAssets != null && xmlAssets.Count > 0)
                        {
                            surveyId = xmlAssets[0].InnerText;
                            Log.InfoFormat("Read from XML SurveyID: {0}", surveyId);
                        }
                        else
                        {
                            Log.Error("Unable to get SurveyID from XML file.");
                            surveyId = "0";
                        }
                        xmlAssets = docResponse.SelectNodes("SurveyResult/SurveyUserStart");
                        if (xmlAssets != null && xmlAssets.Count > 0)
                        {
                            userStart = xmlAssets[0].InnerText;
                            Log.InfoFormat("Read from XML SurveyUserStart: {0}", userStart);
                        }
                        else
                        {
                            Log.Error("Unable to get SurveyUserStart from XML file.");
                        }
                        xmlAssets = docResponse.SelectNodes("SurveyResult/SurveyUserEnd");
                        if (xmlAssets != null && xmlAssets.Count > 0)
                        {
                            userEnd = xmlAssets[0].InnerText;
                            Log.InfoFormat("Read from XML SurveyID: {0}", userEnd);
                        }
                        else
                        {
                            Log.Error("Unable to get SurveyUserEnd from XML file.");
                        }
                        xmlAssets = docResponse.SelectNodes("SurveyResult/SurveyReceivedDate");
                        if (xmlAssets != null && xmlAssets.Count > 0)
                        {
                            userReceived = xmlAssets[0].InnerText;
                            Log.InfoFormat("Read from XML SurveyID: {0}", userReceived);
                        }
                        else
                        {
                            Log.Error("Unable to get SurveyReceivedDate from XML file.");
                        }

                        readerResponse.Close();
                    }
                    else
                    {
                        try
                        {
                            using var readerSurvey = XmlReader.Create(State.Default.SurveyXmlFile, new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
                            var docSurvey = new XmlDocument();
                            docSurvey.Load(readerSurvey);

                            // The Survey root's Id attribute identifies the survey, and start and
                            // end fall back to the current UTC time in the round-trip "o" format.
                            XmlNodeList xmlAssets = docSurvey.SelectNodes("Survey");
                            surveyId = xmlAssets[0].Attributes["Id"].Value;
                            userStart = DateTime.UtcNow.ToString("o");
                            userEnd = DateTime.UtcNow.ToString("o");
                            userReceived = DateTime.MinValue.ToString("s");

                            readerSurvey.Close();
                        }
                        catch (Exception ex2)
                        {
                            Log.ErrorFormat("Exception getting SurveyID: {0}", ex2.Message);
                            surveyId = "0";
                        }

                    }



                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Exception getting response file: {0}", ex.Message);
                    surveyId = "0";
                }


                FileUtils.CleanOldTempFiles("_OTBSurvey.xml");

                // Each call makes a new GUID-prefixed name; older files with this suffix are
                // passed to CleanOldTempFiles just before.
                surveyResponseXmlFile = Path.Combine(ApplicationConstants.File.AppDataPath, Guid.NewGuid() + "_OTBSurvey.xml");

                Log.DebugFormat("Creating default response file: {0}", surveyResponseXmlFile);

                var settings = new XmlWriterSettings();
                // The encoding is ASCII unless the survey reply was stored as UTF-16, matching the
                // choice made in CheckIfSurveyReady.
                settings.Encoding = System.Text.Encoding.ASCII;

                if (State.Default.UTFSetting == "utf-16")
                {
                    settings.Encoding = System.Text.Encoding.Unicode;
                }

                // Create an XML writer.
                using (XmlWriter writer = XmlWriter.Create(surveyResponseXmlFile, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("SurveyResult");
                    writer.WriteElementString("SurveyId", surveyId);  //get this from returned survey results
                    writer.WriteElementString("OptOut", optOut.ToLower());
                    writer.WriteElementString("SurveyUserStart", userStart);
                    writer.WriteElementString("SurveyUserEnd", userEnd);
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
            catch
            {
                // Returns an empty path if the failure came before the name was chosen; otherwise
                // it returns the chosen path even if writing stopped partway.
                Log.ErrorFormat("Unable to create skip survey response xml file: {0}", surveyResponseXmlFile);
            }

            return surveyResponseXmlFile;
        }

        /// <summary>
        /// Launches an executable through ImpersonationHelper.InstallInteractively with one quoted
        /// argument and AppDataPath as the working folder, and reports the exit code. A false
        /// result and an exception both set exitCode to 1, which the callers' switches read as
        /// Submit Later.
        /// </summary>
        private void runProgram(string installCommandExe, string args, out int exitCode)
        {
            try
            {
                // Quoting keeps a path that contains spaces as a single argument; for example, a
                // b.xml is passed as "a b.xml".
                String finalArgs = @"""" + args + @"""";

                Log.DebugFormat("In runProgram: {0} {1}", State.Default.SurveyXmlFile, args);

                // set up the environment for running the install command as the interactive user
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = installCommandExe,
                    Arguments = finalArgs,
                    WorkingDirectory = ApplicationConstants.File.AppDataPath
                };

                Log.InfoFormat("Interactively executing '{0} {1}' in working folder '{2}'", processStartInfo.FileName, processStartInfo.Arguments, processStartInfo.WorkingDirectory);

                if (!ImpersonationHelper.InstallInteractively(processStartInfo, out exitCode))
                {
                    exitCode = 1;
                }

                Log.InfoFormat("Interactive call returned exit code: {0}", exitCode.ToString());
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception doing interactive install: {0}", ex.Message);
                exitCode = 1;
            }
        }

        private string getFullRtfFilePath(string path)
        {
            return "";
        }

        /// <summary>
        /// Picks the guidelines RTF in the application folder for the current UI culture, computes
        /// it once and caches it in languageFile. The two-letter code is the default prefix, so
        /// fr-FR gives fr_ReviewGuidelines.rtf. The overrides are: zh-TW, zh-CHT and zh-HK use cht,
        /// other Chinese cultures use chs, nb and nn use no, and pt-BR uses brz. If the chosen file
        /// is absent, the English file is used.
        /// </summary>
        private string getRtfLanguageFile()
        {
            if (languageFile == "")
            {
                var appDirectory = System.AppDomain.CurrentDomain.BaseDirectory;

                languageFile = appDirectory;
                var cu = CultureInfo.CurrentUICulture;
                languageFile += cu.TwoLetterISOLanguageName + "_ReviewGuidelines.rtf";
                if (cu.TwoLetterISOLanguageName == "zh")
                {
                    if (cu.Name == "zh-TW" || cu.Name == "zh-CHT" || cu.Name == "zh-HK")
                    {
                        languageFile = appDirectory + "cht_ReviewGuidelines.rtf";
                    }
                    else
                    {
                        languageFile = appDirectory + "chs_ReviewGuidelines.rtf";
                    }
                }
                if (cu.TwoLetterISOLanguageName == "nb" || cu.TwoLetterISOLanguageName == "nn")
                {
                    languageFile = appDirectory + "no_ReviewGuidelines.rtf";
                }
                if (cu.Name == "pt-BR")
                {
                    languageFile = appDirectory + "brz_ReviewGuidelines.rtf";
                }
                if (!File.Exists(languageFile))
                {
                    languageFile = appDirectory;

                    languageFile += "en_ReviewGuidelines.rtf";
                }
            }
            return languageFile;
        }

        #region Timers
        /// <summary>
        /// Arms the poll timer for the time left in the interval since the last poll, or for 60
        /// minutes on the day OOBE completed, or immediately. Example: with an interval of 1440 and
        /// a last poll 1000 minutes ago, it schedules 440 minutes. Only the 60-minute and immediate
        /// branches record now as LastSurveyCheckDate.
        /// </summary>
        public void SetSurveyRequestTimer()
        {
            // this method will be called by several methods, e.g., on startup, on survey offer accept, etc.,
            // each time we want to make some attampt to kick off the update process. If the timer is still
            // running, we turn it off and "reset" it to be run soon or immediatelly. Br careful NOT to set more
            // than one timer running since this will result in an ever increasing number of attempts 
            // over the course of the service life cycle.
            //
            Log.Info("Setting polling timer");

            var lastPoll = State.Default.LastSurveyCheckDate;
            // last check doesn't record right if we are power cycling; 
            // as on OOBE we might have restarted several times so LastSurveyCheckDate is (a) not reliable and (b) not saveable.
            // hence we need to keep it in memory til we know we've been up for a long time and hence can make it reliable.
            // like REALLY long.
            if (_lastPollingTime == DateTime.MinValue)
            {
                lastPoll = State.Default.LastSurveyCheckDate;
            }
            else
            {
                lastPoll = _lastPollingTime;
            }

            var minsSinceLastPoll = (DateTime.Now.Subtract(lastPoll)).TotalMinutes;

            if (lastPoll == DateTime.MinValue)
            {
                Log.InfoFormat("Last poll was never.");
            }
            else
            {
                Log.InfoFormat("Last poll was {0}, {1:0.#} minutes ago.", lastPoll, minsSinceLastPoll);
            }
            // When this is called right after an expiry, the elapsed time is near zero, so the
            // next poll lands about one full interval away.
            if (minsSinceLastPoll < State.Default.SurveyCheckInterval)
            {
                // we're dealing with fractions when calculating deadltines.  we need to round so we don't wait too little
                var minsTilNextPoll = State.Default.SurveyCheckInterval - minsSinceLastPoll;
                Log.InfoFormat("Scheduling next poll for {0:0.#} minutes from now.", minsTilNextPoll);
                if (_pollingTimer != null) _pollingTimer.Dispose();
                _pollingTimer = new Timer(SurveyRequestTimerExpired,
                    String.Format("Scheduled for {0} minutes by SetPollingTimer", minsTilNextPoll),
                    TimeSpan.FromMinutes(minsTilNextPoll), Timeout.InfiniteTimeSpan);
                return;
            }
            else
            {
                // if we just out of the case where we run OOBE; WebClientSvc might need a few seconds to get the OOBE complete date.
                // SurveyRequest would be run before WebClientSvc updates that date.SO wait an hour before running.
                var originallyFactoryInstalled = RegistryHelper.GetSetting(ApplicationConstants.ConfigKey.OriginallyFactoryInstalled, 0) == 1;
                int appType = RegistryHelper.GetSetting(ApplicationConstants.ConfigKey.AppInstallType, 0);
                var oobeCompleteDate = OTBSurveyWebClient.DeviceInfo.GetOobeCompleteDate();
                var utcDate = DateTime.UtcNow.ToString("yyyyMMdd");
                Log.InfoFormat("Originally Factory Installed: {0} / Current Install Type: {1} / DU OobeDate {2} / UtcNow: {3}",
                    originallyFactoryInstalled, appType, oobeCompleteDate, utcDate);
                // Applies only to a factory-installed machine whose OOBE completion date,
                // formatted yyyyMMdd, equals today's UTC date; every other case polls at once.
                if (originallyFactoryInstalled && oobeCompleteDate == utcDate)
                {
                    Log.InfoFormat("OOBE Case: Scheduling next poll for 60 minutes from now.");
                    if (_pollingTimer != null) _pollingTimer.Dispose();
                    _pollingTimer = new Timer(SurveyRequestTimerExpired,
                        "Scheduled for 60 minutes by SetPollingTimer (OOBE Case)",
                        TimeSpan.FromMinutes(60), Timeout.InfiniteTimeSpan);
                }
                else
                {
                    Log.InfoFormat("Scheduling next poll for right now.");
                    if (_pollingTimer != null) _pollingTimer.Dispose();
                    _pollingTimer = new Timer(SurveyRequestTimerExpired,
                        "Scheduled for immediate expiration by SetPollingTimer",
                        TimeSpan.Zero, Timeout.InfiniteTimeSpan);

                }
            }

            State.Default.LastSurveyCheckDate = DateTime.Now;
            State.Default.Save();
        }

        /// <summary>
        /// Replaces the poll timer with one for the full interval from now, ignoring the last poll
        /// time and leaving LastSurveyCheckDate untouched.
        /// </summary>
        private void ResetSurveyRequestTimer()
        {
            Log.InfoFormat("Rescheduling next poll for {0:0.#} minutes from now.", State.Default.SurveyCheckInterval);
            if (_pollingTimer != null) _pollingTimer.Dispose();
            _pollingTimer = new Timer(SurveyRequestTimerExpired,
                String.Format("Scheduled for {0} minutes by SetPollingTimer", State.Default.SurveyCheckInterval),
                TimeSpan.FromMinutes(State.Default.SurveyCheckInterval), Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Callback of the poll timer; obj is the reason string given when the timer was created.
        /// </summary>
        private void SurveyRequestTimerExpired(object obj)
        {
            if (obj != null)
            {
                Log.InfoFormat("Polling timer has expired; reason is '{0}'", obj);
            }
            else
            {
                Log.Info("Polling timer has expired.");
            }
 	    
            // Set before re-arming, so SetSurveyRequestTimer measures from this expiry and
            // schedules the next poll a full interval ahead instead of firing again at once.
            _lastPollingTime = DateTime.Now;

            // re-arm first as survey may take hours
            SetSurveyRequestTimer();

            // While a survey is in progress, a poll expiry only re-arms the timer.
            if (!State.Default.SurveyStarted)
            {
                CheckForUpgradeAndSurveyReady();
            }
        }

        /// <summary>
        /// Reports whether the saved submit-later deadline has passed. If the timer was never
        /// started it returns false. If time remains, it re-arms the timer for the rest and returns
        /// false; if the deadline has passed, it clears the start time and returns true. Example:
        /// started 1000 minutes ago, 1440 - 1000 = 440 minutes remain. Elapsed minutes are rounded
        /// to a whole number.
        /// </summary>
        public bool SubmitLaterTimerExpired()
        {
            var timerStartTime = State.Default.SubmitLaterTimerStartTime;
            //number of minutes the timer has been counting

            long minsFromStartToNow = Convert.ToInt64((DateTime.Now.Subtract(timerStartTime)).TotalMinutes);

            if (timerStartTime == DateTime.MinValue)
            {
                Log.InfoFormat("Submit Later Timer not Started.");
                return false;
            }

            if (minsFromStartToNow < TimeSpan.FromMilliseconds(_SubmitLaterTimerInterval).TotalMinutes)
            {
                var minsTilReStart = (long)TimeSpan.FromMilliseconds(_SubmitLaterTimerInterval).TotalMinutes - minsFromStartToNow;
                Log.InfoFormat("Scheduling restart of survey for {0:0.#} minutes from now.", minsTilReStart);
                SetSubmitLaterTimer(Convert.ToInt64(TimeSpan.FromMinutes(minsTilReStart).TotalMilliseconds));
                return false;
            }
            else
            {
                State.Default.SubmitLaterTimerStartTime = DateTime.MinValue;
                State.Default.Save();
                return true;
            }
        }

        /// <summary>
        /// Arms the one-shot timer and saves a start time back-dated by the part of the 24 hours
        /// already used, so a restart computes the same deadline. Example: with 440 minutes left,
        /// 1440 - 440 = 1000, and the start time is saved as 1000 minutes ago.
        /// </summary>
        private void SetSubmitLaterTimer(long timerInterval)
        {
            Log.Info("Setting submit later reminder timer");
            MiscUtils.LogEventToDaws(new DawsClient.Event { EventType = DawsClient.EventType.SystemUXEvents_ActivityLaunched, ItemName = "SubmitLaterTimerStarted", EventDateTime = DateTime.UtcNow }, true);

            if (_SubmitLaterTimer != null) _SubmitLaterTimer.Dispose();
            _SubmitLaterTimer = new Timer(SubmitLaterTimerExpired, null, timerInterval, Timeout.Infinite);

            var intervalLeft = _SubmitLaterTimerInterval - timerInterval;
            State.Default.SubmitLaterTimerStartTime = DateTime.Now.AddMilliseconds(-intervalLeft);
            State.Default.Save();
        }

        private void SubmitLaterTimerExpired(object obj)
        {
            Log.Info("Submit later request timer has expired.");
            MiscUtils.LogEventToDaws(new DawsClient.Event { EventType = DawsClient.EventType.SystemUXEvents_ActivityLaunched, ItemName = "SubmitLaterTimerExpired", EventDateTime = DateTime.UtcNow }, true);

            // Re-runs the survey only when one is marked started; otherwise the expiry only clears
            // the saved start time.
            if (State.Default.SurveyStarted)
            {
                // runsurvey will reset the save later timer.
                RunSurvey(State.Default.SurveyXmlFile);
            }
            State.Default.SubmitLaterTimerStartTime = DateTime.MinValue;
            State.Default.Save();
        }

        /// <summary>
        /// Same check as SubmitLaterTimerExpired(), applied to the prompt-later deadline, except
        /// that a passed deadline leaves the saved start time in place.
        /// </summary>
        public bool PromptUserLaterTimerExpired()
        {
            var timerStartTime = State.Default.PromptUserLaterTimerStartTime;
            //number of minutes the timer has been counting

            long minsFromStartToNow = Convert.ToInt64((DateTime.Now.Subtract(timerStartTime)).TotalMinutes);

            if (timerStartTime == DateTime.MinValue)
            {
                Log.InfoFormat("Prompt user Later Timer not Started.");
                return false;
            }

            if (minsFromStartToNow < TimeSpan.FromMilliseconds(_PromptUserLaterTimerInterval).TotalMinutes)
            {
                var minsTilReStart = (long)TimeSpan.FromMilliseconds(_PromptUserLaterTimerInterval).TotalMinutes - minsFromStartToNow;
                Log.InfoFormat("Scheduling restart of Prompt User for {0:0.#} minutes from now.", minsTilReStart);
                SetPromptUserLaterTimer(Convert.ToInt64(TimeSpan.FromMinutes(minsTilReStart).TotalMilliseconds));
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Uses the same back-dating as SetSubmitLaterTimer, measured against the 24-hour prompt
        /// interval.
        /// </summary>
        private void SetPromptUserLaterTimer(long timerInterval)
        {
            Log.Info("Setting prompt user later reminder timer");
            MiscUtils.LogEventToDaws(new DawsClient.Event { EventType = DawsClient.EventType.SystemUXEvents_ActivityLaunched, ItemName = "PromptUserLaterTimerStart", EventDateTime = DateTime.UtcNow }, true);

            if (_PromptUserLaterTimer != null) _PromptUserLaterTimer.Dispose();
            _PromptUserLaterTimer = new Timer(PromptUserLaterTimerExpired, null, timerInterval, Timeout.Infinite);
            var intervalLeft = _PromptUserLaterTimerInterval - timerInterval;
            State.Default.PromptUserLaterTimerStartTime = DateTime.Now.AddMilliseconds(-intervalLeft);
            State.Default.Save();
        }
  
        /// <summary>
        /// Shows the offer again while SubmitLaterCount is below 2. Otherwise it sends a default
        /// response with OptOut 0 and clears the survey state. The saved start time is cleared in
        /// both cases.
        /// </summary>
        private void PromptUserLaterTimerExpired(object obj)
        {
            Log.Info("Prompt User later request timer has expired.");
            MiscUtils.LogEventToDaws(new DawsClient.Event { EventType = DawsClient.EventType.SystemUXEvents_ActivityLaunched, ItemName = "PromptUserLaterTimerExpired", EventDateTime = DateTime.UtcNow }, true);

            if (State.Default.SubmitLaterCount < 2)
            {
                PromptUserForSurvey( State.Default.SurveyXmlFile);
            }
            else
            {
                OTBSurveyWebClient.WebServiceAPIs.SendSurveyResults(CreateSurveyResponseXmlFile("0"));

                State.Default.SurveyStarted = false;
                State.Default.SurveyXmlFile = "";
                State.Default.PromptUserLaterCount = "";
                State.Default.UserClickedXCount = 0;
                State.Default.SubmitLaterCount = 0;
            }
            State.Default.PromptUserLaterTimerStartTime = DateTime.MinValue;
            State.Default.Save();
        }

        #endregion

        /// <summary>
        /// Holds the single controller in a static readonly field. The runtime's type
        /// initialization creates it before its first use through Controller.Instance, once, even
        /// when several callers arrive together.
        /// </summary>
        private class Inner
        {
            internal static readonly Controller Instance = new Controller();
        }
         
    }
}
