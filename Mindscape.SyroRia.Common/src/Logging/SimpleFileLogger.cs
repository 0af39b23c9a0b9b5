using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Mindscape.SyroRia.Common.Logging
{
    /// <summary>
    /// Appends time-stamped lines to one file; Log writes at every level but Nothing, LogDebug only
    /// at Debug. Other processes can read the file while it is written.
    /// </summary>
    public class SimpleFileLogger : ElrolixClientLoggerBase, ILogger
    {
        private readonly string _file;
        private readonly object _writeLock = new object();

        public SimpleFileLogger(string file, LogLevel logLevel, string apiKey) : base(apiKey)
        {
            _file = file;
            LogLevel = logLevel;
        }

        public LogLevel LogLevel { get; set; }

        public void Log(string message)
        {
            // Any level above Nothing logs, so only Nothing silences Log.
            if (LogLevel > LogLevel.Nothing)
                Write(message);
        }

        public void LogDebug(string message)
        {
            if (LogLevel >= LogLevel.Debug)
                Write(message);
        }

        public override void LogException(Exception exception)
        {
            LogException(exception, null, null, null);
        }

        public override void LogException(Exception exception, IList<string> tags, IDictionary<string, string> customData, string user)
        {
            if (LogLevel >= LogLevel.Exception)
                Write(exception.ToString());
            // The crash report is sent at every level; the level only decides whether the file
            // gets a line.
            base.LogException(exception, tags, customData, user);
        }

        private void Write(string message)
        {
            // The line is formatted before the lock, so its local time stamp is taken at the call.
            // Under contention, lines can reach the file out of time order.
            var line = string.Format(CultureInfo.InvariantCulture, "[{0:yyyy-MM-dd HH:mm:ss.fff}] {1}{2}", DateTime.Now, message, Environment.NewLine);
            lock (_writeLock)
            {
                // The folder is recreated on every write, so a log folder deleted while the
                // program runs comes back.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file)));
                // The file is opened and closed for each line, so it is never held between writes.
                // FileShare.Delete lets it be moved or deleted meanwhile, as LoggingProvider's
                // rotation does.
                using (var stream = new FileStream(_file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                {
                    // GetBytes emits no byte-order mark, so appended lines never carry one.
                    var bytes = Encoding.UTF8.GetBytes(line);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }
    }
}
