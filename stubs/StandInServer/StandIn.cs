// Stand-in for the program's remote services, on one local HttpListener: DAWS (LogEvent), the
// survey web API (RegisterSystem, AppConfig, SurveyRequest, SurveyResults, and the files that a
// survey names), the message service (GetEndpointInfo, KnownFields, EventTypes, AddMessageFile,
// Version) with its event hub route, and Application Insights' ingestion (/v2/track). It checks
// each signature as the real server must, and records what arrives.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using XmlDocument = System.Xml.XmlDocument;
using XmlNode = System.Xml.XmlNode;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    public class Record
    {
        public string Kind;
        public string Path;
        public NameValueCollection Fields = new NameValueCollection();
        public string Body;

        public override string ToString()
        {
            return string.Format("[{0}] {1} {2}", Kind, Path, string.Join(" ", Fields.AllKeys.Select(key => key + "=" + Fields[key])));
        }
    }

    public class StandIn : IDisposable
    {
        public const string EventHubName = "torritix-events";
        /// <summary>
        /// The settings, which a caller may change while the server runs.
        /// </summary>
        public readonly Dictionary<string, string> Settings;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, DateTime> _tokens = new Dictionary<string, DateTime>();
        private readonly HashSet<string> _devicesAnswered = new HashSet<string>();
        private readonly List<Record> _records = new List<Record>();

        public StandIn(IDictionary<string, string> settings)
        {
            Settings = new Dictionary<string, string>(settings);
        }

        public string BaseUrl { get; private set; }

        /// <summary>
        /// The server's own folder, which holds data/ and against which the files folders are taken.
        /// </summary>
        private static readonly string Folder = Path.GetDirectoryName(typeof(StandIn).Assembly.Location);
        public Action<Record> OnRecord;

        public List<Record> Records
        {
            get { lock (_records) return _records.ToList(); }
        }

        public string Setting(string name)
        {
            string value;
            return Settings.TryGetValue(name, out value) ? value : "";
        }

        /// <summary>
        /// Listens on 127.0.0.1 at the port setting; 0 takes a free port.
        /// </summary>
        public StandIn Start()
        {
            int port = int.Parse(Setting("port"));
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = string.Format("http://127.0.0.1:{0}/", port);
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = _listener.GetContext();
                        Task.Run(() => Handle(context));
                    }
                    catch (Exception) { }
                }
            });
            return this;
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            int status = 200;
            string answer = "";
            byte[] file = null;
            try
            {
                var hub = Regex.Match(path, "^/([^/]+)/publishers/([^/]+)/messages$");
                if (path.EndsWith("/Action/LogEvent"))
                    status = LogEvent(request, path);
                else if (path == "/v2/track")
                    answer = Track(body);
                else if (path.StartsWith("/files/"))
                    status = SendFile(path.Substring(7), out file);
                else if (path == "/api/Version")
                    answer = JsonConvert.SerializeObject(Data()["Version"]);
                else if (hub.Success)
                    status = HubMessage(request, hub, body);
                else if (new[] { "/api/GetEndpointInfo", "/api/KnownFields", "/api/EventTypes", "/api/AddMessageFile" }.Contains(path))
                    status = Platinum(request, path, body, out answer);
                else if (new[] { "/api/RegisterSystem", "/api/AppConfig", "/api/SurveyRequest", "/api/SurveyResults" }.Contains(path))
                    status = WebApi(request, path, body, out answer);
                else
                    status = 404;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("{0}: {1}", path, ex);
                status = 500;
            }
            var response = context.Response;
            response.StatusCode = status;
            if (file != null)
            {
                response.ContentType = "application/octet-stream";
                response.OutputStream.Write(file, 0, file.Length);
            }
            else if (status != 204)
            {
                // A survey declared utf-16 is sent so, with its byte order mark; the rest as utf-8.
                var encoding = answer.Contains("encoding=\"utf-16\"") ? Encoding.Unicode : Encoding.UTF8;
                var bytes = encoding == Encoding.UTF8 ? encoding.GetBytes(answer) : encoding.GetPreamble().Concat(encoding.GetBytes(answer)).ToArray();
                response.ContentType = (answer.StartsWith("<") ? "application/xml; charset=" : "application/json; charset=") + encoding.WebName;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        private void Add(Record record)
        {
            lock (_records) _records.Add(record);
            Console.WriteLine(record);
            OnRecord?.Invoke(record);
        }

        private static string Hmac(string secret, string data)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        private JObject Data()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(Folder, "data", "platinum.json")));
        }

        /// <summary>
        /// DAWS: the query's fields but hmac, keys sorted, key=value joined by "|", signed with the DAWS secret.
        /// </summary>
        private int LogEvent(HttpListenerRequest request, string path)
        {
            var query = HttpUtility.ParseQueryString(request.Url.Query);
            string signed = string.Join("|", query.AllKeys.Where(key => key.ToLower() != "hmac").OrderBy(key => key).Select(key => key + "=" + query[key]));
            if (Hmac(Setting("dawsSecret"), signed) != query["hmac"])
                return 401;
            var record = new Record { Kind = "DAWS", Path = path, Fields = query };
            record.Fields.Remove("hmac");
            record.Fields.Add("X-Torritix-DeviceInfo", request.Headers["X-Torritix-DeviceInfo"]);
            record.Fields.Add("X-Torritix-DawsApiKey", request.Headers["X-Torritix-DawsApiKey"]);
            Add(record);
            return 200;
        }

        /// <summary>
        /// Application Insights: gzip'ed or plain JSON lines, each an envelope with baseData.
        /// </summary>
        private string Track(byte[] body)
        {
            Stream stream = new MemoryStream(body);
            if (body.Length > 1 && body[0] == 0x1f && body[1] == 0x8b)
                stream = new GZipStream(stream, CompressionMode.Decompress);
            int count = 0;
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim() == "") continue;
                    var item = JObject.Parse(line);
                    var baseData = item["data"]?["baseData"];
                    var record = new Record { Kind = "AppInsights", Path = "/v2/track", Body = line };
                    record.Fields.Add("type", (string)item["data"]?["baseType"]);
                    record.Fields.Add("name", (string)baseData?["name"]);
                    foreach (var property in ((JObject)baseData?["properties"])?.Properties() ?? Enumerable.Empty<JProperty>())
                        record.Fields.Add(property.Name, (string)property.Value);
                    Add(record);
                    count++;
                }
            }
            // This stub counts every item as accepted, leaves errors empty and always answers 200.
            // Application Insights' ingestion can refuse single items, listing each one in errors,
            // and answers 206 when it accepts only some.
            return JsonConvert.SerializeObject(new { itemsReceived = count, itemsAccepted = count, errors = new object[0] });
        }

        private int SendFile(string name, out byte[] bytes)
        {
            bytes = null;
            foreach (var folder in Setting("files").Split(';'))
            {
                var file = Path.Combine(Folder, folder, Path.GetFileName(name));
                if (!File.Exists(file)) continue;
                bytes = File.ReadAllBytes(file);
                Add(new Record { Kind = "File", Path = "/files/" + name });
                return 200;
            }
            return 404;
        }

        /// <summary>
        /// The message service: the authorization key, and an HMAC over the JSON body's fields in their own order.
        /// </summary>
        private int Platinum(HttpListenerRequest request, string path, byte[] body, out string answer)
        {
            answer = "";
            var fields = JObject.Parse(Encoding.UTF8.GetString(body));
            string signed = string.Join("|", fields.Properties().Select(field => field.Name + "=" + (string)field.Value));
            if (request.Headers["PlatinumAuthorizationKey"] != Setting("platinumApiKey") || request.Headers["PlatinumHmac"] != Hmac(Setting("platinumSecret"), signed))
                return 401;
            var record = new Record { Kind = "Platinum", Path = path, Body = fields.ToString(Formatting.None) };
            foreach (var field in fields.Properties().Where(field => field.Name != "FileContent"))
                record.Fields.Add(field.Name, (string)field.Value);
            if (path == "/api/GetEndpointInfo")
            {
                string token = Guid.NewGuid().ToString("N");
                var expires = DateTime.UtcNow.AddSeconds(double.Parse(Setting("tokenSeconds")));
                lock (_tokens) _tokens[token] = expires;
                answer = JsonConvert.SerializeObject(new { NamespaceUrl = BaseUrl, EventHubName, Publisher = (string)fields["ServiceTag"], Token = token, ExpiresUtc = expires });
                record.Fields.Add("Token", token);
            }
            else if (path == "/api/AddMessageFile")
                record.Fields.Add("FileLength", Convert.FromBase64String((string)fields["FileContent"]).Length.ToString());
            else
                answer = Data()[path.Substring(5)].ToString(Formatting.None);
            Add(record);
            return 200;
        }

        private int HubMessage(HttpListenerRequest request, Match hub, byte[] body)
        {
            DateTime expires;
            string token = request.Headers["Authorization"] ?? "";
            lock (_tokens)
                if (!_tokens.TryGetValue(token, out expires) || expires < DateTime.UtcNow || hub.Groups[1].Value != EventHubName)
                    return 401;
            var record = new Record { Kind = "EventHub", Path = request.Url.AbsolutePath, Body = Encoding.UTF8.GetString(body) };
            record.Fields.Add("Token", token);
            Add(record);
            return 201;
        }

        /// <summary>
        /// The survey web API: its key header, and an HMAC over "timestamp,method,absolute URI" keyed
        /// with the upper-cased secret.
        /// </summary>
        private int WebApi(HttpListenerRequest request, string path, byte[] body, out string answer)
        {
            answer = "";
            string timestamp = request.Headers["X-Torritix-EventDateTime"];
            if (request.Headers["X-Torritix-OTBSApiKey"] != Setting("otbsApiKey")
                || request.Headers["X-Torritix-Hmac"] != Hmac(Setting("otbsSecret").ToUpperInvariant(), timestamp + "," + request.HttpMethod + "," + request.Url.AbsoluteUri))
                return 401;
            var record = new Record { Kind = "WebApi", Path = path, Fields = HttpUtility.ParseQueryString(request.Url.Query) };
            string serviceTag = record.Fields["serviceTag"];
            if (path == "/api/RegisterSystem")
            {
                record.Body = Encoding.UTF8.GetString(body);
                foreach (var field in JObject.Parse(record.Body).Properties())
                    record.Fields.Add(field.Name, (string)field.Value);
            }
            else if (path == "/api/AppConfig")
                answer = string.Format("<AppConfig><AppSurveyCheckInterval>{0}</AppSurveyCheckInterval><ClientVersion>{1}</ClientVersion><InstallerUrl>{2}files/Installer.exe</InstallerUrl></AppConfig>",
                    Setting("checkInterval"), Setting("clientVersion"), BaseUrl);
            else if (path == "/api/SurveyRequest")
            {
                lock (_devicesAnswered)
                    if (_devicesAnswered.Contains(serviceTag ?? ""))
                    {
                        Add(record);
                        return 204;
                    }
                answer = File.ReadAllText(Path.Combine(Folder, "data", "survey.xml")).Replace("{base}", BaseUrl).Replace("{encoding}", Setting("surveyEncoding"));
            }
            else
            {
                record.Body = (request.ContentType ?? "").Contains("utf-16") ? Encoding.Unicode.GetString(body) : Encoding.UTF8.GetString(body);
                var results = new XmlDocument();
                results.LoadXml(record.Body);
                foreach (XmlNode node in results.DocumentElement.ChildNodes)
                    if (node.ChildNodes.Count <= 1)
                        record.Fields.Add(node.Name, node.InnerText);
                lock (_devicesAnswered) _devicesAnswered.Add(record.Fields["ServiceTag"] ?? "");
            }
            Add(record);
            return 200;
        }
    }
}
