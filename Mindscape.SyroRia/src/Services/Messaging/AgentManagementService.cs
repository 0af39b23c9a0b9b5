/*
 * Runs the agent's side of its link to the remote API and a small command server for local tools.
 * StartClient serves one text command per loopback TCP connection, and some commands call back
 * into Register and DeRegister. Registration, message polling, acknowledgement and settings
 * requests all go through the shared request handler to paths under the same API endpoint. The
 * outcome of each call is written to the settings store's RegistrationStatus, which status
 * responses and the retry loop read back. Host details are gathered once, cached in
 * _currentAgentDetail, and reused for every later registration and message poll.
 */
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Agent;
using Mindscape.SyroRia.Common.Diagnostics.Log;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Model;
using Mindscape.SyroRia.Statistics;
using Mindscape.SyroRia.Trace;
using Microsoft.VisualBasic.Devices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Mindscape.SyroRia.Services.Messaging
{
    public class AgentManagementService : IAgentManagementService
    {
        /// <summary>
        /// Holds the endpoint and version, which are fixed at construction, and a Status that
        /// BuildAgentInformationResponse overwrites before each serialization.
        /// </summary>
        private readonly AgentInformation _agentInformation;        
        private readonly IAgentConfiguration _agentConfiguration;
        private readonly IAgentSettingsStore _agentSettingsStore;
        private readonly ISettingsFileStore _settingsStore;
        private readonly IApiRequestHandler _requestHandler;
        private readonly ILogger _logger;
        private readonly CancellationToken _token;
        private readonly AgentStatistics _statistics;
        private ITraceManager _traceManager;
        /// <summary>
        /// Built once by GetAgentDetails and then reused, so host details reflect the first call;
        /// Register's 409 handling edits its Id in place.
        /// </summary>
        private AgentDetail _currentAgentDetail;
        /// <summary>
        /// Set only after a successful registration in TryRegisterAndWaitForRegisteredState, and it
        /// stops that loop on later calls too.
        /// </summary>
        private bool _initialised;
        /// <summary>
        /// Milliseconds added to the retry wait before each sleep.
        /// </summary>
        private const int RetryIncrement = 5000;
        private const int MaxRegistrationRetryAttempts = 100;
        /// <summary>
        /// The TimeSpan(long) constructor takes ticks, so this starts at 5000 ticks (0.5 ms); the
        /// field is never reset, so the delay keeps growing across calls to the retry loop.
        /// </summary>
        private TimeSpan _registrationRetryWaitSpan = new TimeSpan(RetryIncrement);

        public event EventHandler Registered;
        public event EventHandler Deregistered;
        public event AgentCommandReceivedEventHandler AgentCommandReceived;
        public delegate void AgentCommandReceivedEventHandler(object sender, AgentCommandReceivedEventArgs e);

        public AgentManagementService(IAgentConfiguration agentConfiguration, IAgentSettingsStore agentSettingsStore, ISettingsFileStore settingsStore, IApiRequestHandler requestHandler, AgentStatistics statistics, ILogger logger, CancellationToken token)
        {
            // Trailing slashes are trimmed because every request appends a path starting with '/',
            // for example "/agent/messages"; an endpoint ending in "api//" becomes "api".
            _agentInformation = new AgentInformation
                {
                    ApiEndpoint = agentConfiguration.ApiEndpoint.TrimEnd('/'),
                };
            // A failure reading the entry assembly's version is ignored and Version keeps its
            // prior value; GetAgentDetails later calls Version.ToString() inside its own try.
            try
            {
                var entryAssembly = Assembly.GetEntryAssembly();
                if (entryAssembly != null)
                {
                    _agentInformation.Version = entryAssembly.GetName().Version;
                }
            }
            catch (Exception)
            { }

            _agentConfiguration = agentConfiguration;            
            _agentSettingsStore = agentSettingsStore;
            _settingsStore = settingsStore;
            _requestHandler = requestHandler;
            _statistics = statistics;
            _logger = logger;
            _token = token;
        }

        public void SetTraceManager(ITraceManager traceManager)
        {
            _traceManager = traceManager;
        }

        /// <summary>
        /// Starts a long-running task that accepts connections on the loopback address only, one at
        /// a time, until the token is cancelled. The token is checked once per accepted connection.
        /// </summary>
        public void StartClient(int port)
        {
            Task.Factory.StartNew(() =>
                {
                    var serverListener = new TcpListener(IPAddress.Loopback, port);
                    serverListener.Start();

                    while (!_token.IsCancellationRequested)
                    {
                        try
                        {
                            var client = serverListener.AcceptTcpClient();

                            var stream = client.GetStream();
                            // A single Read of at most ReceiveBufferSize bytes is taken as the
                            // whole command, so a request larger than that, or one split across
                            // packets, is cut short.
                            var received = new byte[client.ReceiveBufferSize];

                            var byteCount = stream.Read(received, 0, client.ReceiveBufferSize);
                            var requestText = Encoding.UTF8.GetString(received, 0, byteCount);
                            var arguments = new string[0];
                            // "SetTraceFolder|C:\Traces" gives command "SetTraceFolder" and
                            // arguments ["C:\Traces"]; text without '|' gives an empty argument
                            // array.
                            if (requestText.Contains("|"))
                            {
                                var splitOnCommand = requestText.Split('|');
                                requestText = splitOnCommand[0];
                                arguments = splitOnCommand.Skip(1).ToArray();
                            }

                            _logger.LogDebug("Received command " + requestText);

                            var eventArgs = new AgentCommandReceivedEventArgs {Command = requestText};
                            // Subscribers run synchronously on the listener task for every
                            // command, known or not, and may fill CommandSucceeded and
                            // ResultMessage before the switch reads them.
                            AgentCommandReceived?.Invoke(this, eventArgs);

                            // Stays null for commands that send no reply, and for unknown
                            // commands, whose connections are simply closed.
                            string stringToReturn = null;
                            switch (requestText)
                            {
                                case "RefreshConfiguration":
                                    _agentSettingsStore.Reload();
                                    break;

                                // The reply carries only what AgentCommandReceived handlers set on
                                // eventArgs; with no subscriber it reports the defaults.
                                case "ReloadApiSettings":
                                    stringToReturn = JsonConvert.SerializeObject(new
                                        {
                                            Success = eventArgs.CommandSucceeded,
                                            ResultMessage = eventArgs.ResultMessage
                                        }, Formatting.Indented);
                                    break;

                                case "Status":
                                    {
                                        stringToReturn = BuildAgentInformationResponse();
                                        break;
                                    }

                                case "GetAgentInfo":
                                    {
                                        stringToReturn = BuildAgentInformationResponse();
                                        break;
                                    }

                                // Settings are reloaded first so Register and DeRegister use the
                                // current API key and agent ID from the store.
                                case "Register":
                                    _agentSettingsStore.Reload();
                                    Register();
                                    stringToReturn = BuildAgentInformationResponse();
                                    break;

                                case "DeRegister":
                                    _agentSettingsStore.Reload();
                                    DeRegister();
                                    stringToReturn = BuildAgentInformationResponse();
                                    break;

                                case "SetLogLevel":
                                    {
                                        LogLevel logLevel;
                                        // The level changes only when exactly one argument parses
                                        // as a LogLevel name; anything else is silently ignored.
                                        if (arguments.Length == 1 && Enum.TryParse(arguments[0], out logLevel))
                                        {
                                            _agentConfiguration.SetLogLevel(logLevel);
                                        }
                                        break;
                                    }

                                case "SetTraceFolder":
                                    {
                                        // Any missing argument, missing folder or failed write
                                        // probe leaves path null, and SetTraceFolder(null) is then
                                        // applied.
                                        var path = arguments.Length == 1 ? arguments[0] : null;
                                        var folder = string.IsNullOrEmpty(path) ? null : new DirectoryInfo(path);
                                        if (folder != null && folder.Exists)
                                        {
                                            // Check that we've got the required permissions by
                                            // writing a file that is deleted when closed
                                            try
                                            {
                                                // The probe uses a random file name with a 1-byte
                                                // buffer and DeleteOnClose, so a successful check
                                                // leaves no file behind.
                                                using (File.Create(Path.Combine(folder.FullName, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                                                {
                                                }
                                            }
                                            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
                                            {
                                                path = null;
                                            }
                                        }
                                        else
                                        {
                                            path = null;
                                        }

                                        _agentConfiguration.SetTraceFolder(path);
                                        break;
                                    }
                                case "DebugDump":
                                    {
                                        // Dumps happen only after SetTraceManager has supplied a
                                        // trace manager. The first argument, if any, is passed on
                                        // to DebugDump.
                                        if (_traceManager != null)
                                        {
                                            var dumpFolder = _traceManager.DebugDump(arguments != null && arguments.Count() > 0 ? arguments[0] : null);
                                            if (!string.IsNullOrEmpty(dumpFolder))
                                            {
                                                // The returned folder is wrapped as a session,
                                                // packaged, uploaded and deleted, in that order,
                                                // each step using the same SessionDetail.
                                                var packageSender = new LoggingSessionManager(_agentSettingsStore, _agentConfiguration, false);
                                                // SessionId is the first 8 characters of a new
                                                // GUID's default "D" format, which are the hex
                                                // digits before its first hyphen.
                                                var session = new SessionDetail
                                                {
                                                    SessionDirectory = new DirectoryInfo(dumpFolder),
                                                    CreatedOn = DateTime.UtcNow,
                                                    SessionId = Guid.NewGuid().ToString().Substring(0, 8)
                                                };
                                                packageSender.ConvertSessionToPackage(session);
                                                packageSender.UploadSession(session);
                                                packageSender.DeleteSession(session);
                                            }
                                        }
                                        break;
                                    }
                                case "DebugStats":
                                    {
                                        // Statistics are refreshed before serializing so the reply
                                        // is current, and indented for reading at a console.
                                        _statistics.Refresh();
                                        stringToReturn = JsonConvert.SerializeObject(_statistics, Formatting.Indented);
                                        break;
                                    }
                            }

                            // Replies are raw UTF-8 JSON with no length prefix; the caller reads
                            // until the connection closes.
                            if (stringToReturn != null)
                            {
                                _logger.LogDebug("Returning value " + stringToReturn + " to caller");
                                var sendBuffer = Encoding.UTF8.GetBytes(stringToReturn);
                                stream.Write(sendBuffer, 0, sendBuffer.Length);
                            }

                            client.Close();
                        }
                        catch (Exception e)
                        {
                            // A failed connection is logged and the loop goes on to accept the
                            // next one.
                            _logger.LogException(e);
                        }
                    }

                    serverListener.Stop();

                    _logger.Log("AgentManagementService stopped");

                }, _token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private string BuildAgentInformationResponse()
        {
            // The settings store's status is copied into the shared object each time, so "Status",
            // "GetAgentInfo", "Register" and "DeRegister" all report the latest outcome.
            _agentInformation.Status = _agentSettingsStore.RegistrationStatus;            
            return JsonConvert.SerializeObject(_agentInformation);
        }

        /// <summary>
        /// Returns false only when cancellation is seen at the top of an attempt; it returns true
        /// both after a successful registration and after 100 attempts have run out.
        /// </summary>
        public bool TryRegisterAndWaitForRegisteredState()
        {
            int registrationAttempt = 0;
            while (!_initialised && registrationAttempt < MaxRegistrationRetryAttempts)
            {
                if (_token.IsCancellationRequested)
                {
                    return false;
                }

                // No attempt is made without a default API key or while the store says
                // Deregistered; those passes still count toward the limit and still wait.
                if (!string.IsNullOrEmpty(_agentSettingsStore.DefaultApiKey) && _agentSettingsStore.RegistrationStatus != RegistrationStatus.Deregistered)
                {
                    _logger.Log("Attempting registration");
                    Register();

                    if (_agentSettingsStore.RegistrationStatus == RegistrationStatus.Registered)
                    {
                        _initialised = true;
                        _logger.Log($"Agent successfully registered with ID: {_agentSettingsStore.AgentId:N}");
                    }
                    else
                    {
                        // Masks all but the last four characters, so an 8-character key "abcdefgh"
                        // is logged as "****efgh", and keys of four characters or fewer become
                        // "****".
                        var apiKey = _agentSettingsStore.DefaultApiKey;
                        var maskedApiKey = apiKey.Length > 4 ? new string('*', apiKey.Length - 4) + apiKey.Substring(apiKey.Length - 4) : "****";
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("ApiKey: " + maskedApiKey);
                        sb.AppendLine("Endpoint: " + _agentInformation.ApiEndpoint);
                        sb.AppendLine();
                        // The agent details are written as Base64-encoded JSON after the key and
                        // endpoint lines.
                        sb.AppendLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(GetAgentDetails()))));

                        try
                        {
                            // Registration.log is overwritten after each failed attempt; if saving
                            // throws IOException, the same text goes to the log instead.
                            _settingsStore.SaveFile("Registration.log", sb.ToString());
                        }
                        catch (IOException)
                        {
                            _logger.Log("Registration data was: " + sb.ToString());
                        }
                    }
                }

                ++registrationAttempt;
                // The wait grows by 5 s per pass: the first sleep is about 5.0005 s, the second
                // about 10.0005 s. The sleep also runs after a success, before the loop condition
                // is checked.
                _registrationRetryWaitSpan = _registrationRetryWaitSpan.Add(TimeSpan.FromMilliseconds(RetryIncrement));
                // Waiting on the token's handle ends the sleep early when cancellation is
                // requested.
                _token.WaitHandle.WaitOne(_registrationRetryWaitSpan);
            }

            return true;
        }

        public IList<AgentMessage> CheckForMessages()
        {
            // Each poll sends the cached host details along with every distinct application API
            // key.
            var message = new { AgentDetail = GetAgentDetails(), ApiKeys = GetAllApplicationApiKeys() };
            return _requestHandler.Execute<object, List<AgentMessage>>(message, _agentSettingsStore.DefaultApiKey, _agentInformation.ApiEndpoint + "/agent/messages", "POST");
        }

        public void AcknowledgeMessage(AgentMessage message)
        {
            // Acknowledgement reuses the messages path with PUT and sends back the message, with
            // any Response an action set.
            _requestHandler.Execute<object, AgentMessage>(message, _agentSettingsStore.DefaultApiKey, _agentInformation.ApiEndpoint + "/agent/messages", "PUT");
        }

        public AgentSettingsResponse RequestAgentSettings()
        {
            var keys = GetAllApplicationApiKeys();

            var agentSettingsRequest = new { ApiKeys = keys };
            return _requestHandler.Execute<object, AgentSettingsResponse>(agentSettingsRequest, _agentSettingsStore.DefaultApiKey, _agentInformation.ApiEndpoint + "/agent/settings", "POST");
        }

        /// <summary>
        /// Deferred query: configurations with keys "A", "", "A" and "B" give "A", "B", evaluated
        /// when the request body is serialized.
        /// </summary>
        internal IEnumerable<string> GetAllApplicationApiKeys()
        {
            return _agentSettingsStore.GetAllConfigurations()
                                      .Where(x => !string.IsNullOrEmpty(x.ApiKey))
                                      .Select(x => x.ApiKey)
                                      .Distinct();
        }

        /// <summary>
        /// Every outcome is written to the settings store's RegistrationStatus. The Registered
        /// event fires only when the server reports Registered; failures are logged and not thrown.
        /// </summary>
        public void Register()
        {
            try
            {
                var message = GetAgentDetails();

                var registrationStatus = _requestHandler.Execute<AgentDetail, AgentRegistrationStatus>(message, _agentSettingsStore.DefaultApiKey, _agentInformation.ApiEndpoint + "/agent/registration", "POST");
                _logger.Log($"Agent registration status: {registrationStatus.Status}");
                _agentSettingsStore.RegistrationStatus = registrationStatus.Status;

                // Registered is raised on the calling thread, which may be the StartClient
                // listener task.
                if (registrationStatus.Status == RegistrationStatus.Registered)
                {
                    if (Registered != null)
                    {
                        Registered(this, EventArgs.Empty);
                    }
                }
            }
            catch (WebException webEx)
            {
                // ServerError is set first, so the default case and a response-less WebException
                // keep it unless a case below overwrites it.
                _agentSettingsStore.RegistrationStatus = RegistrationStatus.ServerError;

                if (webEx.Response != null)
                {
                    string errorDetail;
                    using (var stream = new StreamReader(webEx.Response.GetResponseStream()))
                    {
                        errorDetail = stream.ReadToEnd();
                    }

                    // The response body is read before the switch because the 403 case classifies
                    // on its text.
                    var statusCode = (int) ((HttpWebResponse) webEx.Response).StatusCode;
                    switch (statusCode)
                    {
                        case 403:
                            // The 403 body is matched case-insensitively: starting with "Invalid
                            // API Key" marks a bad key, and ending with "mismatched registration
                            // data" marks a bad hash.
                            var invalidApiKey = errorDetail.StartsWith("Invalid API Key", StringComparison.OrdinalIgnoreCase);
                            var invalidRegistrationHash = errorDetail.EndsWith("mismatched registration data", StringComparison.OrdinalIgnoreCase);
                            _logger.Log($"Failed to register the Agent with Elrolix, forbidden (403). Invalid API key = {invalidApiKey}, invalid registration hash = {invalidRegistrationHash}, {webEx.Message}");
                            // A 403 whose text matches neither known message is recorded as
                            // ConnectionError.
                            _agentSettingsStore.RegistrationStatus = invalidApiKey ? RegistrationStatus.ServerErrorInvalidApiKey : invalidRegistrationHash ? RegistrationStatus.ServerErrorMismatchedRegistrationHash : RegistrationStatus.ConnectionError;
                            break;

                        case 404:
                            _logger.Log("Failed to register the Agent with Elrolix, invalid API endpoint (404): " + webEx.Message);
                            _agentSettingsStore.RegistrationStatus = RegistrationStatus.ServerErrorNotFound;
                            break;

                        case 409:
                            _logger.Log("Failed to register the Agent with Elrolix, conflicting AgentId (409): " + webEx.Message);
                            // The store issues a new agent ID, and the cached detail is updated to
                            // match. This is needed because GetAgentDetails returns the cached
                            // object rather than rebuilding it.
                            _agentSettingsStore.ResetAgentId();
                            _currentAgentDetail.Id = _agentSettingsStore.AgentId;
                            // Each 409 triggers another registration with the fresh ID, and that
                            // call's result replaces the ServerError status set above.
                            Register();
                            break;

                        default:
                            _logger.Log("Failed to register the Agent with Elrolix: " + webEx.Message + ", Response: " + errorDetail);
                            _logger.LogException(webEx);
                            break;     
                    }
                }
                else
                {
                    _logger.Log("Failed to register the Agent with Elrolix: " + webEx.Message);
                    _logger.LogException(webEx);
                }
            }
            catch (Exception ex)
            {
                _agentSettingsStore.RegistrationStatus = RegistrationStatus.ServerError;
                _logger.Log("Failed to register the Agent with Elrolix");
                _logger.LogException(ex);
            }
        }

        /// <summary>
        /// Raises Deregistered only when the service answers Deregistered; any failure is stored
        /// as ServerError.
        /// </summary>
        public void DeRegister()
        {
            try
            {
                var agentGuid = _agentSettingsStore.AgentId;
                // The agent ID is sent both as the body and as a 32-digit "N"-format query value
                // with no hyphens.
                var registrationStatus = _requestHandler.Execute<Guid, AgentRegistrationStatus>(agentGuid, _agentSettingsStore.DefaultApiKey, _agentInformation.ApiEndpoint + "/agent/registration?id=" + agentGuid.ToString("N"), "DELETE");
                _logger.Log($"Agent de-registration status: {registrationStatus.Status}");
                _agentSettingsStore.RegistrationStatus = registrationStatus.Status;
                if (registrationStatus.Status == RegistrationStatus.Deregistered)
                {
                    if (Deregistered != null)
                    {
                        Deregistered(this, EventArgs.Empty);
                    }
                }
            }
            catch (WebException webEx)
            {
                _agentSettingsStore.RegistrationStatus = RegistrationStatus.ServerError;
                // WebExceptions are logged only at debug level, while any other failure is logged
                // with the full exception.
                _logger.LogDebug("Failed to deregister the Agent with Elrolix: " + webEx.Message);
            }
            catch (Exception ex)
            {
                _agentSettingsStore.RegistrationStatus = RegistrationStatus.ServerError;
                _logger.Log("Failed to deregister the Agent with Elrolix");
                _logger.LogException(ex);
            }
        }

        /// <summary>
        /// After the first call, later calls return the same object, so a section that failed once
        /// is never retried. Each section has its own try, so a failure only drops that section's
        /// entries.
        /// </summary>
        private AgentDetail GetAgentDetails()
        {
            if (_currentAgentDetail != null)
            {
                return _currentAgentDetail;
            }

            // Assigned before the try so later sections and later calls still have an object if
            // building the Id, version or host name throws.
            _currentAgentDetail = new AgentDetail();

            try
            {
                _currentAgentDetail = new AgentDetail
                {
                    Id = _agentSettingsStore.AgentId,
                    AgentVersion = _agentInformation.Version.ToString(),
                    HostName = Environment.MachineName
                };
            }
            catch (Exception ex)
            {
                _logger.Log("Error retrieving Agent/Host information: " + ex.Message);
            }

            try
            {
                // Setup default system information
                var now = DateTime.Now;
                // The offset is stored in hours, so UTC+05:30 becomes 5.5.
                var utcOffset = TimeZoneInfo.Local.GetUtcOffset(now).TotalHours;
                var locale = CultureInfo.CurrentCulture.DisplayName;
                _currentAgentDetail.SystemInformation.Add("UTCOffset", utcOffset);
                _currentAgentDetail.SystemInformation.Add("Locale", locale);
            }
            catch (Exception ex)
            {
                _logger.Log("Error retrieving time and locale: " + ex.Message);
            }

            try
            {
                var computerInfo = new ComputerInfo();
                _currentAgentDetail.SystemInformation.Add("OSName", computerInfo.OSFullName);
                _currentAgentDetail.SystemInformation.Add("OSPlatform", computerInfo.OSPlatform);
                _currentAgentDetail.SystemInformation.Add("OSVersion", computerInfo.OSVersion);
                // Byte counts are divided by 1048576 to give whole mebibytes; 17179869184 bytes
                // becomes 16384.
                _currentAgentDetail.SystemInformation.Add("TotalPhysicalMemory", computerInfo.TotalPhysicalMemory / 1048576UL);
                _currentAgentDetail.SystemInformation.Add("TotalVirtualMemory", computerInfo.TotalVirtualMemory / 1048576UL);
                _currentAgentDetail.SystemInformation.Add("ProcessorCount", Environment.ProcessorCount);
                // Stored as null when the environment variable is absent.
                _currentAgentDetail.SystemInformation.Add("Architecture", Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
            }
            catch (Exception ex)
            {
                _logger.Log("Error retrieving environment info: " + ex.Message);
            }

            try
            {
                var driveInfos = GetDriveInfo();
                _currentAgentDetail.SystemInformation.Add("FileSystem", driveInfos);
            }
            catch (Exception ex)
            {
                _logger.Log("Error retrieving drive info: " + ex.Message);
            }

            try
            {
                var cpuInfos = GetProcessorInfoWindows();
                _currentAgentDetail.SystemInformation.Add("CPU", cpuInfos);
            }
            catch (Exception ex)
            {
                _logger.Log("Error retrieving CPU info: " + ex.Message);
            }

            try
            {
                // GetNetworkInfo also fills HostIP on the detail as a side effect.
                var networkInfos = GetNetworkInfo(_currentAgentDetail);
                _currentAgentDetail.SystemInformation.Add("Network", networkInfos);
            }
            catch (Exception ex)
            {
                // An exception part way through still leaves a "Network" key, as an empty array,
                // unless it was already added.
                if (!_currentAgentDetail.SystemInformation.ContainsKey("Network"))
                {
                    _currentAgentDetail.SystemInformation.Add("Network", new string[0]);
                }
                _logger.Log("Error retrieving Network info: " + ex.Message);
            }

            _currentAgentDetail.RegistrationHash = "UNUSED";

            return _currentAgentDetail;
        }

        private List<object> GetProcessorInfoWindows()
        {
            var cpuInfos = new List<object>();

            // One anonymous entry per WMI Win32_Processor instance, with each property converted
            // to a string. A null property makes ToString throw, and GetAgentDetails then drops
            // the whole "CPU" entry.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Manufacturer, Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, Description, ProcessorId FROM Win32_Processor");
            foreach (ManagementObject queryObj in searcher.Get())
            {
                var cpuInfo = new
                    {
                        Manufacturer = queryObj["Manufacturer"].ToString(),
                        NumberOfCores = queryObj["NumberOfCores"].ToString(),
                        NumberOfLogicalProcessors = queryObj["NumberOfLogicalProcessors"].ToString(),
                        Name = queryObj["Name"].ToString(),
                        MaxClockSpeed = queryObj["MaxClockSpeed"].ToString(),
                        Description = queryObj["Description"].ToString(),
                        ProcessorId = queryObj["ProcessorId"].ToString()
                    };

                cpuInfos.Add(cpuInfo);
            }

            return cpuInfos;
        }

        /// <summary>
        /// Only Ethernet and Wi-Fi interfaces are listed; interfaces that are not up are still
        /// included, with null addresses.
        /// </summary>
        private List<object> GetNetworkInfo(AgentDetail agentDetail)
        {
            var networkInfos = new List<object>();

            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                {
                    string ipv4 = null;
                    string ipv6 = null;
                    
                    if (networkInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        // When an interface has several addresses of one family, the last one
                        // enumerated is the one kept.
                        foreach (UnicastIPAddressInformation unicastAddress in networkInterface.GetIPProperties().UnicastAddresses)
                        {
                            if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                ipv6 = unicastAddress.Address.ToString();
                            }

                            if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                ipv4 = unicastAddress.Address.ToString();
                            }
                        }
                    }

                    var networkInfo = new
                        {
                            Alias = networkInterface.Name,
                            InterfaceType = networkInterface.NetworkInterfaceType.ToString(),
                            MacAddress = networkInterface.GetPhysicalAddress().ToString(),
                            IPAddress = ipv4,
                            IPv6Address = ipv6
                        };

                    // HostIP takes the first IPv4 address found across the qualifying interfaces,
                    // in enumeration order, and is never overwritten afterwards.
                    if (ipv4 != null && agentDetail.HostIP == null)
                    {
                        agentDetail.HostIP = ipv4;
                    }

                    networkInfos.Add(networkInfo);
                }
            }

            return networkInfos;
        }

        private List<object> GetDriveInfo()
        {
            var driveInfos = new List<object>();

            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // Drives that are not ready, RAM disks and zero-size volumes are skipped;
                    // TotalSize is read only after IsReady passes.
                    if (drive.IsReady && drive.DriveType != DriveType.Ram && drive.TotalSize > 0)
                    {
                        // "C:\" is reported as "C:", and Size is in mebibytes.
                        driveInfos.Add(new
                            {
                                Name = drive.Name?.TrimEnd('\\'),
                                VolumeLabel = drive.VolumeLabel,
                                DriveType = drive.DriveType.ToString(),
                                Size = drive.TotalSize / 1048576L
                            });
                    }
                }
                catch (Exception ex)
                {
                    _logger.Log("Error retrieving drive info (" + drive.Name + "): " + ex.Message);
                }
            }

            return driveInfos;
        }

        /// <summary>
        /// Runs a process without the shell and sends each redirected stdout line to processLine;
        /// exceptions from processLine are logged together with the offending line.
        /// </summary>
        private void CaptureProcessOutput(string processToRun, string arguments, Action<string> processLine, Action<string> processError)
        {
            using (var process = new Process())
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.FileName = processToRun;

                if (arguments != null)
                {
                    process.StartInfo.Arguments = arguments;
                }

                process.OutputDataReceived += (sender, args) =>
                {
                    try
                    {
                        // Data is null for the final event at the end of the stream, so
                        // processLine must accept null.
                        processLine.Invoke(args?.Data);
                    }
                    catch (Exception ex)
                    {
                        _logger.Log("Error " + ex.Message + " when processing '" + args?.Data + "'");
                    }
                };

                process.ErrorDataReceived += (sender, args) =>
                {
                    processError.Invoke(args?.Data);
                };

                process.Start();
                process.BeginOutputReadLine();
                // The wait is capped at one second, after which the Process object is disposed
                // whether or not the process has exited.
                process.WaitForExit(1000);
            }
        }
    }
}
