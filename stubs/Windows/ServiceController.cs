/*
 * Stand-in for System.ServiceProcess.ServiceController (the Windows service control manager), built
 * only when not building for Windows; there the System.ServiceProcess.ServiceController package is
 * referenced instead. Starts, stops and reports the agent program as a process: see
 * ServiceProcesses.cs for the Elrolix_ServiceCommand setting and how the running process is found.
 */
using System;
using System.Threading;
using Windows.StandIns;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        private bool _stopRequested;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        /// <summary>
        /// Throws InvalidOperationException for a service that does not exist here: no start command
        /// is set and no process of it runs.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (ServiceProcesses.Find(ServiceName) != null)
                {
                    return _stopRequested ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Running;
                }

                if (!ServiceProcesses.IsInstalled(ServiceName))
                {
                    throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
                }

                return ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            ServiceProcesses.Start(ServiceName);
            _stopRequested = false;
        }

        public void Stop()
        {
            ServiceProcesses.Stop(ServiceName);
            _stopRequested = true;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
                }

                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }
}
