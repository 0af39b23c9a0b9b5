/*
 * Stand-in for System.Management (WMI), built only when not building for Windows; there the
 * System.Management package is referenced instead. Answers, from this machine, the queries the code
 * sends: "SELECT ... FROM Win32_Process [WHERE ProcessId = N]" (ProcessId and CommandLine from
 * /proc), "SELECT ... FROM Win32_Processor" (one object per physical package in /proc/cpuinfo) and
 * the object path "Win32_Service.Name='x'" (Name and ProcessId of the service's process, as found by
 * the ServiceController stand-in; 0 when it is stopped).
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Text.RegularExpressions;
using Windows.StandIns;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly IDictionary<string, object> _properties;

        internal ManagementBaseObject(IDictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => GetPropertyValue(propertyName);

        public object GetPropertyValue(string propertyName)
        {
            if (!_properties.TryGetValue(propertyName, out var value))
            {
                throw new ManagementException("Not found");
            }

            return value;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, object> properties) : base(properties)
        {
        }

        /// <summary>
        /// Binds to the object a WMI path names; only "Win32_Service.Name='x'" is known here.
        /// </summary>
        public ManagementObject(string path) : base(Wmi.GetObject(path))
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public ManagementObjectCollection Get() => new ManagementObjectCollection(Wmi.Query(_queryString));

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// This exception carries only a message here, while the library's ManagementException also has
    /// an ErrorCode that callers can test.
    /// </summary>
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    internal static class Wmi
    {
        /// <summary>
        /// Only a SELECT with at most one equality test in WHERE is parsed. WQL that the library
        /// hands to WMI may also use AND, OR, LIKE and other comparisons, which here fail to match
        /// and throw Invalid query.
        /// </summary>
        private static readonly Regex Select = new Regex(
            @"^\s*SELECT\s+(?<columns>.+?)\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+(?<property>\w+)\s*=\s*(?<value>'[^']*'|""[^""]*""|\S+))?\s*$",
            RegexOptions.IgnoreCase);

        private static readonly Regex ObjectPath = new Regex(@"^(?<class>\w+)\.(?<key>\w+)='(?<value>(?:\\.|[^'\\])*)'$");

        public static List<ManagementBaseObject> Query(string query)
        {
            var match = Select.Match(query);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }

            var property = match.Groups["property"].Success ? match.Groups["property"].Value : null;
            var value = match.Groups["value"].Value.Trim('\'', '"');
            // Only these two classes are answered. Any other class, even one Windows has such as
            // Win32_OperatingSystem, throws Invalid class here.
            var rows = match.Groups["class"].Value.ToLowerInvariant() switch
            {
                "win32_process" => Processes(property != null && property.Equals("ProcessId", StringComparison.OrdinalIgnoreCase) ? value : null),
                "win32_processor" => Processors(),
                _ => throw new ManagementException("Invalid class")
            };

            var columns = match.Groups["columns"].Value.Split(',').Select(c => c.Trim()).ToList();
            return rows
                .Where(row => property == null || string.Equals(Convert.ToString(Column(row, property), CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase))
                .Select(row => (ManagementBaseObject)new ManagementObject(columns.Contains("*")
                    ? row
                    : columns.ToDictionary(c => c, c => Column(row, c), StringComparer.OrdinalIgnoreCase)))
                .ToList();
        }

        private static object Column(Dictionary<string, object> row, string name)
        {
            return row.TryGetValue(name, out var value) ? value : throw new ManagementException("Invalid query");
        }

        /// <summary>
        /// This resolves the path inside the constructor, so a path it cannot answer or a service
        /// that is not installed throws there. The library's ManagementObject binds only on first
        /// property access or Get.
        /// </summary>
        public static IDictionary<string, object> GetObject(string path)
        {
            var match = ObjectPath.Match(path);
            if (!match.Success || !match.Groups["class"].Value.Equals("Win32_Service", StringComparison.OrdinalIgnoreCase) ||
                !match.Groups["key"].Value.Equals("Name", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid object path");
            }

            var name = Regex.Replace(match.Groups["value"].Value, @"\\(.)", "$1");
            if (!ServiceProcesses.IsInstalled(name))
            {
                throw new ManagementException("Not found");
            }

            var process = ServiceProcesses.Find(name);
            // Only Name and ProcessId exist, so other Win32_Service properties such as State or
            // PathName throw Not found from GetPropertyValue, where WMI returns them.
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["Name"] = name,
                ["ProcessId"] = (uint)(process?.Id ?? 0)
            };
        }

        /// <summary>
        /// One row per process in /proc, or only the one asked for by id.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Processes(string processId)
        {
            var ids = processId != null
                ? new[] { processId }
                : Directory.GetDirectories("/proc").Select(Path.GetFileName);
            foreach (var id in ids)
            {
                if (!int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) || !Directory.Exists("/proc/" + pid))
                {
                    continue;
                }

                // Rows hold only ProcessId and CommandLine. Selecting or filtering on another
                // Win32_Process property, such as Name, throws Invalid query, where WMI returns
                // it.
                yield return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["ProcessId"] = (uint)pid,
                    ["CommandLine"] = ProcFs.ReadCommandLine(pid)
                };
            }
        }

        /// <summary>
        /// Groups the logical processors of /proc/cpuinfo by "physical id", as Windows lists one
        /// Win32_Processor per socket. Text that the kernel does not give (as on ARM, which has no
        /// "model name") is built from the fields it does give, in Windows' own form.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Processors()
        {
            var blocks = File.ReadAllText("/proc/cpuinfo")
                .Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
                .Select(block => block.Split('\n')
                    .Select(line => line.Split(':', 2))
                    .Where(pair => pair.Length == 2)
                    .GroupBy(pair => pair[0].Trim())
                    .ToDictionary(g => g.Key, g => g.First()[1].Trim()))
                .Where(fields => fields.ContainsKey("processor"))
                .ToList();

            foreach (var socket in blocks.GroupBy(fields => Field(fields, "physical id") ?? "0"))
            {
                var first = socket.First();
                var logical = socket.Count();
                var cores = Field(first, "cpu cores") ??
                            socket.Select(f => Field(f, "core id")).Distinct().Count(id => id != null).ToString(CultureInfo.InvariantCulture);
                var isX86 = first.ContainsKey("vendor_id");
                var manufacturer = isX86 ? first["vendor_id"] : ArmImplementer(Field(first, "CPU implementer"));
                var description = isX86
                    ? $"{(manufacturer == "GenuineIntel" ? "Intel64" : "AMD64")} Family {Field(first, "cpu family")} Model {Field(first, "model")} Stepping {Field(first, "stepping")}"
                    : $"ARMv{Field(first, "CPU architecture")} ({(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit) Family {Field(first, "CPU architecture")} Model {ParseHex(Field(first, "CPU part")):X} Revision {Field(first, "CPU revision")}";

                // Other Win32_Processor properties that WMI gives, such as DeviceID, Caption or
                // L2CacheSize, are absent here, so asking for them throws Invalid query.
                yield return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Manufacturer"] = manufacturer,
                    ["Name"] = Field(first, "model name") ?? $"{manufacturer} {RuntimeInformation.ProcessArchitecture} processor, part 0x{ParseHex(Field(first, "CPU part")):x}",
                    ["NumberOfCores"] = uint.Parse(cores == "0" ? logical.ToString(CultureInfo.InvariantCulture) : cores, CultureInfo.InvariantCulture),
                    ["NumberOfLogicalProcessors"] = (uint)logical,
                    ["MaxClockSpeed"] = MaxClockSpeed(socket.Select(f => f["processor"]), socket.Select(f => Field(f, "cpu MHz"))),
                    ["Description"] = description,
                    ["ProcessorId"] = ProcessorId()
                };
            }
        }

        private static string Field(Dictionary<string, string> fields, string name) => fields.TryGetValue(name, out var value) ? value : null;

        private static int ParseHex(string value) =>
            value != null && int.TryParse(value.Replace("0x", string.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var number) ? number : 0;

        /// <summary>
        /// The implementer codes of the ARM Main ID register; an unknown code is shown as it is.
        /// </summary>
        private static string ArmImplementer(string code) => ParseHex(code) switch
        {
            0x41 => "ARM Limited",
            0x42 => "Broadcom",
            0x43 => "Cavium",
            0x46 => "Fujitsu",
            0x48 => "HiSilicon",
            0x4e => "NVIDIA",
            0x51 => "Qualcomm",
            0x53 => "Samsung",
            0x61 => "Apple",
            0xc0 => "Ampere Computing",
            _ => code ?? string.Empty
        };

        /// <summary>
        /// In MHz: the highest cpufreq maximum of the socket's processors, else the highest current
        /// "cpu MHz"; 0 when the kernel gives neither.
        /// </summary>
        private static uint MaxClockSpeed(IEnumerable<string> processors, IEnumerable<string> currentMegahertz)
        {
            var fromCpuFreq = processors
                .Select(p => "/sys/devices/system/cpu/cpu" + p + "/cpufreq/cpuinfo_max_freq")
                .Where(File.Exists)
                .Select(path => uint.Parse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture) / 1000)
                .DefaultIfEmpty(0u)
                .Max();
            if (fromCpuFreq != 0)
            {
                return fromCpuFreq;
            }

            return currentMegahertz
                .Select(mhz => double.TryParse(mhz, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? (uint)Math.Round(value) : 0u)
                .DefaultIfEmpty(0u)
                .Max();
        }

        /// <summary>
        /// Windows' ProcessorId: EDX and EAX of CPUID leaf 1 on x86; here on ARM the Main ID
        /// register the kernel exposes; empty when neither can be read.
        /// </summary>
        private static string ProcessorId()
        {
            if (X86Base.IsSupported)
            {
                var (eax, _, _, edx) = X86Base.CpuId(1, 0);
                return edx.ToString("X8", CultureInfo.InvariantCulture) + eax.ToString("X8", CultureInfo.InvariantCulture);
            }

            const string midr = "/sys/devices/system/cpu/cpu0/regs/identification/midr_el1";
            return File.Exists(midr) ? File.ReadAllText(midr).Trim().Replace("0x", string.Empty).ToUpperInvariant() : string.Empty;
        }
    }
}
