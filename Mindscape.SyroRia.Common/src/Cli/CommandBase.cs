/*
 * Gives command-line commands a shared base. ExitCode starts as Success, and subclasses change it
 * on failure. HandlesCommand tells whether a command applies, Execute runs it, and Complete is a
 * hook that does nothing unless overridden.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.SyroRia.Common.Cli
{
    public abstract class CommandBase : ICommand
    {
        public const string ProcessExe = "rgc.exe";
        public const string ProcessTypeParameter = "type";
        public const string ApiKeyParameter = "apikey";
        public const string NoRecycleParameter = "norecycle";
        public const string DebugParameter = "debug";
        public const string ProfilerStartupPeriodParameter = "startup";

        protected CommandBase()
        {
            ExitCode = ExitCode.Success;
        }

        public abstract string[] ExampleUsages { get; }

        public ExitCode ExitCode { get; set; }

        public abstract bool HandlesCommand(CommandLineParser cmd);

        public abstract void Execute();

        public virtual void Complete()
        {
        }

        /// <summary>
        /// Parsing ignores case and returns null instead of throwing when the text matches no
        /// member. Enum.TryParse also accepts numeric text, so "1" parses even though it is not a
        /// name.
        /// </summary>
        protected ProcessType? ConvertToProcessType(string processTypeInput)
        {
            ProcessType processTypeValue;

            if (Enum.TryParse(processTypeInput, true, out processTypeValue))
                return processTypeValue;

            return null;
        }
    }
}
