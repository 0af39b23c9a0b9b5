/*
 * Part of the stand-ins for Windows pieces (see Windows.StandIns.csproj): what the service control
 * manager knows of a service, kept here for the ServiceController and Win32_Service stand-ins. A
 * service is the program that the shell command in the Elrolix_ServiceCommand environment setting
 * starts, without a console (so "/opt/agent/SyroRia >> /tmp/agent.log 2>&1" keeps its output). Its
 * process is the one whose id and start time the stand-in wrote to
 * <temp folder>/<service name>.service.pid when it started it, or else a process named like the
 * service whose program was started with no arguments, as the agent service is.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Windows.StandIns
{
    internal static class ServiceProcesses
    {
        public const string CommandSetting = "Elrolix_ServiceCommand";

        private const int SIGTERM = 15;

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        private static string Command => Environment.GetEnvironmentVariable(CommandSetting);

        private static string PidFile(string serviceName) => Path.Combine(Path.GetTempPath(), serviceName + ".service.pid");

        public static bool IsInstalled(string serviceName) => !string.IsNullOrWhiteSpace(Command) || Find(serviceName) != null;

        /// <summary>
        /// The running process of the service, or null when it is stopped.
        /// </summary>
        public static Process Find(string serviceName)
        {
            try
            {
                var fields = File.ReadAllText(PidFile(serviceName)).Split(' ');
                var processId = int.Parse(fields[0], CultureInfo.InvariantCulture);
                if (ProcFs.ReadStartTime(processId) == fields[1])
                {
                    return Process.GetProcessById(processId);
                }
            }
            catch (Exception)
            {
                // No pid file, or its process is gone.
            }

            // The service runs its program with no arguments, which tells it from a command of the
            // same program (the agent's "SyroRia app list").
            return Process.GetProcessesByName(serviceName)
                .FirstOrDefault(p => string.Equals(Path.GetFileName(ProcFs.ReadArguments(p.Id)?.Last()), serviceName, StringComparison.Ordinal));
        }

        public static void Start(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(Command))
            {
                throw new InvalidOperationException($"Cannot start service {serviceName} on computer '.': {CommandSetting} is not set.");
            }

            if (Find(serviceName) != null)
            {
                throw new InvalidOperationException($"Cannot start service {serviceName} on computer '.': an instance of the service is already running.");
            }

            var startInfo = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
            startInfo.ArgumentList.Add("-c");
            // A service has no console: its streams go nowhere unless the command redirects them.
            // exec keeps the shell's process id for the program, so the pid file names the service.
            startInfo.ArgumentList.Add("exec </dev/null >/dev/null 2>&1; exec " + Command);
            using var process = Process.Start(startInfo);
            File.WriteAllText(PidFile(serviceName), process.Id.ToString(CultureInfo.InvariantCulture) + " " + ProcFs.ReadStartTime(process.Id));
        }

        /// <summary>
        /// Asks the service's process to end, as the service control manager's stop does; the
        /// agent's host stops its workers on SIGTERM.
        /// </summary>
        public static void Stop(string serviceName)
        {
            var process = Find(serviceName);
            if (process == null)
            {
                throw new InvalidOperationException($"Cannot stop {serviceName} service on computer '.': the service has not been started.");
            }

            if (kill(process.Id, SIGTERM) != 0)
            {
                throw new InvalidOperationException($"Cannot stop {serviceName} service on computer '.': error {Marshal.GetLastPInvokeError()}.");
            }
        }
    }
}
