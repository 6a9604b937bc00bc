using System;
using System.Collections.Specialized;
using Newtonsoft.Json;

namespace Torritix.Pla.Common.Dto
{
    /// <summary>
    /// What a device sends for an event hub endpoint; its fields are signed in the order given here.
    /// </summary>
    public class EndPointInfoRequest
    {
        public string Entropy { get; set; }
        public string ServiceTag { get; set; }

        public NameValueCollection ToNameValueCollection()
        {
            return new NameValueCollection { { "Entropy", Entropy }, { "ServiceTag", ServiceTag } };
        }

        public override string ToString()
        {
            return string.Format("Entropy={0}; ServiceTag={1}", Entropy, ServiceTag);
        }
    }

    /// <summary>
    /// The event hub endpoint and the token that lets a device publish to it until ExpiresUtc.
    /// </summary>
    public class EndPointInfo
    {
        public string NamespaceUrl { get; set; }
        public string EventHubName { get; set; }
        public string Publisher { get; set; }
        public string Token { get; set; }
        public DateTime ExpiresUtc { get; set; }

        [JsonIgnore]
        public bool HasExpired
        {
            get { return DateTime.UtcNow >= ExpiresUtc.ToUniversalTime(); }
        }

        public override string ToString()
        {
            return string.Format("{0}{1}/publishers/{2} until {3:o}", NamespaceUrl, EventHubName, Publisher, ExpiresUtc);
        }
    }

    /// <summary>
    /// A message file to upload; its fields are signed in the order given here.
    /// </summary>
    public class MessageFileAddInfo
    {
        public string ServiceTag { get; set; }
        public string FileName { get; set; }
        public string FileContent { get; set; }

        /// <summary>
        /// A file needs a name and some content; the service tag may come from the configuration.
        /// </summary>
        [JsonIgnore]
        public bool IsValidRequest
        {
            get { return !string.IsNullOrWhiteSpace(FileName) && !string.IsNullOrEmpty(FileContent); }
        }

        public NameValueCollection ToNameValueCollection()
        {
            return new NameValueCollection { { "ServiceTag", ServiceTag }, { "FileName", FileName }, { "FileContent", FileContent } };
        }
    }

    public class Field
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class EventType
    {
        public int EventTypeId { get; set; }
        public string Name { get; set; }
    }
}
