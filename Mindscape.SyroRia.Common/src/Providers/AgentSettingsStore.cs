/*
 * Keeps the agent settings in memory, read from a JSON file through the settings file store and
 * written back as indented JSON. The constructor calls Reload, so settings exist before any member
 * is used. A missing, empty or unparseable file yields fresh defaults, which are saved at once
 * when autosave is on. The property setters reload from the file before changing a value and then
 * autosave. Per-process entries are matched by process type and identifier. The configuration
 * setters create an entry when none matches but do not save it, so callers must call SaveChanges
 * afterwards.
 */
using System;
using System.Linq;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.Elrolix.APM.Messages.Binary;
using Newtonsoft.Json;

namespace Mindscape.SyroRia.Common.Providers
{
  public class AgentSettingsStore : IAgentSettingsStore
  {
    private const string SettingsFileName = "agent-configuration.json";

    private readonly ISettingsFileStore _settingsFileStore;
    private readonly ILogger _logger;
    /// <summary>
    /// When false, changes stay in memory until SaveChanges is called, and the defaults that Reload
    /// falls back to are not written either.
    /// </summary>
    private readonly bool _autoSave;

    /// <summary>
    /// Replaced wholesale by every Reload, which discards any unsaved change made in memory.
    /// </summary>
    private AgentSettings _agentSettings;
    /// <summary>
    /// Raised only after a non-empty file was read, including when parsing it failed; it is not
    /// raised when the file is empty or missing.
    /// </summary>
    public event EventHandler SettingsReloaded;

    public AgentSettingsStore(ISettingsFileStore settingsFileStore, ILogger logger, bool autoSave = true)
    {
      _settingsFileStore = settingsFileStore;
      _logger = logger;
      _autoSave = autoSave;
      // Runs last so that _agentSettings is set before any getter dereferences it.
      Reload();
    }

    public void Reload()
    {
      var contents = _settingsFileStore.LoadFile(SettingsFileName);

      if (string.IsNullOrEmpty(contents))
      {
        _agentSettings = new AgentSettings();
        AutoSaveChanges();
        return;
      }

      try
      {
        _agentSettings = JsonConvert.DeserializeObject<AgentSettings>(contents);
      }
      catch (JsonException ex)
      {
        // With autosave on, a corrupt file is overwritten with defaults before the exception is
        // logged.
        _agentSettings = new AgentSettings();
        AutoSaveChanges();
        _logger.LogException(ex);
      }

      SettingsReloaded?.Invoke(this, new EventArgs());
    }

    private void AutoSaveChanges()
    {
      if (_autoSave == false)
      {
        return;
      }

      SaveChanges();
    }

    public void SaveChanges()
    {
      // The whole settings object is written on each save, not just the changed fields.
      var contents = JsonConvert.SerializeObject(_agentSettings, Formatting.Indented);
      _settingsFileStore.SaveFile(SettingsFileName, contents);
    }

    public Guid AgentId => _agentSettings.AgentId;

    public string DefaultApiKey
    {
      get => _agentSettings.DefaultApiKey;
      set
      {
        // Reloading first applies the new key on top of the latest file contents, but it also
        // drops unsaved in-memory changes, such as those made by SetConfiguration.
        Reload();
        _agentSettings.DefaultApiKey = value;
        AutoSaveChanges();
      }
    }

    public RegistrationStatus RegistrationStatus
    {
      get => _agentSettings.RegistrationStatus;
      set
      {
        // Same reload-then-set order as DefaultApiKey, with the same loss of unsaved changes.
        Reload();
        _agentSettings.RegistrationStatus = value;
        AutoSaveChanges();
      }
    }

    public IProcessConfiguration GetConfiguration(ProcessType processType, string identifier)
    {
      // Returns null when no entry has both the type and the identifier; if there are duplicates,
      // the first one wins.
      return _agentSettings.ProcessConfiguration.Where(c => c.ProcessType == processType).FirstOrDefault(c => c.Identifier == identifier);
    }

    public IProcessConfiguration[] GetConfigurations(ProcessType processType)
    {
      return _agentSettings.ProcessConfiguration.Where(c => c.ProcessType == processType).Cast<IProcessConfiguration>().ToArray();
    }

    public IProcessConfiguration[] GetAllConfigurations()
    {
      return _agentSettings.ProcessConfiguration.Cast<IProcessConfiguration>().ToArray();
    }


    public void SetConfiguration(ProcessType processType, IProfilerConfiguration configuration)
    {
      // Only the API key, startup period and debug mode come from the configuration; the other
      // fields of an existing entry keep their values.
      SetConfigurationInternal(processType, configuration.Identifier, configuration.ApiKey, null, null, null, null, null, configuration.StartupPeriod, configuration.DebugMode);
    }

    public void SetSamplingConfiguration(ProcessType processType, string identifier, ISamplingSettings samplingSettings, System.Collections.Generic.IList<SamplingOverride> samplingOverrides)
    {
      // Sampling is stored as the method plus the settings' JSON text.
      SetConfigurationInternal(processType, identifier, null, samplingSettings.SamplingMethod, samplingSettings.GetJsonSettings(), samplingOverrides, null, null, null, null);
    }

    public void SetLiveBlacklists(ProcessType processType, string identifier, System.Collections.Generic.IEnumerable<LiveBlacklistConfiguration> liveBlacklists)
    {
      SetConfigurationInternal(processType, identifier, null, null, null, null, liveBlacklists, null, null, null);
    }

    public void SetUserDefinedBlacklist(ProcessType processType, string identifier, System.Collections.Generic.IEnumerable<string> userDefinedBlacklist)
    {
      SetConfigurationInternal(processType, identifier, null, null, null, null, null, userDefinedBlacklist, null, null);
    }

    /// <summary>
    /// A null argument means "leave unchanged", so no field can be cleared to null through this
    /// method, and nothing is saved here.
    /// </summary>
    private void SetConfigurationInternal(ProcessType processType, string identifier, string apiKey, DataSamplingMethod? samplingMethod, string samplingConfig, System.Collections.Generic.IList<SamplingOverride> samplingOverrides, System.Collections.Generic.IEnumerable<LiveBlacklistConfiguration> liveBlacklists, System.Collections.Generic.IEnumerable<string> userDefinedBlacklist, int? startupPeriod, bool? debugMode)
    {
      // For example, a type and identifier with no entry gets a new entry with only those two set,
      // and the non-null arguments are then applied to it.
      var config = _agentSettings.ProcessConfiguration.Where(c => c.ProcessType == processType).FirstOrDefault(c => c.Identifier == identifier);
      if (config == null)
      {
        config = new ProcessConfiguration
        {
          ProcessType = processType,
          Identifier = identifier
        };

        _agentSettings.ProcessConfiguration.Add(config);
      }

      if (apiKey != null)
      {
        config.ApiKey = apiKey;
      }

      if (samplingMethod != null)
      {
        config.SamplingMethod = samplingMethod.Value;
      }

      if (samplingConfig != null)
      {
        config.SamplingConfig = samplingConfig;
      }

      if (samplingOverrides != null)
      {
        config.SamplingOverrides = samplingOverrides;
      }

      if (liveBlacklists != null)
      {
        // ToList stores a new list, so later changes to the caller's sequence do not alter the
        // stored blacklist.
        config.LiveBlacklists = liveBlacklists.ToList();
      }

      if (userDefinedBlacklist != null)
      {
        config.UserDefinedBlacklist = userDefinedBlacklist.ToList();
      }

      if (startupPeriod != null)
      {
        config.StartupPeriod = startupPeriod.Value;
      }

      if (debugMode != null)
      {
        config.DebugModeEnabled = debugMode.Value;
      }
    }

    public void SetEnabled(ProcessType processType, string identifier, bool enabled)
    {
      // Unknown entries are ignored rather than created, unlike in SetConfigurationInternal.
      var config = _agentSettings.ProcessConfiguration.Where(c => c.ProcessType == processType).FirstOrDefault(c => c.Identifier == identifier);
      if (config == null)
      {
        return;
      }

      config.Enabled = enabled;
      AutoSaveChanges();
    }

    public void SetSuspendedStatus(ProcessType processType, string identifier, bool suspended)
    {
      var config = _agentSettings.ProcessConfiguration.Where(c => c.ProcessType == processType).FirstOrDefault(c => c.Identifier == identifier);
      if (config == null)
      {
        return;
      }

      config.Suspended = suspended;
      AutoSaveChanges();
    }

    public bool IsSuspended(ProcessType processType, string identifier)
    {
      var config = _agentSettings.ProcessConfiguration.Where(c => c.ProcessType == processType).FirstOrDefault(c => c.Identifier == identifier);
      if (config == null)
      {
        // An unknown process counts as not suspended.
        return false;
      }

      return config.Suspended;
    }

    public void ResetAgentId()
    {
      // The new ID is kept only in memory unless autosave is on or SaveChanges is called later.
      _agentSettings.AgentId = Guid.NewGuid();
      AutoSaveChanges();
    }
  }
}
