/*
 * Stand-in for Microsoft.VisualBasic.Devices.ComputerInfo, which lives only in the Windows desktop
 * runtime (no package serves it), so it is built on every platform. Off Windows the memory comes
 * from /proc/meminfo (TotalVirtualMemory: RAM and swap, the most the system can commit) and the name
 * from /etc/os-release; on Windows from GlobalMemoryStatusEx, as the original reads it.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.VisualBasic.Devices
{
    public class ComputerInfo
    {
        public string OSFullName
        {
            get
            {
                const string osRelease = "/etc/os-release";
                var prettyName = File.Exists(osRelease)
                    ? File.ReadLines(osRelease).FirstOrDefault(l => l.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                    : null;
                return prettyName?.Substring("PRETTY_NAME=".Length).Trim('"') ?? RuntimeInformation.OSDescription;
            }
        }

        public string OSPlatform => Environment.OSVersion.Platform.ToString();

        public string OSVersion => Environment.OSVersion.Version.ToString();

        public ulong TotalPhysicalMemory => OperatingSystem.IsWindows() ? MemoryStatus().ullTotalPhys : MemInfo("MemTotal");

        public ulong TotalVirtualMemory => OperatingSystem.IsWindows() ? MemoryStatus().ullTotalVirtual : MemInfo("MemTotal") + MemInfo("SwapTotal");

        /// <summary>
        /// A /proc/meminfo line such as "MemTotal:       24642944 kB", in bytes.
        /// </summary>
        private static ulong MemInfo(string key)
        {
            var line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith(key + ":", StringComparison.Ordinal));
            return ulong.Parse(line.Substring(key.Length + 1).Replace("kB", string.Empty).Trim()) * 1024UL;
        }

        private static MEMORYSTATUSEX MemoryStatus()
        {
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (!GlobalMemoryStatusEx(ref status))
            {
                throw new InvalidOperationException("GlobalMemoryStatusEx failed: error " + Marshal.GetLastPInvokeError());
            }

            return status;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }
    }
}
