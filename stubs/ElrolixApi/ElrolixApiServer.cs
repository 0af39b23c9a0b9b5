// Stand-in for the product's cloud API (the Elrolix API) and for what else the agent and its tools
// reach outside this machine: the S3 bucket of diagnostics uploads and the AWS and Azure instance
// metadata services. It listens on 127.0.0.1 only and answers from its own state and its data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Compressed;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.ElrolixApi
{
    /// <summary>
    /// Routes: POST/DELETE /agent/registration, POST/PUT /agent/messages, POST /agent/settings,
    /// POST /traces/bulk, PUT /{bucket}/{key} (S3, path style), GET /{version}/meta-data/{path} (AWS),
    /// GET /metadata/instance (Azure). What it receives is kept in memory and under the output folder:
    /// received.log (one JSON line per request it acted on), bundles/ and s3/.
    /// </summary>
    public class ElrolixApiServer
    {
        private const string InvalidApiKey = "Invalid API Key";

        private readonly object _lock = new object();
        private readonly string _dataFile;
        private readonly string _outputFolder;
        private readonly Dictionary<Guid, AgentRegistration> _registrations = new Dictionary<Guid, AgentRegistration>();
        private readonly Dictionary<long, ApiMessage> _delivered = new Dictionary<long, ApiMessage>();
        private readonly List<ApiMessage> _queued = new List<ApiMessage>();
        private readonly List<ApiMessage> _responses = new List<ApiMessage>();
        private readonly List<ReceivedBundle> _bundles = new List<ReceivedBundle>();
        private readonly List<ReceivedObject> _objects = new List<ReceivedObject>();
        private ElrolixApiData _data;
        private HttpListener _listener;
        private long _lastMessageId;

        public ElrolixApiServer(int port, string dataFile, string outputFolder)
        {
            Port = port;
            _dataFile = dataFile;
            _outputFolder = outputFolder;
        }

        /// <summary>
        /// The port listened on; 0 before Start picks a free one.
        /// </summary>
        public int Port { get; private set; }

        public string BaseUrl => $"http://127.0.0.1:{Port}";

        public string OutputFolder => _outputFolder;

        public IDictionary<Guid, AgentRegistration> Registrations { get { lock (_lock) return new Dictionary<Guid, AgentRegistration>(_registrations); } }

        public IList<ApiMessage> MessageResponses { get { lock (_lock) return _responses.ToList(); } }

        public IList<ReceivedBundle> ReceivedBundles { get { lock (_lock) return _bundles.ToList(); } }

        public IList<ReceivedObject> ReceivedObjects { get { lock (_lock) return _objects.ToList(); } }

        public void Start()
        {
            _data = ElrolixApiData.Load(_dataFile);
            foreach (var agent in _data.Agents)
            {
                _registrations[Guid.Parse(agent.Key)] = new AgentRegistration { HostName = agent.Value };
            }

            foreach (var queue in _data.Messages)
            {
                foreach (var message in queue.Value)
                {
                    QueueMessage(queue.Key, message.MessageType, message.MessageData);
                }
            }

            Directory.CreateDirectory(_outputFolder);
            if (Port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Factory.StartNew(Listen, TaskCreationOptions.LongRunning);
        }

        public void Stop()
        {
            _listener?.Close();
            _listener = null;
        }

        /// <summary>
        /// Queues a message for the agent's next poll with one of the given key; returns its id.
        /// </summary>
        public long QueueMessage(string apiKey, string messageType, string messageData = null)
        {
            lock (_lock)
            {
                var message = new ApiMessage { Id = ++_lastMessageId, ApplicationApiKey = apiKey, MessageType = messageType, MessageData = messageData };
                _queued.Add(message);
                return message.Id;
            }
        }

        private void Listen()
        {
            var listener = _listener;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }

                Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = request.Url.AbsolutePath.TrimEnd('/');
                var route = request.HttpMethod + " " + path;
                switch (route)
                {
                    case "POST /agent/registration": Register(request, response); break;
                    case "DELETE /agent/registration": Deregister(request, response); break;
                    case "POST /agent/messages": GetMessages(request, response); break;
                    case "PUT /agent/messages": AcknowledgeMessage(request, response); break;
                    case "POST /agent/settings": GetSettings(request, response); break;
                    case "POST /traces/bulk": ReceiveTraces(request, response); break;
                    case "GET /metadata/instance": AzureMetadata(request, response); break;
                    default:
                        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                        if (request.HttpMethod == "GET" && segments.Length >= 2 && segments[1] == "meta-data")
                        {
                            // No IMDSv2 session token is issued or required here. A PUT to
                            // /latest/api/token falls to the S3 branch below and gets an empty
                            // 200, where EC2 returns a token. GETs need no
                            // X-aws-ec2-metadata-token header, which EC2 can be set to require.
                            AwsMetadata(request.Url.AbsolutePath, response);
                        }
                        else if (request.HttpMethod == "PUT" && segments.Length >= 2 && segments[0] != "agent")
                        {
                            // The query string is not read here. A PUT with S3's partNumber and
                            // uploadId is therefore stored as a whole object, unlike S3, which
                            // treats it as one part of a multipart upload. A PUT with
                            // x-amz-copy-source writes its own body instead of copying.
                            PutObject(request, response, segments[0], string.Join("/", segments.Skip(1).Select(Uri.UnescapeDataString)));
                        }
                        else
                        {
                            Text(response, 404, "Not found: " + route);
                        }
                        break;
                }
            }
            catch (JsonException ex)
            {
                Text(response, 400, "Malformed request body: " + ex.Message);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                Text(response, 500, ex.Message);
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>
        /// Whether the request's x-apikey is accepted; answers 403 "Invalid API Key" when it is not.
        /// </summary>
        private bool Authorize(HttpListenerRequest request, HttpListenerResponse response, out string apiKey)
        {
            apiKey = request.Headers["x-apikey"];
            if (apiKey != null && _data.ApiKeys.Contains(apiKey))
            {
                return true;
            }

            Text(response, 403, InvalidApiKey);
            return false;
        }

        private void Register(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!Authorize(request, response, out var apiKey))
                return;

            var detail = JObject.Parse(ReadText(request));
            var id = detail.Value<string>("Id");
            if (!Guid.TryParse(id, out var agentId) || agentId == Guid.Empty)
            {
                Text(response, 400, "The agent detail has no Id.");
                return;
            }

            var hostName = detail.Value<string>("HostName");
            lock (_lock)
            {
                if (_registrations.TryGetValue(agentId, out var existing) && existing.HostName != hostName)
                {
                    Text(response, 409, $"Agent id {agentId:N} is registered to another host.");
                    return;
                }

                _registrations[agentId] = new AgentRegistration { ApiKey = apiKey, HostName = hostName, Detail = detail };
            }

            Record("registration", apiKey, new { AgentId = agentId.ToString("N"), HostName = hostName });
            Json(response, 200, new { Status = "Registered" });
        }

        private void Deregister(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!Authorize(request, response, out var apiKey))
                return;

            if (!Guid.TryParse(request.QueryString["id"], out var agentId))
            {
                Text(response, 400, "No agent id given.");
                return;
            }

            lock (_lock)
            {
                if (!_registrations.Remove(agentId))
                {
                    Text(response, 404, $"Agent {agentId:N} is not registered.");
                    return;
                }
            }

            Record("deregistration", apiKey, new { AgentId = agentId.ToString("N") });
            Json(response, 200, new { Status = "Deregistered" });
        }

        /// <summary>
        /// Hands out, once, the queued messages of the request's key and of the ApiKeys in its body.
        /// </summary>
        private void GetMessages(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!Authorize(request, response, out var apiKey))
                return;

            var body = JObject.Parse(ReadText(request));
            var keys = (body["ApiKeys"]?.Values<string>() ?? Enumerable.Empty<string>()).Append(apiKey).Where(_data.ApiKeys.Contains).ToList();
            List<ApiMessage> messages;
            lock (_lock)
            {
                messages = _queued.Where(m => keys.Contains(m.ApplicationApiKey)).ToList();
                foreach (var message in messages)
                {
                    _queued.Remove(message);
                    _delivered[message.Id] = message;
                }
            }

            Json(response, 200, messages);
        }

        private void AcknowledgeMessage(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!Authorize(request, response, out var apiKey))
                return;

            var message = JsonConvert.DeserializeObject<ApiMessage>(ReadText(request));
            lock (_lock)
            {
                if (message == null || !_delivered.Remove(message.Id, out var delivered))
                {
                    Text(response, 404, "No such message was delivered.");
                    return;
                }

                delivered.Response = message.Response;
                _responses.Add(delivered);
                message = delivered;
            }

            Record("message-response", apiKey, message);
            Json(response, 200, message);
        }

        private void GetSettings(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!Authorize(request, response, out var apiKey))
                return;

            var body = JObject.Parse(ReadText(request));
            var settings = new Dictionary<string, JToken>();
            foreach (var key in body["ApiKeys"]?.Values<string>() ?? Enumerable.Empty<string>())
            {
                if (_data.ApiKeys.Contains(key) && _data.Settings.TryGetValue(key, out var keySettings))
                {
                    settings[key] = keySettings;
                }
            }

            Json(response, 200, new { ApplicationSettings = settings });
        }

        /// <summary>
        /// Decodes the compressed package and keeps each bundle as bundles/NNNNNN.bundle
        /// (DetailsBundle.ToBytes, read back with DetailsBundle.Parse).
        /// </summary>
        private void ReceiveTraces(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!Authorize(request, response, out var apiKey))
                return;

            var agentId = request.Headers["x-agentid"];
            List<DetailsBundle> bundles;
            try
            {
                bundles = CompressedTracePackage.Decompress(ReadBytes(request));
            }
            catch (Exception ex)
            {
                Text(response, 400, "The trace package could not be read: " + ex.Message);
                return;
            }

            if (bundles.Contains(null))
            {
                Text(response, 400, "A bundle of the trace package could not be read.");
                return;
            }

            var folder = Directory.CreateDirectory(Path.Combine(_outputFolder, "bundles")).FullName;
            foreach (var bundle in bundles)
            {
                string file;
                lock (_lock)
                {
                    file = Path.Combine(folder, $"{_bundles.Count + 1:D6}.bundle");
                    File.WriteAllBytes(file, bundle.ToBytes());
                    _bundles.Add(new ReceivedBundle { ApiKey = apiKey, AgentId = agentId, Bundle = bundle, File = file });
                }

                Record("trace", apiKey, new { AgentId = agentId, bundle.Key, bundle.ProcessId, Traces = bundle.Traces.Count(), File = file });
            }

            response.StatusCode = 202;
            response.ContentLength64 = 0;
        }

        /// <summary>
        /// Stores the object under s3/{bucket}/{key} and answers as S3 does: 200, the quoted MD5 as
        /// ETag, and the checksums it was sent.
        /// </summary>
        private void PutObject(HttpListenerRequest request, HttpListenerResponse response, string bucket, string key)
        {
            // Unlike S3, this stub checks no SigV4 signature or credentials, and it does not
            // verify Content-MD5 or any x-amz-checksum header or trailer against the body; it only
            // echoes the checksums back. S3 answers 403 for a bad signature and 400 BadDigest for
            // a mismatched checksum.
            var body = ReadBytes(request);
            var trailers = new Dictionary<string, string>();
            if ((request.Headers["Content-Encoding"] ?? "").Contains("aws-chunked") || (request.Headers["x-amz-content-sha256"] ?? "").StartsWith("STREAMING-"))
            {
                body = DecodeAwsChunked(body, trailers);
            }

            var file = Path.Combine(_outputFolder, "s3", bucket, key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, body);
            var etag = "\"" + Convert.ToHexString(MD5.HashData(body)).ToLowerInvariant() + "\"";
            lock (_lock)
            {
                _objects.Add(new ReceivedObject { Bucket = bucket, Key = key, File = file, ETag = etag });
            }

            Record("s3-put", null, new { Bucket = bucket, Key = key, Length = body.Length, File = file });
            foreach (var name in request.Headers.AllKeys.Where(n => n.StartsWith("x-amz-checksum-", StringComparison.OrdinalIgnoreCase)))
            {
                response.AddHeader(name, request.Headers[name]);
            }

            foreach (var trailer in trailers.Where(t => t.Key.StartsWith("x-amz-checksum-")))
            {
                response.AddHeader(trailer.Key, trailer.Value);
            }

            response.AddHeader("ETag", etag);
            response.StatusCode = 200;
            response.ContentLength64 = 0;
        }

        /// <summary>
        /// The aws-chunked body the AWS SDK streams: "hex-size[;chunk-signature=..]\r\n data \r\n" up
        /// to a chunk of size 0, then "name:value\r\n" trailers.
        /// </summary>
        private static byte[] DecodeAwsChunked(byte[] body, Dictionary<string, string> trailers)
        {
            var data = new MemoryStream();
            var offset = 0;
            string ReadLine()
            {
                var end = Array.IndexOf(body, (byte)'\n', offset);
                if (end < 0)
                    end = body.Length;
                var line = Encoding.ASCII.GetString(body, offset, end - offset).TrimEnd('\r');
                offset = end + 1;
                return line;
            }

            while (offset < body.Length)
            {
                // Anything after ';', such as chunk-signature, is dropped unchecked, whereas S3
                // rejects a chunk whose signature does not match.
                var size = Convert.ToInt32(ReadLine().Split(';')[0].Trim(), 16);
                if (size == 0)
                    break;
                data.Write(body, offset, size);
                offset += size;
                ReadLine();
            }

            while (offset < body.Length)
            {
                var line = ReadLine();
                var colon = line.IndexOf(':');
                if (colon > 0)
                    trailers[line.Substring(0, colon).Trim().ToLowerInvariant()] = line.Substring(colon + 1).Trim();
            }

            return data.ToArray();
        }

        /// <summary>
        /// GET /{version}/meta-data/{path}: the value as text, or for a folder path the names under it,
        /// one a line, as the AWS metadata service answers; 404 for what the data file lacks.
        /// </summary>
        private void AwsMetadata(string absolutePath, HttpListenerResponse response)
        {
            var marker = "/meta-data/";
            var index = absolutePath.IndexOf(marker, StringComparison.Ordinal);
            var path = index < 0 ? "" : Uri.UnescapeDataString(absolutePath.Substring(index + marker.Length));
            if (path.Length > 0 && !path.EndsWith("/") && _data.AwsMetadata.TryGetValue(path, out var value))
            {
                Text(response, 200, value);
                return;
            }

            var prefix = path.Length == 0 || path.EndsWith("/") ? path : path + "/";
            var names = _data.AwsMetadata.Keys.Where(k => k.StartsWith(prefix))
                             .Select(k => k.Substring(prefix.Length))
                             .Select(k => k.Contains('/') ? k.Substring(0, k.IndexOf('/') + 1) : k)
                             .Distinct().ToList();
            if (names.Count == 0)
            {
                Text(response, 404, "Not Found");
                return;
            }

            Text(response, 200, string.Join("\n", names));
        }

        /// <summary>
        /// GET /metadata/instance?api-version=..: the Azure document, with the Metadata: true header the
        /// Azure service requires.
        /// </summary>
        private void AzureMetadata(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!string.Equals(request.Headers["Metadata"], "true", StringComparison.OrdinalIgnoreCase))
            {
                Json(response, 400, new { error = "Bad request. Required metadata header not specified" });
            }
            else if (string.IsNullOrEmpty(request.QueryString["api-version"]))
            {
                Json(response, 400, new { error = "Bad request. api-version was not specified" });
            }
            else if (_data.AzureMetadata == null)
            {
                Json(response, 404, new { error = "Not found" });
            }
            else
            {
                Json(response, 200, _data.AzureMetadata);
            }
        }

        /// <summary>
        /// Appends one JSON line to received.log in the output folder.
        /// </summary>
        private void Record(string kind, string apiKey, object detail)
        {
            var line = JsonConvert.SerializeObject(new { Time = DateTime.UtcNow, Kind = kind, ApiKey = apiKey, Detail = detail });
            lock (_lock)
            {
                File.AppendAllText(Path.Combine(_outputFolder, "received.log"), line + Environment.NewLine);
            }
        }

        private static byte[] ReadBytes(HttpListenerRequest request)
        {
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        private static string ReadText(HttpListenerRequest request)
        {
            return Encoding.UTF8.GetString(ReadBytes(request));
        }

        private static void Json(HttpListenerResponse response, int status, object body)
        {
            Write(response, status, "application/json; charset=utf-8", JsonConvert.SerializeObject(body));
        }

        private static void Text(HttpListenerResponse response, int status, string body)
        {
            Write(response, status, "text/plain; charset=utf-8", body);
        }

        private static void Write(HttpListenerResponse response, int status, string contentType, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
