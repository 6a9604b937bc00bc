/*
 * A WCF service object with one instance per session, each standing for one connected UI process.
 * Each instance adds itself to the static Clients list under ClientsSync when constructed, and
 * hooks the current channel's fault and close events for logging. Initialize with the matching key
 * evicts older sessions so that only the newest one stays listed; a wrong key removes the calling
 * session. NotificationClicked forwards the exit code to the static OnNotificationClicked handler,
 * but only for sessions that presented the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using log4net;

using ApplicationConstants = OTBSurveyWebClient.Constants;

namespace OTBSurvey
{
    /// <summary>
    /// One instance per WCF session, and the static Clients list tracks every connected UI.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    sealed class UiOTBSWcfSession : IOTBSWcfSession, IDisposable
    {
        private static readonly ILog Log = DawsClient.Logging.GetWinServiceLogger();

        private static readonly object ClientsSync = new object();
        /// <summary>
        /// Shared by all sessions; every read and write happens under ClientsSync.
        /// </summary>
        private static readonly List<UiOTBSWcfSession> Clients = new List<UiOTBSWcfSession>();
        private string Key;


        public delegate void NotificationClickedDelegate(int exitCode);
        /// <summary>
        /// Static, so the host sets one handler for every session. While it is null, clicks are
        /// dropped.
        /// </summary>
        public static NotificationClickedDelegate OnNotificationClicked;

        public UiOTBSWcfSession()
        {
            Log.DebugFormat("UI App {0} connected", GetHashCode());
            lock (ClientsSync)
            {
                Clients.Add(this);
            }
            // Relies on OperationContext.Current, so the constructor only works while WCF is
            // dispatching a call.
            OperationContext.Current.InstanceContext.Faulted += InstanceContextOnFaulted;
            OperationContext.Current.Channel.Faulted += ChannelOnFaulted;
            OperationContext.Current.Channel.Closed += Channel_Closed;
        }

        /// <summary>
        /// These handlers only log the client count; they never remove the session from Clients.
        /// </summary>
        private static void Channel_Closed(object sender, System.EventArgs e)
        {
            int clients;
            lock (ClientsSync)
            {
                clients = Clients.Count;
            }
            Log.InfoFormat("Communication channel closed.  {0} clients now connected.", clients);
        }

        private void InstanceContextOnFaulted(object sender, EventArgs eventArgs)
        {
            int clients;
            lock (ClientsSync)
            {
                clients = Clients.Count;
            }
            Log.ErrorFormat("Channel Instance Faulted; {0} clients connected.  (not disposing.)", clients);
        }

        private void ChannelOnFaulted(object sender, EventArgs eventArgs)
        {
            int clients;
            lock (ClientsSync)
            {
                clients = Clients.Count;
            }
            Log.ErrorFormat("Channel faulted; {0} clients connected. (not disposing.)", clients);
        }

        /// <summary>
        /// With the correct key, each Dispose on Clients[0] removes that entry, so the loop runs
        /// until only the last-added session remains. For example, with [A, B, C] and C
        /// initializing, A and B are removed. Dispose takes ClientsSync again while it is held,
        /// which works because C# locks are re-entrant on the same thread. The method returns false
        /// on every path.
        /// </summary>
        public bool Initialize(int uiProcessId, string key)
        {
            Key = key;
            if (key == ApplicationConstants.WcfAuthKey)
            {
                lock (ClientsSync)
                {
                    if (Clients.Count > 1 && key == ApplicationConstants.WcfAuthKey)
                    {
                        try
                        {
                            while (Clients.Count > 1)
                            {
                                Clients[0].Dispose();
                            }
                        }
                        catch (Exception e)
                        {
                            Log.ErrorFormat("Failed to close attached UI with error: {0}", e.Message);
                        }
                    }
                }
            }
            else
            {
                // A wrong key only takes this session out of Clients.
                Dispose();
            }
            return false;
        }

        public void NotificationClicked(int exitCode)
        {
            // Only a session that initialized with the key reaches the service.
            if (OnNotificationClicked != null && Key == ApplicationConstants.WcfAuthKey)
                OnNotificationClicked(exitCode);
        }

        /// <summary>
        /// Safe to call twice: the Contains check turns a repeat call into a no-op.
        /// </summary>
        public void Dispose()
        {
            lock (ClientsSync)
            {
                if (Clients.Contains(this))
                    Clients.Remove(this);
            }
        }
    }
}
