/*
 * Runs one diagnostic logging session: Execute starts a session from the manager and blocks on
 * _completed until Complete sets it or the duration passes, then ends and disposes the session.
 */
using System;
using System.Threading;
using Mindscape.SyroRia.Common.Cli;
using Mindscape.SyroRia.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.SyroRia.Common.Diagnostics.Commands
{
    // rgc.exe -diagnostic
    public class LogCommand : CommandBase
    {
        public const string CommandName = "diagnostic";
        public const string Description = "Record a diagnostic session until it is completed.";
        private readonly ILoggingSessionManager _loggingSessionManager;
        private readonly TimeSpan _duration;
        private readonly IOutputLogger _outputLogger;
        /// <summary>
        /// Once set it stays set, so a Complete that comes before Execute makes the session end
        /// right after it starts.
        /// </summary>
        private readonly ManualResetEventSlim _completed = new ManualResetEventSlim();

        /// <summary>
        /// A zero duration records until Complete is called; any other duration also ends the
        /// session once it has passed.
        /// </summary>
        public LogCommand(ILoggingSessionManager loggingSessionManager, TimeSpan duration, IOutputLogger outputLogger)
        {
            _loggingSessionManager = loggingSessionManager;
            _duration = duration;
            _outputLogger = outputLogger;
        }

        public override string[] ExampleUsages
        {
            get
            {
                return new[]
                {
                    "rgc.exe -diagnostic",
                };
            }
        }

        public override bool HandlesCommand(CommandLineParser cmd)
        {
            return cmd.Has(CommandName);
        }

        public override void Execute()
        {
            using (var session = _loggingSessionManager.CreateNewSession(_outputLogger))
            {
                session.Start();

                // A negative duration fails this test too, so it records until Complete, as zero
                // does.
                if (_duration > TimeSpan.Zero)
                {
                    _completed.Wait(_duration);
                }
                else
                {
                    _completed.Wait();
                }

                // End runs whether the wait finished by timeout or by Complete; the using block
                // then disposes the session.
                session.End();
            }
        }

        public override void Complete()
        {
            _outputLogger.WriteLine("Ending diagnostic session...");
            _completed.Set();
        }
    }
}
