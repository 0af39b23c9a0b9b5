/*
 * A command-line command that uploads one diagnostic session. The session text comes either
 * directly from the caller or from the upload-diagnostic parameter's value. Execute has the
 * session manager resolve it, package it if needed, upload it while printing progress lines, and
 * then delete it. Complete sets an abort flag that Execute checks only once, between packaging and
 * upload.
 */
using Mindscape.SyroRia.Common.Cli;
using Mindscape.SyroRia.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.SyroRia.Common.Diagnostics.Commands
{
    // rgc.exe -upload-diagnostic [<session id or number>]
    public class UploadSessionCommand : CommandBase
    {
        public const string CommandName = "upload-diagnostic";
        public const string Description = "Upload a diagnostic session to Elrolix.";
        private readonly ILoggingSessionManager _loggingSessionManager;
        private readonly string _sessionIdOrIndex;
        private readonly IOutputLogger _outputLogger;
        /// <summary>
        /// Set by Complete and read only once, just before the upload; an upload already under way
        /// does not stop because of it.
        /// </summary>
        private bool _abort;

        public UploadSessionCommand(ILoggingSessionManager loggingSessionManager, string sessionIdOrIndex, IOutputLogger outputLogger)
        {
            _loggingSessionManager = loggingSessionManager;
            _sessionIdOrIndex = sessionIdOrIndex;
            _outputLogger = outputLogger;
        }

        public UploadSessionCommand(ILoggingSessionManager loggingSessionManager, CommandLineParserBase cmd, IOutputLogger outputLogger)
        {
            _loggingSessionManager = loggingSessionManager;
            _outputLogger = outputLogger;
            _sessionIdOrIndex = cmd[CommandName].Value;
        }

        public override string[] ExampleUsages
        {
            get
            {
                return new[]
                {
                    "rgc.exe -upload-diagnostic [<session id or number>]",
                };
            }
        }

        public override bool HandlesCommand(CommandLineParser cmd)
        {
            return cmd.Has(CommandName);
        }

        /// <summary>
        /// Resolves the session, makes sure it has a package, uploads it and deletes it. If the
        /// session is missing or packaging fails, it writes a message and returns with ExitCode
        /// InvalidParameter or GeneralError.
        /// </summary>
        public override void Execute()
        {
            // Get session
            var session = _loggingSessionManager.GetSession(_sessionIdOrIndex);
            if (session == null)
            {
                _outputLogger.WriteLine("Session not found.");
                ExitCode = ExitCode.InvalidParameter;
                return;
            }

            // Prepare package
            if (session.SessionPackage == null)
            {
                _outputLogger.WriteLine("Creating session package for " + session.SessionId + ".");
                _loggingSessionManager.ConvertSessionToPackage(session);
                // Conversion reports failure only through the session object. Both a package that
                // is still null and one whose Exists is false count as failure.
                if (session.SessionPackage == null || !session.SessionPackage.Exists)
                {
                    _outputLogger.WriteLine("Failed to create the session package.");
                    ExitCode = ExitCode.GeneralError;
                    return;
                }
            }
            else
            {
                _outputLogger.WriteLine("Session package for " + session.SessionId + " already exists.");
            }

            // Upload package
            if (_abort)
                return;

            // An abort returns before this point and leaves ExitCode at Success. Size is shown in
            // decimal megabytes: 2,500,000 bytes gives 2.5, printed as 2.50Mb by the N format
            // under a culture that uses two decimals.
            double mb = session.SessionPackage.Length / 1000000.0;
            _outputLogger.WriteLine($"Uploading session {session.SessionId} to Elrolix ({mb:N}Mb).");
            
            _loggingSessionManager.UploadSession(session, progress =>
            {
                // Bytes sent so far use the same conversion, and PercentDone is printed as given.
                _outputLogger.WriteLine($"Uploading {progress.PercentDone}% - {progress.TransferredBytes / 1000000.0:N}Mb");
            });

            // This line runs only if UploadSession returns without throwing; an exception leaves
            // Execute with the session and its package kept.
            _outputLogger.WriteLine("Session uploaded successfully.");

            // Delete session
            _loggingSessionManager.DeleteSession(session);
            _outputLogger.WriteLine("Session deleted.");
        }

        public override void Complete()
        {
            _outputLogger.WriteLine("Ending upload operation...");
            // The message is written first and then the flag is set; this method does not wait for
            // Execute to finish.
            _abort = true;
        }
    }
}
