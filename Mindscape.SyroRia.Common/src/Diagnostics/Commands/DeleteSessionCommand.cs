/*
 * Deletes one stored diagnostic session named on the command line. HandlesCommand picks this
 * command when the delete-diagnostic option is present. Execute then looks the session up by the
 * given id or number, deletes it and prints the result.
 */
using Mindscape.SyroRia.Common.Cli;
using Mindscape.SyroRia.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.SyroRia.Common.Diagnostics.Commands
{
    // rgc.exe -delete-diagnostic <session id or number>
    public class DeleteSessionCommand : CommandBase
    {
        public const string CommandName = "delete-diagnostic";
        public const string Description = "Delete a diagnostic session.";
        private readonly ILoggingSessionManager _loggingSessionManager;
        private readonly string _sessionIdOrIndex;
        private readonly IOutputLogger _outputLogger;

        public DeleteSessionCommand(ILoggingSessionManager loggingSessionManager, string sessionIdOrIndex, IOutputLogger outputLogger)
        {
            _loggingSessionManager = loggingSessionManager;
            _sessionIdOrIndex = sessionIdOrIndex;
            _outputLogger = outputLogger;
        }

        public override string[] ExampleUsages
        {
            get
            {
                return new[]
                {
                    "rgc.exe -delete-diagnostic <session id or number>",
                };
            }
        }

        public override bool HandlesCommand(CommandLineParser cmd)
        {
            return cmd.Has(CommandName);
        }

        public override void Execute()
        {
            // The raw argument is passed through unchanged, so the session manager decides whether
            // it reads as an id or as a number.
            var session = _loggingSessionManager.GetSession(_sessionIdOrIndex);
            if (session == null)
            {
                // A failed lookup deletes nothing, prints a message and sets InvalidParameter as
                // the exit code.
                _outputLogger.WriteLine("Session not found.");
                ExitCode = ExitCode.InvalidParameter;
                return;
            }

            _loggingSessionManager.DeleteSession(session);
            _outputLogger.WriteLine("Session " + session.SessionId + " deleted.");
        }
    }
}
