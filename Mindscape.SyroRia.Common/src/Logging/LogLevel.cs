/*
 * Logging verbosity numbered 0 to 6; AgentConnector sends it to the agent by name, not by number.
 */
namespace Mindscape.SyroRia.Common.Logging
{
    public enum LogLevel
    {
        Nothing = 0,
        Exception = 1,
        Error = 2,
        Warning = 3,
        Info = 4,
        Verbose = 5,
        Debug = 6
    }
}
