/*
 * Stand-in for the Microsoft.Web.Administration application pool classes (ApplicationPool, its
 * collection, ProcessModel, WorkerProcess, ObjectState), views over &lt;applicationPools&gt; of the
 * applicationHost.config file. A pool's worker processes are the running processes named w3wp whose
 * command line has "-ap <pool name>", as IIS starts them. Recycle replaces each of them with a new
 * one started from the same command line and folder, with this process's environment and the pool's
 * environmentVariables, as the Windows Process Activation Service would.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Unknown = 4
    }

    public enum ProcessModelIdentityType
    {
        LocalSystem = 0,
        LocalService = 1,
        NetworkService = 2,
        SpecificUser = 3,
        ApplicationPoolIdentity = 4
    }

    public sealed class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
    {
        internal ApplicationPoolCollection(XElement element) : base(element, "add")
        {
        }

        /// <summary>
        /// The pool with this name, or null.
        /// </summary>
        public ApplicationPool this[string name] => this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        internal override ApplicationPool Wrap(XElement item) => new ApplicationPool(item);
    }

    public sealed class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XElement element) : base(element)
        {
        }

        public string Name => Element.Attribute("name")?.Value;

        public string ManagedRuntimeVersion => Setting(null, "managedRuntimeVersion", "v4.0");

        public bool Enable32BitAppOnWin64 => bool.Parse(Setting(null, "enable32BitAppOnWin64", "false"));

        public ProcessModel ProcessModel => new ProcessModel(this);

        /// <summary>
        /// Started while a worker process runs or when the pool starts with the server (autoStart,
        /// true unless set otherwise); else Stopped.
        /// </summary>
        public ObjectState State =>
            WorkerProcesses.Any() || bool.Parse(Setting(null, "autoStart", "true")) ? ObjectState.Started : ObjectState.Stopped;

        public WorkerProcessCollection WorkerProcesses => new WorkerProcessCollection(
            Process.GetProcessesByName("w3wp")
                .Where(p => string.Equals(PoolOf(p.Id), Name, StringComparison.OrdinalIgnoreCase) && !IsFork(p.Id))
                .Select(p => new WorkerProcess(p.Id))
                .ToList());

        public ObjectState Recycle()
        {
            if (State != ObjectState.Started)
            {
                return State;
            }

            foreach (var worker in WorkerProcesses)
            {
                Restart(worker.ProcessId);
            }

            return State;
        }

        /// <summary>
        /// The pool's own attribute (of its child element, when one is named), else that of
        /// &lt;applicationPoolDefaults&gt;, else the IIS schema default.
        /// </summary>
        internal string Setting(string childName, string attributeName, string schemaDefault)
        {
            XElement Of(XElement element) => childName == null ? element : element?.Element(childName);
            return Of(Element)?.Attribute(attributeName)?.Value
                   ?? Of(Element.Parent?.Element("applicationPoolDefaults"))?.Attribute(attributeName)?.Value
                   ?? schemaDefault;
        }

        /// <summary>
        /// The value after "-ap" in a w3wp command line, or null.
        /// </summary>
        private static string PoolOf(int processId)
        {
            var arguments = ReadArguments(processId);
            var index = arguments == null ? -1 : Array.IndexOf(arguments, "-ap");
            return index >= 0 && index + 1 < arguments.Length ? arguments[index + 1].Trim('"') : null;
        }

        /// <summary>
        /// A child that a worker forked and that has not yet run another program (as a script
        /// does for each command) has the worker's name and command line but is no worker.
        /// </summary>
        private static bool IsFork(int processId)
        {
            try
            {
                var stat = File.ReadAllText("/proc/" + processId + "/stat");
                var parentId = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                return ReadArguments(parentId)?.SequenceEqual(ReadArguments(processId) ?? []) == true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Restart(int processId)
        {
            var arguments = ReadArguments(processId);
            if (arguments == null)
            {
                return;
            }

            var workingDirectory = new DirectoryInfo("/proc/" + processId + "/cwd").ResolveLinkTarget(false)?.FullName;
            // The program is the w3wp file itself; what precedes it is an interpreter that ran it
            // (as for a script).
            var programIndex = Array.FindIndex(arguments, a => string.Equals(Path.GetFileNameWithoutExtension(a), "w3wp", StringComparison.OrdinalIgnoreCase));
            var file = programIndex < 0
                ? new FileInfo("/proc/" + processId + "/exe").ResolveLinkTarget(false)?.FullName ?? arguments[0]
                : arguments[programIndex].Contains('/')
                    ? Path.GetFullPath(arguments[programIndex], workingDirectory ?? Environment.CurrentDirectory)
                    : arguments[programIndex];
            // A worker process has no console: the shell that starts it points its streams at /dev/null.
            var startInfo = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add("exec \"$0\" \"$@\" </dev/null >/dev/null 2>&1");
            startInfo.ArgumentList.Add(file);
            foreach (var argument in arguments.Skip(Math.Max(programIndex, 0) + 1))
            {
                startInfo.ArgumentList.Add(argument);
            }

            startInfo.WorkingDirectory = workingDirectory ?? string.Empty;
            foreach (var variable in GetCollection("environmentVariables").Where(v => v.GetAttributeValue("name") != null))
            {
                startInfo.Environment[(string)variable.GetAttributeValue("name")] = (string)variable.GetAttributeValue("value");
            }

            using (var old = Process.GetProcessById(processId))
            {
                old.Kill();
                old.WaitForExit(10000);
            }

            Process.Start(startInfo)?.Dispose();
        }

        private static string[] ReadArguments(int processId)
        {
            try
            {
                var raw = File.ReadAllText("/proc/" + processId + "/cmdline");
                return raw.Length == 0 ? null : (raw.EndsWith('\0') ? raw[..^1] : raw).Split('\0');
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public sealed class ProcessModel
    {
        private readonly ApplicationPool _pool;

        internal ProcessModel(ApplicationPool pool)
        {
            _pool = pool;
        }

        public ProcessModelIdentityType IdentityType =>
            Enum.Parse<ProcessModelIdentityType>(_pool.Setting("processModel", "identityType", "ApplicationPoolIdentity"), true);

        public string UserName => _pool.Setting("processModel", "userName", string.Empty);
    }

    public sealed class WorkerProcess
    {
        internal WorkerProcess(int processId)
        {
            ProcessId = processId;
        }

        public int ProcessId { get; }
    }

    public sealed class WorkerProcessCollection : IEnumerable<WorkerProcess>
    {
        private readonly List<WorkerProcess> _workers;

        internal WorkerProcessCollection(List<WorkerProcess> workers)
        {
            _workers = workers;
        }

        public IEnumerator<WorkerProcess> GetEnumerator() => _workers.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
