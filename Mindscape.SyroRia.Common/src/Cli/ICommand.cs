/*
 * The contract each command-line command implements; CommandBase supplies ExitCode and an empty
 * Complete.
 */
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.SyroRia.Common.Cli
{
    public interface ICommand
    {
        string[] ExampleUsages { get; }

        ExitCode ExitCode { get; }

        bool HandlesCommand(CommandLineParser cmd);

        void Execute();
        void Complete();
    }
}
