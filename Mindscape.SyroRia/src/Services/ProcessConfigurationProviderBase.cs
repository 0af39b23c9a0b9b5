/*
 * Works out and caches the process type of a process ID, leaving subclasses to supply
 * configurations. GetProcessTypeById fills the map on first use through GetProcessTypeByIdRaw,
 * which subclasses may override, and SetProcessTypeById overwrites an entry directly. The default
 * detection checks loaded modules for coreclr.dll, then the process name, and otherwise returns
 * Standalone. Process lookups that fail because the process is gone or unreadable return null
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Web.Administration;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Services
{
  public abstract class ProcessConfigurationProviderBase : IProcessConfigurationProvider
  {
    /// <summary>
    /// This is a plain Dictionary, and entries are never removed.
    /// </summary>
    private readonly Dictionary<int, ProcessType> _processTypeMap = new Dictionary<int, ProcessType>();

    public abstract IProcessConfiguration GetConfigurationForProcess(int processId);

    public ProcessType GetProcessTypeById(int processId)
    {
      this.EnsureProcessTypeMapping(processId);

      return _processTypeMap[processId];
    }

    public virtual void SetProcessTypeById(int processId, ProcessType processType)
    {
      _processTypeMap[processId] = processType;
    }

    private void EnsureProcessTypeMapping(int processId)
    {
      if (!_processTypeMap.ContainsKey(processId))
      {
        // Detection runs once per process ID; later calls read the cached type.
        _processTypeMap[processId] = this.GetProcessTypeByIdRaw(processId);
      }
    }

    public string GetProcessNameById(int processId)
    {
      try
      {
        // GetProcessById throws ArgumentException for an unknown ID and InvalidOperationException
        // for an exited process, and both give null. Names are lowercased, so "W3WP" becomes
        // "w3wp".
        var process = Process.GetProcessById(processId);
        if (process != null)
          return process.ProcessName.ToLowerInvariant();
      }
      catch (ArgumentException)
      {
      }
      catch (InvalidOperationException)
      {
      }
      return null;
    }

    protected virtual ProcessType GetProcessTypeByIdRaw(int processId)
    {
      // Only coreclr.dll decides here. A clr.dll result falls through to the name check.
      var dll = GetRuntimeDllName(processId);
      if (dll != null && dll == "coreclr.dll")
        return ProcessType.DotNetCore;

      var name = this.GetProcessNameById(processId);

      if (name != null)
      {
        // Examples: "iisexpress" maps to IISExpress, while "powershell" matches no case and ends
        // as Standalone.
        switch (name)
        {
          case "w3wp":
            return ProcessType.IIS;
          case "iisexpress":
            return ProcessType.IISExpress;
          case "dotnet":
            return ProcessType.DotNetCore;
          case "ruby":
            return ProcessType.Ruby;
          case "node":
            return ProcessType.NodeJS;
        }
      }

      return ProcessType.Standalone;
    }

    private string GetRuntimeDllName(int processId)
    {
      try
      {
        var process = Process.GetProcessById(processId);
        if (process != null)
        {
          // The first module matching either name wins. coreclr.dll is tested first because its
          // name also ends with "clr.dll".
          for (var i = 0; i < process.Modules.Count; i++)
          {
            var module = process.Modules[i];
            if (module.FileName.EndsWith("coreclr.dll"))
              return "coreclr.dll";
            if (module.FileName.EndsWith("clr.dll"))
              return "clr.dll";
          }
        }
      }
      catch (System.ComponentModel.Win32Exception)
      {
      }
      catch (NotSupportedException)
      {
      }
      catch (ArgumentException)
      {
      }
      catch (InvalidOperationException)
      {
      }
      // If modules cannot be enumerated, for example through a Win32Exception when access is
      // denied, the result is null and detection falls back to the process name.
      return null;
    }
  }
}
