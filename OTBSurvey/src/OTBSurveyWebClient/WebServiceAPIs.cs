/*
 * Talks to the survey backend: registering the device, fetching app configuration, fetching a
 * survey and posting survey results. Each call builds parameters from DeviceInfo and the assembly
 * version, logs a DAWS "Sent" event with a fresh tracking GUID, sends the request through
 * WebUtils.sendWebRequest inside Impersonator.RunImpersonated, then logs a matching "Returned"
 * event with the status code under the same GUID. The expected status counts as success and other
 * outcomes are reported to Application Insights. SendSurveyResults wraps SendSurveyResultsAPI in
 * an unbounded retry loop with growing delays. Exceptions are logged and turned into a false or
 * empty result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using DawsClient;
using log4net;
using Microsoft.Win32;
using OTBSurvey;
using OTBSurvey.Core;
using ApplicationConstants = OTBSurveyWebClient.Constants;

namespace OTBSurveyWebClient
{
    internal class WebServiceAPIs
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Registers this system to the backend.
        /// </summary>
        /// <returns>true if successfully, false otherwise</returns>
        public static bool RegisterSystem()
        {
            // Stays false unless the backend answers 200 OK; every exception, including one from
            // the debug registry read, is logged below and leaves it false.
            bool result = false;

            try
            {
                // HTTP params
                var parameters = new List<string>
                {
                    HttpHelper.buildJSonString("ServiceTag", DeviceInfo.GetServiceTag()),
                    HttpHelper.buildJSonString("AppVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString()),
                };

                string oobeDate = DeviceInfo.GetOobeCompleteDate();

                // Check if user is running in debug configuration and has requested we look older.
                using (var configKey = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Torritix\Torritix Customer Connect"))
                {
                    // The cast needs the stored value to be an integer; any other type throws and
                    // the whole registration returns false. When the value is 1, the sent date
                    // becomes exactly 8 days before the current UTC time, written in round-trip
                    // "o" format.
                    if (configKey != null && (int)configKey.GetValue(ApplicationConstants.ConfigKey.Debug_UseDebugCode, 0) == 1)
                    {
                        oobeDate = DateTime.UtcNow.AddDays(-8).ToString("o");
                    }
                }

                parameters.Add(HttpHelper.buildJSonString("OobeDate", oobeDate));
                parameters.Add(HttpHelper.buildJSonString("OsLanguage", DeviceInfo.GetLanguageCultureName()));
                parameters.Add(HttpHelper.buildJSonString("OsVersion", DeviceInfo.GetOsVersion()));

                parameters.Add(HttpHelper.buildJSonString("Lob", DeviceInfo.LOB()));
                parameters.Add(HttpHelper.buildJSonString("Model", DeviceInfo.GetPlatformName()));
                parameters.Add(HttpHelper.buildJSonString("DisplaySize", DeviceInfo.GetDisplaySize()));
                parameters.Add(HttpHelper.buildJSonString("SystemId", DeviceInfo.GetPlatformId()));
                parameters.Add(HttpHelper.buildJSonString("Dpi", DeviceInfo.GetDPI()));
                parameters.Add(HttpHelper.buildJSonString("BiosId", DeviceInfo.GetBiosInformation()));

                string httpRequest = HttpHelper.buildJSonRequest(parameters);
                string registerTrackingCode = Guid.NewGuid().ToString();

                // LogEventToDaws only queues the send, but its registry and service-tag checks run
                // on this thread, so an exception from them ends registration through the outer
                // catch.
                MiscUtils.LogEventToDaws(new Event
                {
                    EventType = DawsClient.EventType.OtherInformational,
                    ItemName = "SurveyRegisterSent",
                    EventTrackingCode = registerTrackingCode
                });

                HttpWebResponse res = null;
                // res is set only inside the callback; if the callback never runs it stays null
                // and the method takes the failure branch.
                Impersonator.RunImpersonated(() =>
                {
                    res = WebUtils.sendWebRequest(EventType.RegisterSystem, "PUT", "JSON", httpRequest);
                }, $"Sending web request {EventType.RegisterSystem}");

                try
                {
                    // With a null response, reading StatusCode throws and the empty catch skips
                    // this event.
                    MiscUtils.LogEventToDaws(new Event
                    {
                        EventType = DawsClient.EventType.OtherInformational,
                        ItemName = "SurveyRegisterReturned",
                        ExitCode = (int)res.StatusCode,
                        EventTrackingCode = registerTrackingCode
                    });
                }
                catch { }

                // Only 200 OK counts as registered; any other status or a missing response goes to
                // telemetry.
                if (res != null && res.StatusCode == HttpStatusCode.OK)
                {
                    Log.Info("RegisterSystem successfully registered system to web service.");
                    result = true;
                }
                else
                {
                    var additionalProps = new Dictionary<string, string>
                    {
                        {"ServiceTag", DeviceInfo.GetServiceTag()},
                        {"AppVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString()},
                        {"LOB", DeviceInfo.LOB()},
                        {"OobeDate", oobeDate},
                        {"OsLanguage", DeviceInfo.GetLanguageCultureName()},
                        {"OsVersion", DeviceInfo.GetOsVersion()},
                        {"Model", DeviceInfo.GetPlatformName()},
                        {"DisplaySize", DeviceInfo.GetDisplaySize()},
                        {"Dpi", DeviceInfo.GetDPI()},
                        {"BiosId", DeviceInfo.GetBiosInformation()},
                    };
                    // With no response at all the exit code is 0.
                    var additionalMetrics = new Dictionary<string, double>
                    {
                        {"ExitCode", res != null ? (int)res.StatusCode : 0}
                    };

                    AppInsights.LogAppInsightsTrackEvent("SurveyRegisterFailed", additionalProps, additionalMetrics);
                    Log.Error("RegisterSystem failed to register system to web service.");
                }

                if (res != null) res.Close();
            }
            catch (Exception ex)
            {
                Log.Error("Exception registering system to web service.", ex);
            }

            return result;
        }



        /// <summary>
        /// Get AppConfig response containing config values
        /// </summary>
        /// <returns>string of AppConfig or empty string</returns>
        public static string GetAppConfig()
        {
            // Three possible results: the response body on 200, the literal "No Content" on 204,
            // and an empty string for any other status, a missing response or an exception.
            string result = "";

            try
            {
                // HTTP params
                List<string> parameters = new List<string>();
                parameters.Add(HttpHelper.buildUriString("serviceTag", DeviceInfo.GetServiceTag()));
                parameters.Add(HttpHelper.buildUriString("appVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString()));

                string httpRequest = HttpHelper.CreateUrl(parameters);

                string configRqstTrackingCode = Guid.NewGuid().ToString();
                // Unlike the other requests, the Sent event here is wrapped so a failure in it
                // does not abort the request.
                try
                {
                    MiscUtils.LogEventToDaws(new Event
                    {
                        EventType = DawsClient.EventType.OtherInformational,
                        ItemName = "SurveyAppConfigSent",
                        EventTrackingCode = configRqstTrackingCode
                    });
                }
                catch { }

                HttpWebResponse res = null;
                Impersonator.RunImpersonated(() =>
                {
                    res = WebUtils.sendWebRequest(EventType.AppConfig, "GET", "XML", httpRequest);
                }, $"Sending web request {EventType.AppConfig}");

                try
                {
                    MiscUtils.LogEventToDaws(new Event
                    {
                        EventType = DawsClient.EventType.OtherInformational,
                        ItemName = "SurveyAppConfigReturned",
                        ExitCode = (int)res.StatusCode,
                        EventTrackingCode = configRqstTrackingCode
                    });
                }
                catch { }

                if (res != null && res.StatusCode == HttpStatusCode.OK)
                {
                    Log.Info("Successfully requested AppConfig from web service.");

                    // The body is read before Close; this branch returns early, so the close at
                    // the end of the try is not reached a second time.
                    result = WebUtils.GetWebResponseText(res);
                    res.Close();
                    return result;
                }
                else if (res != null && res.StatusCode == HttpStatusCode.NoContent)
                {
                    // 204 is treated as neither success with a body nor failure: no telemetry is
                    // sent and the response is closed below.
                    result = "No Content";
                }
                else
                {
                    var additionalProps = new Dictionary<string, string>
                    {
                        {"ServiceTag", DeviceInfo.GetServiceTag()},
                        {"AppVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString()}
                    };
                    // With no response at all the exit code is 0.
                    var additionalMetrics = new Dictionary<string, double>
                    {
                        {"ExitCode", res != null ? (int)res.StatusCode : 0}
                    };

                    AppInsights.LogAppInsightsTrackEvent("SurveyAppConfigFailed", additionalProps, additionalMetrics);
                    Log.Error("Failed to get AppConfig from web service.");
                }

                if (res != null) res.Close();
            }
            catch (Exception ex)
            {
                Log.Error("Exception getting AppConfig from web service.", ex);
            }

            return result;
        }

        /// <summary>
        /// Queries the web service for a new survey.
        /// </summary>
        /// <returns>xml string of survey to deploy or empty string</returns>
        public static string SurveyRequest()
        {
            // Returns the response body on 200 OK, and an empty string on any other status, a
            // missing response or an exception.
            string result = "";

            try
            {
                // HTTP params
                List<string> parameters = new List<string>();
                parameters.Add(HttpHelper.buildUriString("serviceTag", DeviceInfo.GetServiceTag()));
                parameters.Add(HttpHelper.buildUriString("appVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString()));
                // Language and OS version go into the query string here, whereas GetAppConfig
                // sends only the service tag and version.
                parameters.Add(HttpHelper.buildUriString("osLanguage", DeviceInfo.GetLanguageCultureName()));
                parameters.Add(HttpHelper.buildUriString("osVersion", DeviceInfo.GetOsVersion()));

                string httpRequest = HttpHelper.CreateUrl(parameters);

                string surveyRqstTrackingCode = Guid.NewGuid().ToString();
                MiscUtils.LogEventToDaws(new Event
                {
                    EventType = DawsClient.EventType.OtherInformational,
                    ItemName = "SurveyRequestSent",
                    EventTrackingCode = surveyRqstTrackingCode
                });

                HttpWebResponse res = null;
                Impersonator.RunImpersonated(() =>
                {
                    res = WebUtils.sendWebRequest(EventType.SurveyRequest, "GET", "XML", httpRequest);
                }, $"Sending web request {EventType.SurveyRequest}");

                try
                {
                    MiscUtils.LogEventToDaws(new Event
                    {
                        EventType = DawsClient.EventType.OtherInformational,
                        ItemName = "SurveyRequestReturn",
                        ExitCode = (int)res.StatusCode,
                        EventTrackingCode = surveyRqstTrackingCode
                    });
                }
                catch { }

                if (res != null && res.StatusCode == HttpStatusCode.OK)
                {
                    Log.Info("Successfully requested survey from web service.");

                    result = WebUtils.GetWebResponseText(res);
                }
                else
                {
                    // Telemetry is sent only when a response exists; a missing response leaves no
                    // Application Insights event and no warning, and any error in this block is
                    // swallowed.
                    try
                    {
                        if (res != null)
                        {
                            var additionalProps = new Dictionary<string, string>
                            {
                                {"ServiceTag", DeviceInfo.GetServiceTag()},
                                {"AppVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString()},
                                {"OsLanguage", DeviceInfo.GetLanguageCultureName()},
                                {"OsVersion", DeviceInfo.GetOsVersion()}
                            };
                            var additionalMetrics = new Dictionary<string, double>
                            {
                                {"ExitCode", (int)res.StatusCode}
                            };

                            AppInsights.LogAppInsightsTrackEvent("SurveyRequestFailed", additionalProps, additionalMetrics);
                            Log.WarnFormat("Survey request returned \"no survey\" due to status code {0}.", res.StatusCode.ToString());
                        }
                    }
                    catch { }

                }


                if (res != null) res.Close();
            }
            catch (Exception ex)
            {
                Log.Error("Exception getting survey from web service.", ex);
            }

            return result;
        }


        /// <summary>
        /// Blocks until SendSurveyResultsAPI succeeds, sleeping between attempts; it returns false
        /// only when the file is missing on entry and otherwise never gives up.
        /// </summary>
        public static bool SendSurveyResults(string responseXMLfile)
        {
            // start delay at 1 minutes
            var retryDelayMinutes = 1;

            // State.Default.SurveyComplete is true for the whole send loop and is reset to false
            // on both exits.
            State.Default.SurveyComplete = true;

            // This check uses the caller's path; SendSurveyResultsAPI may swap in the debug
            // results file, which is not checked here.
            if (File.Exists(responseXMLfile) == false)
            {
                State.Default.SurveyComplete = false;
                return false;
            }

            while (SendSurveyResultsAPI(responseXMLfile) == false)
            {
                // Waits grow 1, 2, 4, 8, 16, 32 minutes; once the delay reaches 32 the doubling
                // condition fails and every later wait stays at 32.
                Log.WarnFormat("SurveyResults not processed; Will retry in {0} minutes.", retryDelayMinutes);
                // Minutes are converted to milliseconds, so the first retry sleeps 1 * 60 * 1000 =
                // 60000 ms.
                Thread.Sleep(retryDelayMinutes * 60 * 1000);

                // double delay, max at 32 minutes
                if (retryDelayMinutes < 32) { retryDelayMinutes *= 2; }
            }

            State.Default.SurveyComplete = false;
            return true;
        }



        /// <summary>
        /// Send survey results to backend as xml.
        /// </summary>
        /// <param name="responseXMLfile"></param>
        /// <returns>true if successfully sent to backend</returns>
        public static bool SendSurveyResultsAPI(string responseXMLfile)
        {
            // Becomes true only after the backend answers 200 or 201, and stays true even if a
            // cleanup deletion afterwards throws, because the outer catch only logs.
            bool result = false;

            try
            {
                using (var configKey = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Torritix\Torritix Customer Connect"))
                {
                    // With the debug value set to 1, the caller's path is ignored and the fixed
                    // OTBSResults.XML under the application path is sent instead.
                    if (configKey != null && (int)configKey.GetValue(ApplicationConstants.ConfigKey.Debug_UseDebugCode, 0) == 1)
                    {
                        responseXMLfile = ApplicationConstants.File.AppPath + "OTBSResults.XML";
                    }
                }

                // A missing file returns false without any request, which makes SendSurveyResults
                // wait and retry.
                if (File.Exists(responseXMLfile) == false)
                {
                    return false;
                }

                var readerSettings = new System.Xml.XmlReaderSettings();
                // DTDs are rejected and no resolver is set, so loading the file cannot pull in
                // external entities.
                readerSettings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
                readerSettings.XmlResolver = null;

                using (var reader = System.Xml.XmlReader.Create(responseXMLfile, readerSettings))
                {
                    System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                    xmlDoc.Load(reader);

                    var nodeAppVersion = xmlDoc.CreateNode("element", "AppVersion", "");
                    nodeAppVersion.InnerText = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    var rootNode = xmlDoc.DocumentElement;
                    // InsertAfter with a null reference node puts the new node first among the
                    // root's children.
                    rootNode.InsertAfter(nodeAppVersion, null);

                    var nodeServiceTag = xmlDoc.CreateNode("element", "ServiceTag", "");
                    nodeServiceTag.InnerText = DeviceInfo.GetServiceTag();
                    // Also inserted first, so the root's children start with ServiceTag, then
                    // AppVersion, then the file's original children.
                    rootNode.InsertAfter(nodeServiceTag, null);

                    string postSurveyTrackingCode = Guid.NewGuid().ToString();
                    MiscUtils.LogEventToDaws(new Event
                    {
                        EventType = DawsClient.EventType.OtherInformational,
                        ItemName = "SurveyResponseSent",
                        EventTrackingCode = postSurveyTrackingCode
                    });

                    HttpWebResponse res = null;

                    // res stays null if the callback does not run; the null checks below then take
                    // the failure path.
                    Impersonator.RunImpersonated(() =>
                    {
                        res = WebUtils.sendWebRequest(EventType.SurveyResults, "POST", "XML", xmlDoc.InnerXml);
                    }, $"Sending web request {EventType.SurveyResults}");
                    // Closed when this block ends, also when a clean-up step below throws.
                    using var response = res;

                    try
                    {
                        // A null res makes the StatusCode read throw, and this event is skipped.
                        MiscUtils.LogEventToDaws(new Event
                        {
                            EventType = DawsClient.EventType.OtherInformational,
                            ItemName = "SurveyResponseReturned",
                            ExitCode = (int)res.StatusCode,
                            EventTrackingCode = postSurveyTrackingCode
                        });
                    }
                    catch { }

                    // The reader is closed before cleanup so the results file it read is no longer
                    // held open when it may be deleted below.
                    reader.Close();

                    if (res != null && (res.StatusCode == HttpStatusCode.OK || res.StatusCode == HttpStatusCode.Created))
                    {
                        Log.Info("SendSurveyResults successfully sent survey response to web service.");
                        result = true;
                        // clean up
                        if (responseXMLfile.Contains("OTBSResults.XML"))
                        {
                            System.IO.File.Delete(responseXMLfile);
                        }
                        if (State.Default.SurveyExeFile.Contains("OTBSurveyFrame.exe"))
                        {
                            System.IO.File.Delete(State.Default.SurveyExeFile);
                        }
                        if (State.Default.SurveyXmlFile != null && State.Default.SurveyXmlFile.Contains(ApplicationConstants.File.SurveyXMLFileName))
                        {
                            System.IO.File.Delete(State.Default.SurveyXmlFile);
                        }
                    }
                    else
                    {
                        result = false;

                        try
                        {
                            // Failure telemetry needs a response for its status code; with none,
                            // the method returns false without logging here.
                            if (res != null)
                            {
                                {
                                    var additionalProps = new Dictionary<string, string>
                                    {
                                        {"ServiceTag", DeviceInfo.GetServiceTag()}
                                    };
                                    var additionalMetrics = new Dictionary<string, double>
                                    {
                                        {"ExitCode", (int)res.StatusCode}
                                    };

                                    AppInsights.LogAppInsightsTrackEvent("SurveyResponseFailed", additionalProps, additionalMetrics);
                                    Log.ErrorFormat("SendSurveyResults failed web service with return code of {0}.", res.StatusCode.ToString());
                                }
                            }
                        }
                        catch { }

                    }

                    if (res != null) res.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception sending survey results to web service.", ex);
            }


            return result;
        }

    }
}
