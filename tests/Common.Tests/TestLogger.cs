using Mindscape.SyroRia.Common.Logging;

namespace Common.Tests;

/// <summary>Keeps what is logged, for the classes that take a logger.</summary>
internal sealed class TestLogger : ILogger
{
    public List<string> Lines { get; } = [];

    public void Log(string message) => Lines.Add(message);

    public void LogDebug(string message) => Lines.Add(message);

    public void LogException(Exception exception) => Lines.Add(exception.ToString());
}
