 /*
  * Sends JSON messages to an Azure Event Hub and calls a companion web service for endpoint data,
  * metadata lists, file uploads and the service version. Before each send, SendMessage makes sure
  * a cached EndPointInfo exists and has not expired. If it must fetch one, MakeEndPointInfo and
  * EndPointInfoGet post an HMAC-signed request over an HttpClient built by MakeClient. The cached
  * endpoint info is the only state kept between calls, and ClearTokenInformation or any failed
  * send sets it to null so the next send fetches a fresh token. Every web call blocks on its task
  * result and, for a non-success status, traces the status and throws a WebException.
  */
 using System;
 using System.Configuration;
 using System.Collections.Generic;
 using System.Diagnostics;
 using System.Text;
 using System.Net.Http;
 using System.Net.Http.Headers;
 using System.Net;

 using Microsoft.ServiceBus;
 using Microsoft.ServiceBus.Messaging;

 using Newtonsoft.Json;
 using Torritix.Pla.Common;
 using Torritix.Pla.Common.Dto;
 using Torritix.Pla.Common.Security;

 namespace Torritix.Pla.Azure.MessageClient
 {
    /// <summary>
    /// Holds the configuration and the cached token. The protected parameterless constructor leaves
    /// _configuration null, so a derived type must set it before any member reads Configuration.
    /// </summary>
    public class MessageClient
    {
        public const string Default_WebSvc_GetEndpointInfo = "api/GetEndpointInfo";  // RELATIVE PATH
        public const string Default_WebSvc_KnownFields = "api/KnownFields";  // RELATIVE PATH
        public const string Default_WebSvc_EventTypes = "api/EventTypes";            // RELATIVE PATH
        public const string Default_WebSvc_UploadFile = "api/AddMessageFile";  // RELATIVE PATH
        public const string Default_WebSvc_Version = "api/Version";  // RELATIVE PATH

        /// <summary>
        /// Cached endpoint info and token. Null means none has been fetched yet or the last one was
        /// discarded.
        /// </summary>
        EndPointInfo _endpointinfo = null;
        protected MessageClientConfiguration _configuration = null;

        protected MessageClient() { }

        public MessageClient(MessageClientConfiguration configuration)
        { 
            // The configuration object is kept by reference, and every call reads Configuration
            // again, so later edits to its properties affect later calls.
            _configuration = configuration; 
        }

        public MessageClientConfiguration Configuration 
        {
            get { return _configuration;  }
        }
        /// <summary>
        /// Returns ExpiresUtc of the cached token, or null when nothing is cached, such as before
        /// the first send or after a failed one.
        /// </summary>
        public DateTime? TokenExpiration
        {
            get
            {
                if (_endpointinfo != null)
                {
                    return _endpointinfo.ExpiresUtc;
                }
                return null;
            }
        }

        /// <summary>
        /// Builds a request from fresh random entropy and the given service tag, posts it through
        /// EndPointInfoGet and deserializes the JSON reply. The step string records which stage was
        /// running, so a failure's trace names that stage before the exception is rethrown
        /// unchanged.
        /// </summary>
        private EndPointInfo MakeEndPointInfo(string serviceTag)
        {
            string step = string.Empty;
            try
            {
                step = "Create Request Data()";
                EndPointInfoRequest endpointRequest = new EndPointInfoRequest()
                {
                    Entropy = HmacHelper.MakeRandomString(),
                    ServiceTag = serviceTag
                };
                Trace.TraceInformation("EndPointInfoRequest: {0}", endpointRequest.ToString());


                // ----------- Make Hmac for Server Authorization ----------------
                // Note: The hmac structure flattens the serialize endpointRequest parameters to 
                // guarantee the order of the structure fields (which is required)
                step = "Compute Hmac()";
                string hmac = HmacHelper.GenerateHmac(Configuration.SecretKey, endpointRequest.ToNameValueCollection());

                Trace.TraceInformation("HMAC: {0}", hmac);

                // ----------- Call Web Service to get endpoint ------------------
                step = "EndPointInfoGet(" + _configuration.ApiKey + ")";
                string jsonString = EndPointInfoGet(endpointRequest);

                step = "Parse Json";
                EndPointInfo endpointinfo = JsonConvert.DeserializeObject<EndPointInfo>(jsonString);
                Trace.TraceInformation("EndPointInfo: {0}", endpointinfo.ToString());

                return endpointinfo;
            }
            catch (Exception ex)
            {
                Trace.TraceError("{0} - {1}", step, ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Each client sends the API key and HMAC as default headers on every request and asks for
        /// JSON. The timeout is taken in seconds, so the default of 30 becomes a 30-second
        /// TimeSpan. The caller owns the returned client and must dispose it.
        /// </summary>
        protected static HttpClient MakeClient(string webSvcEndPoint, string apiKey, string hmac, int timeOut)
        {
            WebRequestHandler handler = new WebRequestHandler();

            HttpClient client = new HttpClient(handler);
            // Set whatever base headers to make it all come together
            client.DefaultRequestHeaders.Add("PlatinumAuthorizationKey", apiKey);
            client.DefaultRequestHeaders.Add("PlatinumHmac", hmac);
            client.BaseAddress = new Uri(webSvcEndPoint);
            client.Timeout = new TimeSpan(0, 0, timeOut);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        /// <summary>
        /// Signs the request's fields with the secret key, posts the request as JSON and returns
        /// the raw response body. A non-success status becomes a WebException carrying the reason
        /// phrase.
        /// </summary>
        private string EndPointInfoGet(EndPointInfoRequest endPointRequest)
        {
            // A configured WebSvcPath replaces the default path of this call; an empty or
            // whitespace value falls back to it. The other calls keep their own paths.
            string webSvcPath = Configuration.WebSvcPath;
            if (string.IsNullOrWhiteSpace(webSvcPath))
                webSvcPath = Default_WebSvc_GetEndpointInfo;

            string jsonString = null;
            // ----------- Make Hmac for Server Authorization ----------------
            string hmac = HmacHelper.GenerateHmac(Configuration.SecretKey, endPointRequest.ToNameValueCollection());

            // ----------- Call Web Service to get endpoint ------------------
            using (HttpClient client = MakeClient(Configuration.WebSvcEndPoint, Configuration.ApiKey, hmac, Configuration.Timeout))
            {
                // Result blocks the calling thread until the reply arrives. A timeout or transport
                // failure therefore surfaces as an AggregateException, not a WebException.
                HttpResponseMessage response = client.PostAsJsonAsync<EndPointInfoRequest>(webSvcPath, endPointRequest).Result;

                // The body is read before the status is checked, so it can serve both as the
                // return value and as the text of the error trace.
                jsonString = response.Content.ReadAsStringAsync().Result;

                if (!response.IsSuccessStatusCode)
                {
                    jsonString = response.Content.ReadAsStringAsync().Result;
                    Trace.TraceError("{0} ({1}) {2}", (int)response.StatusCode, response.ReasonPhrase, jsonString);
                    throw new WebException(response.ReasonPhrase, WebExceptionStatus.ReceiveFailure);
                }
            }

            return jsonString;
        }

        /// <summary>
        /// Drops the cached token so the next SendMessage fetches a new one; until then
        /// TokenExpiration returns null.
        /// </summary>
        public void ClearTokenInformation()
        {
            _endpointinfo = null;
        }
        /// <summary>
        /// Builds the minimal message with the empty GUID, an empty API key and event type 0.
        /// </summary>
        public static string EmptyMessage()
        {
            return MinimumMessage(Guid.Empty, "", 0);
        }
        /// <summary>
        /// Starts from an empty JSON object, adds or updates the three fields, then passes the
        /// result through JsonWrapFieldList. The GUID and event type id reach the helper as
        /// strings; for example, event type 7 is passed as "7".
        /// </summary>
        public static string MinimumMessage(Guid messageId, string apiKey, int eventTypeId)
        {
            string msg = "{ }";
            msg = JsonHelper.JsonFragmentAddUpdateNoDupes(msg, "MessageId", messageId.ToString());
            msg = JsonHelper.JsonFragmentAddUpdateNoDupes(msg, "ApiKey", apiKey);
            msg = JsonHelper.JsonFragmentAddUpdateNoDupes(msg, "EventTypeId", eventTypeId.ToString());
            msg = JsonHelper.JsonWrapFieldList(msg);
            return msg;
        }
        /// <summary>
        /// Validation runs before any network work. An empty GUID, a blank body, or a configuration
        /// missing the API key, endpoint or secret key throws at once and leaves the cached token
        /// as it was.
        /// </summary>
        public void SendMessage(Guid messageId, string messageJson)
        {
            if (messageId == Guid.Empty)
                throw new ArgumentException("A Unique GUID must be supplied", "messageId");
            if (string.IsNullOrWhiteSpace(messageJson))
                throw new ArgumentNullException("messageJson", "Message JSON can't be empty");
            if (!Configuration.IsValidConfiguration)
                throw new ConfigurationErrorsException("Required Configuration Settings are Missing, please check your configuration");

            string step = string.Empty;
            try
            {
                // Make sure we have a valid, non-expired token to send the message
                if (_endpointinfo == null)
                {
                    _endpointinfo = MakeEndPointInfo(Configuration.ServiceTag);
                }
                else
                {
                    // A cached token is reused until HasExpired reports true. It is then replaced
                    // by the same fetch that is used when nothing is cached.
                    if (_endpointinfo.HasExpired)
                    {
                        _endpointinfo = MakeEndPointInfo(Configuration.ServiceTag);
                    }
                }

                // -----------Build Event Broker Connection string ------------
                step = "ServiceBusConnectionStringBuilder.CreateUsingSharedAccessSignature()";
                // The connection string combines the namespace URL, hub name, publisher and shared
                // access signature token from the endpoint info. A NamespaceUrl that is not an
                // absolute URI makes the Uri constructor throw, and the outer catch then traces
                // the error and clears the cache.
                string connectionString = ServiceBusConnectionStringBuilder.CreateUsingSharedAccessSignature(
                    new Uri(_endpointinfo.NamespaceUrl),
                   _endpointinfo.EventHubName,
                   _endpointinfo.Publisher,
                   _endpointinfo.Token);

                Trace.TraceInformation("ConnectionString: {0} | {1} | {2} | {3}", DateTime.UtcNow, messageId, _endpointinfo.NamespaceUrl, _endpointinfo.EventHubName);

                // -----------Create Event Broker Client ----------------------
                step = "EventHubClient.CreateFromConnectionString(" + _endpointinfo.NamespaceUrl + ")";
                // A new sender is created for each send, tied to the connection string and token
                // of this call, and closed once the send is done.
                EventHubSender sender = EventHubSender.CreateFromConnectionString(connectionString);

                // -----------Create Event Data -------------------------------
                step = "Create EventData()";
                // The message is sent as the UTF-8 bytes of the JSON string exactly as given; its
                // content is not checked here.
                EventData message = new EventData(Encoding.UTF8.GetBytes(messageJson));

                // -----------Send the Message --------------------------------
                step = "Send()";
                Trace.TraceInformation("Sending message: {0} | {1} | \n{2}", DateTime.UtcNow, messageId, messageJson);
                try
                {
                    // The finally block closes the sender even when Send throws, and the exception
                    // still reaches the outer catch, which discards the token.
                    sender.Send(message);
                }
                finally
                {
                    sender.Close();
                }
            }
            catch (Exception ex)
            {
                // Expire token so a new one is generated on next attempt to send a message
                _endpointinfo = null;
                Trace.TraceError("{0} - {1}", step, ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Checks the configuration, then the request, and fills a blank ServiceTag from the
        /// configuration. It then signs the request's fields, posts the request to the upload path
        /// and returns the response body on success.
        /// </summary>
        public string UploadFile(MessageFileAddInfo request)
        {
            if(!Configuration.IsValidConfiguration)
                throw new ConfigurationErrorsException("Required Configuration Settings are Missing, please check your configuration");

            if (request == null)
                throw new ArgumentNullException("request", "A request is required");
            if (!request.IsValidRequest)
                throw new ArgumentException("Missing minumum parameters", "request");

            // The tag is filled in before the HMAC is computed, so the signature covers the tag
            // that is actually sent.
            if (string.IsNullOrWhiteSpace(request.ServiceTag))
                request.ServiceTag = Configuration.ServiceTag;


            string webSvcPath = Default_WebSvc_UploadFile;

            string jsonString = string.Empty;
            // ----------- Make Hmac for Server Authorization ----------------
            string hmac = HmacHelper.GenerateHmac(Configuration.SecretKey, request.ToNameValueCollection());

            string step = string.Empty;
            try
            {
                // ----------- Call Web Service to upload the file ------------------
                using (HttpClient client = MakeClient(Configuration.WebSvcEndPoint, Configuration.ApiKey, hmac, Configuration.Timeout))
                {
                    HttpResponseMessage response = client.PostAsJsonAsync<MessageFileAddInfo>(webSvcPath, request).Result;

                    // The only time we are expecting a string back is when there is an error.
                    jsonString = response.Content.ReadAsStringAsync().Result; 
                    if (!response.IsSuccessStatusCode)
                    {
                        Trace.TraceError("{0} ({1}) {2}", (int)response.StatusCode, response.ReasonPhrase, jsonString);
                        throw new WebException(response.ReasonPhrase, WebExceptionStatus.ReceiveFailure);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure here, including the WebException thrown for a bad status, is traced
                // and rethrown unchanged; the cached token is not touched.
                Trace.TraceError("{0} - {1}", step, ex.ToString());
                throw;
            }  
          
            return jsonString;
        }
        /// <summary>
        /// Signs the caller's request, posts it to the known-fields path and deserializes a
        /// successful body into a list of Field. It runs without the configuration check that
        /// SendMessage and UploadFile perform.
        /// </summary>
        public List<Field> KnownFields(EndPointInfoRequest endPointRequest)
        {
            string webSvcPath = Default_WebSvc_KnownFields;

            List<Field> knownFields = null;
            // ----------- Make Hmac for Server Authorization ----------------
            string hmac = HmacHelper.GenerateHmac(Configuration.SecretKey, endPointRequest.ToNameValueCollection());

            // ----------- Call Web Service to get known fields ------------------
            using (HttpClient client = MakeClient(Configuration.WebSvcEndPoint, Configuration.ApiKey, hmac, Configuration.Timeout))
            {
                HttpResponseMessage response = client.PostAsJsonAsync<EndPointInfoRequest>(webSvcPath, endPointRequest).Result;
                if (!response.IsSuccessStatusCode)
                {
                    // On a bad status the error body is read only for the trace, just before the
                    // exception is thrown.
                    Trace.TraceError("{0} ({1}) {2}", (int)response.StatusCode, response.ReasonPhrase, response.Content.ReadAsStringAsync().Result);
                    throw new WebException(response.ReasonPhrase, WebExceptionStatus.ReceiveFailure);
                }

                // The body is deserialized as a list once the status is a success.
                knownFields = response.Content.ReadAsAsync<List<Field>>().Result;

            }

            return knownFields;
        }

        /// <summary>
        /// Follows the same flow as KnownFields but uses the event-types path and returns a list of
        /// EventType.
        /// </summary>
        public List<EventType> EventTypes(EndPointInfoRequest endPointRequest)
        {
            string webSvcPath = Default_WebSvc_EventTypes;

            List<EventType> eventTypes = null;
            // ----------- Make Hmac for Server Authorization ----------------
            string hmac = HmacHelper.GenerateHmac(Configuration.SecretKey, endPointRequest.ToNameValueCollection());

            // ----------- Call Web Service to get event types ------------------
            using (HttpClient client = MakeClient(Configuration.WebSvcEndPoint, Configuration.ApiKey, hmac, Configuration.Timeout))
            {
                HttpResponseMessage response = client.PostAsJsonAsync<EndPointInfoRequest>(webSvcPath, endPointRequest).Result;
                if (!response.IsSuccessStatusCode)
                {
                    Trace.TraceError("{0} ({1}) {2}", (int)response.StatusCode, response.ReasonPhrase, response.Content.ReadAsStringAsync().Result);
                    throw new WebException(response.ReasonPhrase, WebExceptionStatus.ReceiveFailure);
                }

                // The body is deserialized as a list once the status is a success.
                eventTypes = response.Content.ReadAsAsync<List<EventType>>().Result;

            }
            return eventTypes;
        }
        /// <summary>
        /// Sends a GET with the key and HMAC headers present but empty, and returns the response
        /// body as a string when the status is a success.
        /// </summary>
        public string Version()
        {
            string webSvcPath = Default_WebSvc_Version;

            string jsonString = string.Empty;

            // ----------- Call Web Service to get version ------------------
            using (HttpClient client = MakeClient(Configuration.WebSvcEndPoint, string.Empty, string.Empty, Configuration.Timeout))
            {
                // The relative version path is resolved against the client's base address, which
                // is the configured endpoint.
                HttpResponseMessage response = client.GetAsync(webSvcPath).Result;

                jsonString = response.Content.ReadAsStringAsync().Result;

                if (!response.IsSuccessStatusCode)
                {
                    Trace.TraceError("{0} ({1}) {2}", (int)response.StatusCode, response.ReasonPhrase, jsonString);
                    throw new WebException(response.ReasonPhrase, WebExceptionStatus.ReceiveFailure);
                }

            }
            return jsonString;
        }
    }
 }
