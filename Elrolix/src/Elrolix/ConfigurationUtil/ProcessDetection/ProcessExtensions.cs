/*
 * Reads a process's full command line with a WMI Win32_Process query on its id. It gives an empty
 * string off Windows, when no row or value comes back, or after printing any exception.
 */
using System.Diagnostics;
using System.Management;

namespace Elrolix.ConfigurationUtil.ProcessDetection;

public static class ProcessExtensions
{
    public static string GetCommandLine(this Process process)
    {
        if (!OperatingSystem.IsWindows())
            return string.Empty;
            
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}");
            using var objects = searcher.Get();
            // SingleOrDefault throws if the query returns more than one row, which the catch turns
            // into an empty string.
            var commandLine = objects.Cast<ManagementBaseObject>().SingleOrDefault()?["CommandLine"]?.ToString();
            return commandLine ?? string.Empty;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
        return string.Empty;
    }
}
