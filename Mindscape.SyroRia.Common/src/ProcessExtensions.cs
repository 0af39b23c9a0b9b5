using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;

namespace Mindscape.SyroRia.Common
{
  public static class ProcessExtensions
  {
    /// <summary>
    /// Returns null when the service has no running process, so callers must check before using the
    /// result.
    /// </summary>
    public static Process GetProcess(this ServiceController service)
    {
      var id = GetProcessId(service.ServiceName);
      if (id == 0)
      {
        return null;
      }

      // GetProcessById throws if the process exits between the WMI lookup and this call.
      return Process.GetProcessById(id);
    }

    public static int GetProcessId(this string serviceName)
    {
      try
      {
        // Backslashes are doubled before quotes are escaped; the other order would double the
        // backslash added in front of each quote.
        var escapedName = serviceName.Replace("\\", "\\\\").Replace("'", "\\'");
        var query = new ManagementObject("Win32_Service.Name='" + escapedName + "'");
        var result = query.GetPropertyValue("ProcessId");

        // WMI reports ProcessId as a uint, and zero means the service is stopped.
        if (result == null || (uint)result == 0)
        {
          // 0 means service was not running
          return 0;
        }

        // Unboxing must go through uint first, since a direct int cast of a boxed uint throws.
        return (int)(uint)result;
      }
      catch (Exception)
      {
        // Process is not running for some reason
        return 0;
      }
    }

    /// <summary>
    /// Returns null when the process has already exited or its Id is not yet set, so callers can
    /// retry later; any other failure is rethrown.
    /// </summary>
    public static string GetDotNetCoreProcessName(this Process process)
    {
      string commandLine;
      try
      {
        commandLine = GetCommandLine(process);
      }
      catch (Win32Exception ex)
      {
        // The process can finish while getting information from the Process Table, in which case this is fine.
        // If it's a different kind of error such as permissions, we still want to log the exception.
        if (ex.HResult == unchecked((int)0x80004005))
        {
          return null;
        }

        throw;
      }
      catch (InvalidOperationException ex)
      {
        // Sometimes we get an "Id property has not been set" inner exception when starting
        // the service up for the first time. Ignore it and try again in a few seconds time.
        if (ex.HResult == unchecked((int)0x80131509))
        {
          return null;
        }

        throw;
      }

      return ParseCommandLineForProcessName(commandLine);
    }

    /// <summary>
    /// Returns a command prompt which may be an empty string if length is zero or null if it is unknown.
    /// </summary>
    private static string GetCommandLine(Process process)
    {
      string commandLine = null;
      // The process Id is an int, so putting it straight into the WQL text cannot change the
      // query's meaning.
      using (var searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}"))
      using (var objects = searcher.Get().GetEnumerator())
      {
        // A process that has exited yields no rows, which leaves commandLine null and falls
        // through to the module path.
        if (objects.MoveNext())
        {
          commandLine = objects.Current["CommandLine"]?.ToString();
        }
      }

      if (commandLine == null)
      {
        // In some cases, the CommandLine WMI property can be null. Retrieve the main module filepath as a fallback.
        commandLine = process.MainModule?.FileName;
      }

      return commandLine;
    }


    /// <summary>
    /// Returns the last .dll or .exe file name that is not dotnet.exe, for example "MyApp.dll" from
    /// "dotnet.exe C:\app\MyApp.dll --urls x", or null if there is none.
    /// </summary>
    internal static string ParseCommandLineForProcessName(string commandLine)
    {
      if (string.IsNullOrEmpty(commandLine))
      {
        return null;
      }

      // Process the args in reverse order: this is because the application assembly that we
      // are looking for will appear towards the end, and it is more likely that we'll hit
      // it sooner is we work backwards. It also simplifies skipping dotnet.exe if it is included.
      foreach (var arg in commandLine.Split(' ').Reverse())
      {
        // The arg might appear within double-quotes, so remove them so we can test for file extensions
        var cleanArg = arg.Replace("\"", string.Empty);
        if (cleanArg.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
          cleanArg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
          try
          {
            // Path.GetFileName throws ArgumentException on invalid path characters, which is
            // caught below.
            var filename = Path.GetFileName(cleanArg);

            if (filename.Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
            {
              // When the command line is run as "dotnet application.dll", we have to skip
              // the process name so we find the correct, named application. 
              continue;
            }

            return filename;
          }
          catch (ArgumentException)
          {
            // Invalid characters found in the filename/path, which could mean this isn't
            // a real filename at all ... so just skip this argument instead.
          }
        }
      }

      return null;
    }
  }
}
