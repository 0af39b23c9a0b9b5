/*
 * Part of the stand-ins for Windows pieces (see Windows.StandIns.csproj): reads what Windows keeps in
 * its process table from this machine's /proc.
 */
using System.IO;
using System.Linq;

namespace Windows.StandIns
{
    internal static class ProcFs
    {
        /// <summary>
        /// The process's arguments, argv[0] first; null when the process is gone or has none (a
        /// kernel thread or a zombie).
        /// </summary>
        public static string[] ReadArguments(int processId)
        {
            try
            {
                var raw = File.ReadAllText("/proc/" + processId + "/cmdline");
                return raw.Length == 0 ? null : (raw.EndsWith('\0') ? raw[..^1] : raw).Split('\0');
            }
            catch (IOException)
            {
                return null;
            }
            catch (System.UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// The process's start time in clock ticks since boot (field 22 of /proc/PID/stat), which
        /// tells a process from a later one that got the same id; null when the process is gone or
        /// is a zombie.
        /// </summary>
        public static string ReadStartTime(int processId)
        {
            try
            {
                var stat = File.ReadAllText("/proc/" + processId + "/stat");
                // The name in parentheses may hold spaces, so the fields are counted after it.
                var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                return fields[0] == "Z" ? null : fields[19];
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// The command line as Windows reports it: the arguments joined by spaces, those holding a
        /// space in double quotes.
        /// </summary>
        public static string ReadCommandLine(int processId)
        {
            var arguments = ReadArguments(processId);
            return arguments == null ? null : string.Join(" ", arguments.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
        }
    }
}
