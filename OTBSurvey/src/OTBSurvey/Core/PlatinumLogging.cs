/*
 * Sends numbered telemetry events through a Platinum MessageClient. InitializePlatinumLogging must
 * run first: it builds the shared static configuration and client from the device service tag and
 * constants, and reports any failure as false instead of throwing. LogEventToPlatinum turns a
 * minimal message into a field list, applies each caller-supplied key and value, converts the list
 * back and sends it, retrying once after clearing cached token data. All messages in one process
 * carry the same _messageId, and every error on the logging path is swallowed so telemetry never
 * reaches the caller as an exception.
 */
using System;
using System.Collections.Generic;

using OTBSurveyWebClient;
using ApplicationConstants = OTBSurveyWebClient.Constants;
using Torritix.Pla.Azure.MessageClient;

namespace OTBSurvey.Core
{
    internal class PlatinumLogging
    {
        public static MessageClientConfiguration _PlatinumConfig;
        private static MessageClient _PlatinumClient;
        /// <summary>
        /// Created once when the class is first used, so every message sent in this process shares
        /// this id.
        /// </summary>
        public static Guid _messageId = Guid.NewGuid();
        
        public static bool InitializePlatinumLogging()
        {
            try
            {
                // The service tag is read inside the try, so an error here also makes
                // initialization return false and leaves _PlatinumClient as it was.
                var serviceTag = DeviceInfo.GetServiceTag();

                _PlatinumConfig = new MessageClientConfiguration
                {
                    ApiKey = ApplicationConstants.PlatinumApiKeyCode,
                    SecretKey = ApplicationConstants.PlatinumSecretKey,
                    ServiceTag = serviceTag,
                    WebSvcEndPoint = ApplicationConstants.PlatinumWebSvcEndPoint,
                    WebSvcPath = ""
                };

                _PlatinumClient = new MessageClient(_PlatinumConfig);
            }
            catch { return false; }

            return true;
        }

        /// <summary>
        /// If InitializePlatinumLogging has not succeeded, _PlatinumClient is null, both sends
        /// throw, and the outer catch drops the event silently.
        /// </summary>
        public static void LogEventToPlatinum( Events eventTypeId, Dictionary<string, string> Fields)
        {
            try
            {
                var message = MessageClient.MinimumMessage(_messageId, ApplicationConstants.PlatinumApiKey, (int)eventTypeId);
                var fieldItems = Torritix.Pla.Common.MessageTransformer.MessageToFields(message);

                // Keys are applied in dictionary order; a null Fields argument throws here and the
                // event is dropped.
                foreach (var item in Fields)
                {
                    Torritix.Pla.Common.MessageTransformer.FieldsUpdate(fieldItems, item.Key, item.Value);
                }

                var resultMessage = Torritix.Pla.Common.MessageTransformer.FieldsToMessage(fieldItems);

                try
                {
                    _PlatinumClient.SendMessage(_messageId, resultMessage);
                }
                catch
                {
                    // After any exception from the first send, cached token data is cleared and
                    // the same message is sent exactly once more; if that also throws, the outer
                    // catch swallows it.
                    _PlatinumClient.ClearTokenInformation();
                    _PlatinumClient.SendMessage(_messageId, resultMessage);
                }
            }
            catch { }           
        }

        /// <summary>
        /// Each value is cast to int and sent as the event type id, so changing a number changes
        /// the id sent for that event.
        /// </summary>
        public enum Events
        {
            DownloadStarted = 1,
            DownloadCompleted = 2,
            DownloadFailed = 3,
            InstallationStarted = 4,
            InstallationCompleted = 5,
            InstallationFailed = 6, 
            ApplicationHeartbeat = 7,
            ApplicationStarted = 8,
            ApplicationExited = 9,
            ApplicationCrashed = 10,
            SystemShutdown = 11,
            SystemReboot = 12,
            SystemSleep = 13,
            SystemHibernate = 14,
            SystemResume = 15,
            BandwidthTested = 16,
            DeviceInfoChanged = 17,
            ClientReset = 18,
            ButtonClicked = 19,
            NavigationAction = 20,
            ClickAction = 21,
            LoginAction = 22,
            NotificationAction = 23,
            CustomEvent = 24,
            OneTimePing = 25,
            MenuItemClicked = 26,
            YellowBangFound = 27,
            YellowBangResolved = 28,
            BiosInstallationStarted = 29, 
            BiosInstallationCompleted = 30,
            BiosInstallationFailed = 31,
            PlatformCatalogNameChanged = 32,
            InstallationSkipped = 33
        }
    }
}
