/*
 * Holds the name of the help parameter, visible only inside this assembly.
 */
namespace Mindscape.Elrolix.Tools.Common
{
    internal static class CommandLineParameterNames
    {
        public const string Help = "help";
    }
}
