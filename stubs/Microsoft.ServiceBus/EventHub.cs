// Stand-in for the event hub client of the WindowsAzure.ServiceBus package (not served here):
// only the members that MessageClient calls, sending over plain HTTP.
using System;
using System.Linq;
using System.Net;

namespace Microsoft.ServiceBus
{
    public static class ServiceBusConnectionStringBuilder
    {
        public static string CreateUsingSharedAccessSignature(Uri endpoint, string entityPath, string publisher, string sharedAccessSignature)
        {
            return string.Format("Endpoint={0};EntityPath={1};Publisher={2};SharedAccessSignature={3}", endpoint, entityPath, publisher, sharedAccessSignature);
        }
    }
}

namespace Microsoft.ServiceBus.Messaging
{
    public class EventData
    {
        public EventData(byte[] body)
        {
            Body = body;
        }

        public byte[] Body { get; }
    }

    public class EventHubSender
    {
        private readonly string _endpoint, _entityPath, _publisher, _signature;

        private EventHubSender(string endpoint, string entityPath, string publisher, string signature)
        {
            _endpoint = endpoint.TrimEnd('/') + "/";
            _entityPath = entityPath;
            _publisher = publisher;
            _signature = signature;
        }

        public static EventHubSender CreateFromConnectionString(string connectionString)
        {
            var parts = connectionString.Split(';').Select(part => part.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "");
            return new EventHubSender(parts["Endpoint"], parts["EntityPath"], parts["Publisher"], parts["SharedAccessSignature"]);
        }

        /// <summary>
        /// Posts the event's bytes to the publisher's messages address; throws a WebException unless it succeeds.
        /// </summary>
        public void Send(EventData data)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = _signature;
                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                client.UploadData(string.Format("{0}{1}/publishers/{2}/messages", _endpoint, _entityPath, Uri.EscapeDataString(_publisher)), data.Body);
            }
        }

        /// <summary>
        /// Closes the sender. This stand-in opens a connection only for the length of each Send, so none is left to close.
        /// </summary>
        public void Close()
        {
        }
    }
}
