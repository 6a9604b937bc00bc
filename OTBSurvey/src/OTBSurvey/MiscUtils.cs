/*
 * Sends events to DAWS, either blocking for the result or in the background, and works out once
 * per process whether the machine counts as Torritix. Both logging paths require the registry
 * switch to equal 1 and a non-blank service tag, then stamp the event with API key, secret key,
 * assembly version and UTC time before handing it to DawsLogger, optionally inside
 * Impersonator.RunImpersonated for the desktop user. The background path queues LogTheEvent on the
 * thread pool and returns at once. SystemIsTorritix caches the manufacturer check in two static
 * flags guarded by one lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;

using log4net;
using log4net.Appender;
using log4net.Config;
using Microsoft.Win32;

using Torritix.Pla.Azure.MessageClient;

using DawsClient;

using OTBSurveyWebClient;
using ApplicationConstants = OTBSurveyWebClient.Constants;
using DeviceInfo = OTBSurveyWebClient.DeviceInfo;
using System.Threading;

namespace OTBSurvey
{
    public class MiscUtils
    {
        private static readonly ILog Log = DawsClient.Logging.GetWinServiceLogger();

        /// <summary>
        /// Guards _checkedManufacturer and _manufacturerIsTorritix so that concurrent readers of
        /// SystemIsTorritix run DetectManufacturer at most once.
        /// </summary>
        private static readonly object TorritixSystemCheckingSync = new object();
        private static bool _checkedManufacturer = false;
        private static bool _manufacturerIsTorritix = false;

        /// <summary>
        /// Returns DawsLogger's result, or false when logging is off, the service tag is blank, or
        /// anything throws; the caller's Event object is modified in place.
        /// </summary>
        public static bool LogEventToDawsAndWait(Event evt, bool impersonateDesktopUser = true)
        {
            try
            {
                // Check to see if this is enabled on the machine.
                var enabled = RegistryHelper.GetSetting(ApplicationConstants.ConfigKey.LogEventsToDaws, 0) == 1;
                if (!enabled)
                {
                    Log.Debug("Not logging event because DAWS logging not explicitly enabled in the registry.");
                    return false;
                }

                // Check to see if we have a valid service tag. If not, the event won't log.
                string serviceTag = DeviceInfo.GetServiceTag();
                if (serviceTag == null || string.IsNullOrWhiteSpace(serviceTag))
                {
                    Log.Debug("Not logging event because service tag is not valid.");
                    return false;
                }

                evt.ApiKey = ApplicationConstants.DawsApiKey;
                evt.SecretKey = ApplicationConstants.DawsSecretKey;
                evt.AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                evt.EventDateTime = DateTime.UtcNow;


                // Stays false unless the callback below actually runs and DawsLogger reports
                // success.
                bool success = false;

                if (impersonateDesktopUser)
                {
                    Impersonator.RunImpersonated(() =>
                    {
                        success = DawsLogger.LogEvent(evt);
                    }, $"Logging Event ('{evt.EventType}') and waiting for response");
                }
                else
                {
                    success = DawsLogger.LogEvent(evt);
                }

                return success;

            }
            catch (Exception ex)
            {
                Log.Debug("Failed to log event to DAWS.", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns as soon as the send is queued. Unlike LogEventToDawsAndWait, the registry and
        /// service-tag checks sit outside the try, so an exception thrown by them reaches the
        /// caller.
        /// </summary>
        public static void LogEventToDaws(Event evt, bool impersonateDesktopUser = true)
        {
            // Check to see if this is enabled on the machine.
            var enabled = RegistryHelper.GetSetting(ApplicationConstants.ConfigKey.LogEventsToDaws, 0) == 1;
            if (!enabled)
            {
                Log.Debug("Not logging event because DAWS logging not explicitly enabled in the registry.");
                return;
            }

            // Check to see if we have a valid service tag. If not, the event won't log.
            string serviceTag = DeviceInfo.GetServiceTag();
            if (serviceTag == null || string.IsNullOrWhiteSpace(serviceTag))
            {
                Log.Debug("Not logging event because service tag is not valid.");
                return;
            }

            try
            {
                evt.ApiKey = ApplicationConstants.DawsApiKey;
                evt.SecretKey = ApplicationConstants.DawsSecretKey;
                evt.AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                evt.EventDateTime = DateTime.UtcNow;

                // The event fields are set on this thread before queuing, so the background send
                // sees the finished event; no task is awaited or returned.
                Task.Run(()=> { LogTheEvent(evt, impersonateDesktopUser); });
            }
            catch (Exception ex)
            {
                Log.Debug("Failed to log event to DAWS.", ex);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; every exception is swallowed because nothing observes the
        /// task, and the DawsLogger result is discarded.
        /// </summary>
        private static void LogTheEvent(Event evt, bool impersonateDesktopUser)
        {
            try
            {
                if (impersonateDesktopUser)
                {
                    Impersonator.RunImpersonated(() =>
                    {
                        DawsLogger.LogEvent(evt);
                    }, $"Logging Event ('{evt.EventType}')");
                }
                else
                {
                    DawsLogger.LogEvent(evt);
                }
            }
            catch { }

            return;
        }



        /// <summary>
        /// The system is considered Torritix if, either;
        ///  - the 'IS_TORRITIX' text file is present in the root of C:
        ///  - running 'Select * FROM Win32_ComputerSystemProduct' via WMI, a manufacture value containing 'TORRITIX' is returned 
        /// </summary>
        /// <returns>true is we are pretty sure we're running on a Torritix system</returns>
        public static bool SystemIsTorritix
        {
            get
            {
                bool lockTaken = false;
                try
                {
                    // lockTaken tells the finally block whether Enter actually acquired the lock,
                    // so Exit is called only in that case.
                    System.Threading.Monitor.Enter(TorritixSystemCheckingSync, ref lockTaken);

                    // Detection runs on the first read only; later reads return the cached flag,
                    // including a false left by a check that threw.
                    if (!_checkedManufacturer)
                    {
                        DetectManufacturer();
                    }

                    return _manufacturerIsTorritix;
                }
                finally
                {
                    if (lockTaken) System.Threading.Monitor.Exit(TorritixSystemCheckingSync);
                }
            }
        }

        private static void DetectManufacturer()
        {
            // Set before any work so that even an exception below marks the check as done;
            // detection is never retried in this process.
            _checkedManufacturer = true;

            try
            {
                // A match here does not skip the WMI query below, and nothing below resets the
                // flag to false.
                if (File.Exists("C:/IS_TORRITIX"))
                {
                    Log.Info("Torritix system detected (for debugging).");
                    _manufacturerIsTorritix = true;
                }

                using var searcher = new ManagementObjectSearcher("Select * FROM Win32_ComputerSystemProduct");
                using var rows = searcher.Get();

                // Only the first row's Vendor is used; no rows gives null and the vendor checks
                // are skipped, while a null Vendor property throws on ToString and lands in the
                // catch.
                string manufacturer = rows.Cast<ManagementObject>()
                    .Select(row => row["Vendor"].ToString()).FirstOrDefault();

                if (!string.IsNullOrEmpty(manufacturer))
                {
                    // Matching is a case-insensitive substring test: a vendor value of "torritix"
                    // upper-cases to "TORRITIX" and matches the second branch.
                    if (manufacturer.ToUpper().Contains("CYBEREL"))
                    {
                        Log.Info("Cyberel system detected.");
                        _manufacturerIsTorritix = true;
                    }
                    else if (manufacturer.ToUpper().Contains("TORRITIX"))
                    {
                        Log.Info("Torritix system detected.");
                        _manufacturerIsTorritix = true;
                    }
                    else
                    {
                        // An unrecognized vendor only logs a warning; the flag keeps whatever the
                        // file check set.
                        Log.WarnFormat("Manufacturer '{0}' not recognized.", manufacturer);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error detecting manufacturer.", ex);
            }
        }

    }
}
