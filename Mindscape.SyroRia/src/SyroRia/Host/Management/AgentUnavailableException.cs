namespace SyroRia.Host.Management;

/// <summary>
/// Thrown when the agent's local management API cannot be reached or refuses the caller.
/// </summary>
public sealed class AgentUnavailableException(string message, Exception innerException) : Exception(message, innerException);
