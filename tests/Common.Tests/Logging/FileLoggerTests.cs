/*
 * Starts the default logger three times on the same Agent.log, each time with 1 as the last
 * argument. It then checks that the current file holds only the last run and that a single archive
 * is left, holding the second run. It also checks that debug lines are kept only after LogLevel is
 * raised.
 */
using Mindscape.SyroRia.Common.Logging;
using Xunit;

namespace Common.Tests.Logging;

public class FileLoggerTests
{
    [Fact]
    public void TheFileLoggerWritesAtItsLevelAndEachStartKeepsTheNewestArchives()
    {
        using var folder = new TestFolder();
        Environment.SetEnvironmentVariable("Elrolix_LogDirectoryPath", folder.Path);
        try
        {
            SimpleFileLogger logger = null;
            foreach (var run in new[] { "first", "second", "third" })
            {
                // Each new logger archives the file left by the previous run before writing
                // "first", "second" or "third".
                logger = LoggingProvider.GetDefaultLogger(file => new SimpleFileLogger(file, LogLevel.Info, null), "Agent", 1);
                logger.Log(run);
                logger.LogDebug("hidden at Info");
            }
            // The level can be changed on a live logger, and the next LogDebug call follows it.
            logger.LogLevel = LogLevel.Debug;
            logger.LogDebug("shown at Debug");

            var current = File.ReadAllText(folder.Sub("Agent.log"));
            Assert.Contains("third", current);
            Assert.Contains("shown at Debug", current);
            Assert.DoesNotContain("hidden at Info", current);
            // With three starts, only the newest archive is kept, so it holds the second run.
            var archive = Assert.Single(Directory.GetFiles(folder.Path, "Agent.*.log"));
            Assert.Contains("second", File.ReadAllText(archive));
        }
        finally
        {
            Environment.SetEnvironmentVariable("Elrolix_LogDirectoryPath", null);
        }
    }
}
