using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Mindscape.SyroRia.Common.Providers;

namespace Mindscape.SyroRia.Common.Diagnostics.Log
{
    /// <summary>
    /// Keeps diagnostics sessions under &lt;LogDirectoryPath&gt;/Diagnostics, each named by its
    /// creation time and id, as a folder and, once packaged, as a zip. Packages are uploaded to
    /// the S3 service at DiagnosticsUploadEndpoint.
    /// </summary>
    public class LoggingSessionManager : ILoggingSessionManager
    {
        public const string UploadBucketName = "elrolix-diagnostics";
        private const string TimeFormat = "yyyyMMdd-HHmmss";

        private readonly IAgentSettingsStore _agentSettingsStore;
        private readonly IAgentConfiguration _agentConfiguration;
        private readonly bool _deleteSessionAfterUpload;
        private readonly string _sessionsDirectory;

        public LoggingSessionManager(IAgentSettingsStore agentSettingsStore, IAgentConfiguration agentConfiguration, bool deleteSessionAfterUpload)
        {
            _agentSettingsStore = agentSettingsStore;
            _agentConfiguration = agentConfiguration;
            _deleteSessionAfterUpload = deleteSessionAfterUpload;
            _sessionsDirectory = Path.Combine(agentConfiguration.LogDirectoryPath, "Diagnostics");
        }

        public ILoggingSession CreateNewSession(IOutputLogger informationOutputLogger)
        {
            var session = new SessionDetail
            {
                SessionId = Guid.NewGuid().ToString("N").Substring(0, 8),
                CreatedOn = DateTime.UtcNow
            };
            session.SessionDirectory = new DirectoryInfo(Path.Combine(_sessionsDirectory, BaseName(session)));
            return new LoggingSession(session, _agentConfiguration, informationOutputLogger);
        }

        /// <summary>
        /// Oldest first; a session's number is its place in this list, counted from 1.
        /// </summary>
        public IList<SessionDetail> ListSessions()
        {
            var sessions = new Dictionary<string, SessionDetail>();
            if (!Directory.Exists(_sessionsDirectory))
            {
                return new List<SessionDetail>();
            }

            foreach (var entry in new DirectoryInfo(_sessionsDirectory).EnumerateFileSystemInfos())
            {
                var name = Path.GetFileNameWithoutExtension(entry.Name);
                var separator = name.LastIndexOf('-');
                if (separator < 0 || !DateTime.TryParseExact(name.Substring(0, separator), TimeFormat, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var createdOn))
                {
                    continue;
                }

                if (!sessions.TryGetValue(name, out var session))
                {
                    sessions[name] = session = new SessionDetail { SessionId = name.Substring(separator + 1), CreatedOn = createdOn };
                }

                if (entry is DirectoryInfo directory)
                    session.SessionDirectory = directory;
                else if (entry.Extension == ".zip")
                    session.SessionPackage = (FileInfo)entry;
            }

            return sessions.Values.Where(s => s.SessionDirectory != null || s.SessionPackage != null).OrderBy(s => s.CreatedOn).ToList();
        }

        /// <summary>
        /// Finds a session by id or by number; no id gives the newest session, and an unknown one
        /// null.
        /// </summary>
        public SessionDetail GetSession(string sessionIdOrIndex)
        {
            var sessions = ListSessions();
            if (string.IsNullOrEmpty(sessionIdOrIndex))
            {
                return sessions.LastOrDefault();
            }

            var session = sessions.FirstOrDefault(s => s.SessionId == sessionIdOrIndex);
            if (session == null && int.TryParse(sessionIdOrIndex, out var number) && number >= 1 && number <= sessions.Count)
            {
                session = sessions[number - 1];
            }

            return session;
        }

        /// <summary>
        /// Zips the session folder into the sessions folder and removes the folder.
        /// </summary>
        public void ConvertSessionToPackage(SessionDetail session)
        {
            if (session.SessionDirectory == null || !session.SessionDirectory.Exists)
            {
                return;
            }

            Directory.CreateDirectory(_sessionsDirectory);
            var package = new FileInfo(Path.Combine(_sessionsDirectory, BaseName(session) + ".zip"));
            package.Delete();
            ZipFile.CreateFromDirectory(session.SessionDirectory.FullName, package.FullName);
            session.SessionDirectory.Delete(recursive: true);
            session.SessionDirectory = null;
            package.Refresh();
            session.SessionPackage = package;
        }

        public void DeleteSession(SessionDetail session)
        {
            if (session.SessionDirectory != null && session.SessionDirectory.Exists)
            {
                session.SessionDirectory.Delete(recursive: true);
            }

            session.SessionPackage?.Delete();
        }

        public void UploadSession(SessionDetail session)
        {
            UploadSession(session, null);
        }

        /// <summary>
        /// Packages the session first if needed; the object is &lt;agent id&gt;/&lt;package name&gt;
        /// in the diagnostics bucket.
        /// </summary>
        public void UploadSession(SessionDetail session, Action<TransferProgressArgs> progressFunc)
        {
            if (session.SessionPackage == null)
            {
                ConvertSessionToPackage(session);
            }

            var config = new AmazonS3Config
            {
                ServiceURL = _agentConfiguration.DiagnosticsUploadEndpoint,
                ForcePathStyle = true,
                RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED
            };
            using (var client = new AmazonS3Client(new AnonymousAWSCredentials(), config))
            {
                var request = new PutObjectRequest
                {
                    BucketName = UploadBucketName,
                    Key = _agentSettingsStore.AgentId + "/" + session.SessionPackage.Name,
                    FilePath = session.SessionPackage.FullName,
                    UseChunkEncoding = false
                };
                if (progressFunc != null)
                {
                    request.StreamTransferProgress += (sender, args) =>
                        progressFunc(new TransferProgressArgs(args.IncrementTransferred, args.TransferredBytes, args.TotalBytes));
                }

                client.PutObjectAsync(request).GetAwaiter().GetResult();
            }

            if (_deleteSessionAfterUpload)
            {
                DeleteSession(session);
            }
        }

        private static string BaseName(SessionDetail session)
        {
            return session.CreatedOn.ToString(TimeFormat, CultureInfo.InvariantCulture) + "-" + session.SessionId;
        }
    }
}
