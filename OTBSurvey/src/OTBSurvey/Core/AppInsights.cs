/*
 * Sends named events to Application Insights through one lazily created TelemetryClient, and no
 * telemetry failure ever reaches a caller. InitializeAppInsights builds the client.
 * LogAppInsightsTrackEvent creates the client on first use, then sends one event and flushes it.
 * LogAppInsightsServiceStarted sends one such event with no properties or metrics.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;

namespace OTBSurvey.Core
{
    /// <summary>
    /// The service's one Application Insights client. APPLICATIONINSIGHTS_CONNECTION_STRING, where
    /// set, chooses where the telemetry goes. A telemetry failure is logged and never reaches a caller.
    /// </summary>
    internal static class AppInsights
    {
        private static readonly ILog Log = DawsClient.Logging.GetWinServiceLogger();

        // Placeholder of this build; a release build carries its own key.
        private const string InstrumentationKey = "00000000-0000-0000-0000-000000000000";

        private static TelemetryClient _client;

        public static void InitializeAppInsights()
        {
            try
            {
                var configuration = TelemetryConfiguration.CreateDefault();
                // Only an empty connection string is replaced, so one that CreateDefault found in
                // the environment always wins.
                if (string.IsNullOrEmpty(configuration.ConnectionString))
                    configuration.ConnectionString = "InstrumentationKey=" + InstrumentationKey;
                _client = new TelemetryClient(configuration);
                _client.Context.Component.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception ex)
            {
                // On failure _client stays null, so the next event tries to initialize again.
                Log.Error("Error initializing Application Insights.", ex);
            }
        }

        public static void LogAppInsightsServiceStarted()
        {
            LogAppInsightsTrackEvent("ServiceStarted", new Dictionary<string, string>(), new Dictionary<string, double>());
        }

        public static void LogAppInsightsTrackEvent(string name, Dictionary<string, string> properties, Dictionary<string, double> metrics)
        {
            try
            {
                // If that attempt also fails, TrackEvent below throws on the null client and the
                // catch logs it, so the event is lost.
                if (_client == null)
                    InitializeAppInsights();
                _client.TrackEvent(name, properties, metrics);
                // Flushing after each event sends it at once instead of leaving it in the
                // channel's buffer.
                _client.Flush();
            }
            catch (Exception ex)
            {
                Log.Error("Error logging to Application Insights.", ex);
            }
        }
    }
}
