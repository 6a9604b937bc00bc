using Torritix.Pla.Common;
using System;
using System.Net.Http;

namespace Torritix.Pla.Azure.MessageClient
{
    /// <summary>
    /// Settings for MessageClient. Timeout and ServiceTag never return an empty or non-positive
    /// value, because both fall back to defaults.
    /// </summary>
    public class MessageClientConfiguration
    {
        public const int TimeOut_Default = 30;
        public const string ServiceTag_Default = "ZZZZZ";
        private string _websvcendpoint = null;
        private string _websvcpath = null;
        private int _timeout = 0;
        private string _servicetag = string.Empty;

        public string WebSvcEndPoint 
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_websvcendpoint) && !_websvcendpoint.EndsWith("/"))
                    _websvcendpoint += "/";
                return _websvcendpoint;
            }
            set
            {
                _websvcendpoint = value;
            }
        }

        public string WebSvcPath 
        {
            get { return _websvcpath; }
            set { _websvcpath = value; }
        }

        public string SecretKey 
        {
            get;
            set;
        }

        public string ApiKey
        {
            get;
            set;
        }

        public int Timeout
        {
            get {
                // A zero or negative value is replaced on read as well as on write. This covers
                // the field's initial 0, which becomes 30.
                if (! (_timeout > 0) )
                    _timeout = TimeOut_Default;
                return _timeout;
            }
            set 
            { 
                _timeout = value;
                if (!(_timeout > 0))
                    _timeout = TimeOut_Default;
            }
        }

        public string ServiceTag
        {
            get
            {
                // An empty or whitespace tag is replaced with ServiceTag_Default, so callers
                // always get a non-empty tag.
                if (string.IsNullOrWhiteSpace(_servicetag))
                    _servicetag = ServiceTag_Default;
                return _servicetag;
            }
            set
            {
                // Assigning null or whitespace stores the default instead, so the getter's
                // fallback and the setter's agree.
                _servicetag = value;
                if (string.IsNullOrWhiteSpace(_servicetag))
                    _servicetag = ServiceTag_Default;
            }
        }

        /// <summary>
        /// WebSvcPath, the endpoint info path, is not required, because that call falls back to its
        /// default path when it is empty; the other calls always take their own paths.
        /// </summary>
        public bool IsValidConfiguration
        {
            get
            { 
                // Note: webSvcPath aka RequestUri has to be trapped on HttpClient usage. 
                // It may actually be null. 
                return (!string.IsNullOrWhiteSpace(ApiKey) 
                    && !string.IsNullOrWhiteSpace(WebSvcEndPoint) 
                    && !string.IsNullOrWhiteSpace(SecretKey) );
            }
        }
    }
}
