/*
 * Serves a small JSON API over HttpListener. A background thread accepts each request and queues
 * it to the thread pool, where HandleRequest checks the token header, routes by path and method,
 * and writes the response. GET status reports this process and its version, GET apps lists
 * detected processes, and GET apps/{pid} gives one process's detail. POST apps/{pid}/{action} runs
 * register, unregister, enable or disable through IISApplicationManager. Start must run before
 * anything is served, and Stop clears the running flag and stops the listener so the accept loop
 * ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Elrolix.ConfigurationUtil.IIS;
using Elrolix.ConfigurationUtil.ProcessDetection;
using Microsoft.Web.Administration;
using Mindscape.SyroRia.Common.Management;

namespace Mindscape.SyroRia.Services.ApplicationManagement
{
    /// <summary>
    /// The local management HTTP API of the agent, used by the CLI's app commands and the
    /// configuration utility. Every request must carry the token of LocalManagementAuthorization.
    /// </summary>
    public class LocalManagementService : IDisposable
    {
        public const string DefaultEndpoint = "http://localhost:18100/";

        /// <summary>
        /// The web defaults use camelCase names and read them case-insensitively, so a body like
        /// {"apiKey":"…","recycle":false} binds to ManagementRequest. The converter writes enums
        /// such as Failure as their names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() },
        };

        private readonly string _endpoint;
        private readonly ILocalManagementAuthorization _authorization;
        private readonly ProcessDetection _processDetection = new ProcessDetection();
        private readonly ProcessDetails _processDetails = new ProcessDetails();
        private readonly IISApplicationManager _applicationManager = new IISApplicationManager();
        /// <summary>
        /// Created in Start and null before it, which Dispose relies on.
        /// </summary>
        private HttpListener _listener;
        /// <summary>
        /// Set by Start and Stop, and read by the accept loop on its own thread.
        /// </summary>
        private bool _running;

        /// <param name="settingsDirectoryPath">The folder of the token, the agent's SettingsDirectoryPath.</param>
        /// <param name="endpoint">The prefix to listen on.</param>
        public LocalManagementService(string settingsDirectoryPath, string endpoint = DefaultEndpoint)
        {
            _endpoint = endpoint;
            _authorization = new LocalManagementAuthorization(settingsDirectoryPath);
        }

        /// <summary>
        /// Creates the token when there is none yet, then accepts requests on a separate thread.
        /// </summary>
        public void Start()
        {
            // Runs before the listener starts, so the token is in place by the first request.
            _authorization.EnsureInitialized();
            _listener = new HttpListener();
            _listener.Prefixes.Add(_endpoint);
            // If the prefix cannot be bound, Start throws here and _running stays false, which is
            // what turns Stop into a no-op.
            _listener.Start();
            _running = true;

            // A background thread does not keep the process alive when the foreground threads end.
            new Thread(this.Execute) { IsBackground = true }.Start();
        }

        private void Execute()
        {
            while (_running)
            {
                try
                {
                    var ctx = _listener.GetContext();
                    // Each request runs on the thread pool, so a slow IIS call does not hold up
                    // accepting the next request.
                    ThreadPool.QueueUserWorkItem((state) =>
                    {
                        HandleRequest(ctx);
                    });
                }
                catch (HttpListenerException)
                {
                    // local stop
                }
            }
        }

        private void HandleRequest(HttpListenerContext context)
        {
            try
            {
                // Checked before any routing, so an unauthorized caller gets 401 with no body on
                // every path, including unknown ones.
                if (!_authorization.IsAuthorized(context.Request.Headers[LocalManagementAuthorization.HeaderName]))
                {
                    Respond(context, HttpStatusCode.Unauthorized, null);
                    return;
                }

                // Splitting after trimming slashes turns /apps/1234/enable into [apps, 1234,
                // enable]. The root path gives a single empty segment, which falls through to 404.
                var segments = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                var method = context.Request.HttpMethod;
                var processId = 0;
                if (segments[0] == "status" && segments.Length == 1 && method == "GET")
                {
                    Respond(context, HttpStatusCode.OK, new
                    {
                        processId = Environment.ProcessId,
                        status = "Running",
                        version = typeof(LocalManagementService).Assembly.GetName().Version?.ToString()
                    });
                }
                else if (segments[0] == "apps" && segments.Length == 1 && method == "GET")
                {
                    Respond(context, HttpStatusCode.OK, _processDetection.ScanAllProcesses());
                }
                else if (segments[0] != "apps" || segments.Length > 3 || !int.TryParse(segments.ElementAtOrDefault(1), out processId))
                {
                    Respond(context, HttpStatusCode.NotFound, null);
                }
                else if (segments.Length == 2 && method == "GET")
                {
                    var detail = _processDetails.GetProcessDetail(processId);
                    // A null detail means no such process, which is reported as 404 with no body.
                    Respond(context, detail is null ? HttpStatusCode.NotFound : HttpStatusCode.OK, detail);
                }
                else if (segments.Length == 3 && method == "POST")
                {
                    // A body that is the JSON literal null deserializes to null and is replaced by
                    // the defaults, which recycle the pool.
                    var request = JsonSerializer.Deserialize<ManagementRequest>(context.Request.InputStream, JsonOptions) ?? new ManagementRequest();
                    var result = Manage(segments[2], processId, request);
                    // Only an unknown action gives 404. A failed action still returns 200, with
                    // Success false and a Failure value.
                    Respond(context, result is null ? HttpStatusCode.NotFound : HttpStatusCode.OK, result);
                }
                else
                {
                    Respond(context, HttpStatusCode.NotFound, null);
                }
            }
            catch (Exception ex) when (ex is not HttpListenerException)
            {
                // An exception here would end the agent, as this runs on a pool thread.
                Respond(context, HttpStatusCode.InternalServerError, new { message = ex.Message });
            }
        }

        /// <summary>
        /// Null for an unknown action. A request that does not say otherwise recycles the pool, so
        /// the new environment reaches the application.
        /// </summary>
        private ApplicationManagementResult Manage(string action, int processId, ManagementRequest request)
        {
            var recycle = request.Recycle;
            // Looked up first, as a recycle replaces the worker process.
            var applicationPool = FindApplicationPool(processId);
            IISApplicationManager.Result result;
            // An unknown action returns null before any change is made, although the pool lookup
            // above has already run.
            switch (action)
            {
                case "register": result = _applicationManager.Register(processId, request.ApiKey, request.AllowSharedPool, recycle); break;
                case "unregister": result = _applicationManager.Unregister(processId, recycle); break;
                case "enable": result = _applicationManager.EnableProfiling(processId, recycle); break;
                case "disable": result = _applicationManager.DisableProfiling(processId, recycle); break;
                default: return null;
            }

            // Recycled is derived here rather than reported by the manager. Success with recycle
            // requested gives true, and any failure gives false even when a recycle was asked for.
            return new ApplicationManagementResult(result.Success, result.Success && recycle, action, processId, applicationPool, result.Message, ToFailure(result));
        }

        /// <summary>
        /// IISApplicationManager tells its failures apart only by their messages.
        /// </summary>
        private static ApplicationManagementFailure ToFailure(IISApplicationManager.Result result)
        {
            if (result.Success) return ApplicationManagementFailure.None;
            // Ordinal prefix and substring checks run in order, and the first match wins. Any
            // message that matches none of them, including one worded differently, becomes
            // OperationFailed.
            if (result.Message.StartsWith("Enter a valid", StringComparison.Ordinal)) return ApplicationManagementFailure.InvalidApiKey;
            // Not found, not an IIS process, or in no application pool.
            if (result.Message.StartsWith("The process ", StringComparison.Ordinal)) return ApplicationManagementFailure.NotIisWorker;
            if (result.Message.Contains("sites associated with it", StringComparison.Ordinal)) return ApplicationManagementFailure.SharedPoolConsent;
            return ApplicationManagementFailure.OperationFailed;
        }

        /// <summary>
        /// Null when no pool lists the process or IIS cannot be read; the manager reports why.
        /// </summary>
        private static string FindApplicationPool(int processId)
        {
            try
            {
                using (var serverManager = new ServerManager())
                {
                    // The first pool whose worker list contains the process id wins. The worker
                    // processes are read while the ServerManager is still open.
                    return serverManager.ApplicationPools.FirstOrDefault(pool => pool.WorkerProcesses.Any(wp => wp.ProcessId == processId))?.Name;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Respond(HttpListenerContext context, HttpStatusCode statusCode, object body)
        {
            try
            {
                // The status code is set before any body is written, because the headers go out
                // with the first write.
                context.Response.StatusCode = (int)statusCode;
                if (body != null)
                {
                    context.Response.ContentType = "application/json";
                    JsonSerializer.Serialize(context.Response.OutputStream, body, body.GetType(), JsonOptions);
                }
                // Close sends the response. With a null body, the client receives only the status
                // code.
                context.Response.Close();
            }
            catch (HttpListenerException)
            {
                // local stop
            }
        }

        /// <summary>
        /// Does nothing when the listener never started (its port was taken).
        /// </summary>
        public void Stop()
        {
            if (!_running)
                return;
            _running = false;
            // Stopping the listener unblocks GetContext with an exception that the loop catches.
            // The loop then sees _running is false and ends.
            _listener.Stop();
        }

        public void Dispose()
        {
            // _listener is null when Start was never called, so Dispose then does nothing.
            if (_listener != null)
                Stop();
        }

        private sealed class ManagementRequest
        {
            public string ApiKey { get; set; }
            public bool AllowSharedPool { get; set; }
            /// <summary>
            /// Defaults to true, so a body that omits recycle still recycles the pool.
            /// AllowSharedPool defaults to false.
            /// </summary>
            public bool Recycle { get; set; } = true;
        }
    }
}
