namespace SyroRia.Host.Management;

/// <summary>
/// Exit codes the app commands return besides those of a management result.
/// </summary>
public enum AgentCliExitCode
{
    AgentUnavailable = 10,
    TargetNotFound = 11,
}
