using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Mindscape.SyroRia.Common.Configuration;

namespace Mindscape.SyroRia.Common.Logging
{
    /// <summary>
    /// Creates file loggers under the log folder and rotates their files.
    /// </summary>
    public static class LoggingProvider
    {
        /// <summary>
        /// The configuration's LogDirectoryPath (app settings, then Elrolix_ environment).
        /// </summary>
        public static string LogDirectoryPath => ConfigurationFactory.GetAgentConfiguration(ConfigurationManager.AppSettings).LogDirectoryPath;

        /// <summary>
        /// The logger writes to &lt;logName&gt;.log. A file left by an earlier run becomes
        /// &lt;logName&gt;.&lt;time&gt;.log, and only the newest maxArchivedLogFiles of those stay.
        /// </summary>
        public static T GetDefaultLogger<T>(Func<string, T> createLogger, string logName, int maxArchivedLogFiles)
        {
            var directory = Directory.CreateDirectory(LogDirectoryPath);
            var file = Path.Combine(directory.FullName, logName + ".log");

            if (File.Exists(file) && new FileInfo(file).Length > 0)
            {
                File.Move(file, Path.Combine(directory.FullName, $"{logName}.{DateTime.UtcNow:yyyyMMddHHmmssfffffff}.log"));
            }

            // The time stamp sorts by name, so the oldest archives come last here.
            var archives = directory.GetFiles(logName + ".*.log").OrderByDescending(f => f.Name, StringComparer.Ordinal);
            foreach (var archive in archives.Skip(Math.Max(maxArchivedLogFiles, 0)))
            {
                archive.Delete();
            }

            return createLogger(file);
        }
    }
}
