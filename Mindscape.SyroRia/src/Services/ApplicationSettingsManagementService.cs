/*
 * Pulls per-application settings from the agent management API into the local agent settings
 * store, then regenerates the blacklist files. The constructor subscribes to the management
 * service's command event. A "ReloadApiSettings" command therefore runs UpdateAll and reports the
 * outcome back through the event args. UpdateAll runs these steps in order: reload the store,
 * fetch settings, apply them to matching stored configurations and save, then write blacklist
 * files. A WebException raised along the way is turned into a message and a false return rather
 * than escaping.
 */
using System;
using System.Net;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Model;
using Mindscape.SyroRia.Services.Messaging;
using Mindscape.SyroRia.Services.Blacklist;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Services
{
  /// <summary>
  /// Handles the retrieval and updating of application settings.
  /// Settings such as persistent samplings and blacklist instructions.
  /// </summary>
  public class ApplicationSettingsManagementService : IApplicationSettingsManagementService
  {
    private readonly ILogger _logger;
    private readonly IAgentManagementService _agentManagementService;
    private readonly IBlacklistFileWriter _blacklistFileWriter;
    private readonly IAgentSettingsStore _agentSettingsStore;

    /// <summary>
    /// Creates a new <see cref="ApplicationSettingsManagementService"/> instance.
    /// </summary>
    /// <param name="logger">Logger used to record error and debug messages.</param>
    /// <param name="agentManagementService">Management service used to fetch agent settings from the API.</param>
    /// <param name="blacklistFileWriter">Writes blacklist files.</param>
    /// <param name="agentSettingsStore">Store holding the process configurations to update.</param>
    public ApplicationSettingsManagementService(ILogger logger, IAgentManagementService agentManagementService,
      IBlacklistFileWriter blacklistFileWriter, IAgentSettingsStore agentSettingsStore)
    {
      _logger = logger;
      _agentManagementService = agentManagementService;
      _blacklistFileWriter = blacklistFileWriter;
      _agentSettingsStore = agentSettingsStore;
      // Other commands leave the args untouched. For this one, the args carry UpdateAll's combined
      // flag and its two-line message back to whoever raised the event.
      _agentManagementService.AgentCommandReceived += (sender, args) =>
      {
        if (args.Command == "ReloadApiSettings")
        {
          string result;
          args.CommandSucceeded = UpdateAll(out result);
          args.ResultMessage = result;
        }
      };
    }

    public bool UpdateAll(out string result)
    {
      try
      {
        // Reloading first means the configurations iterated and saved later start from the store's
        // freshly loaded state instead of earlier in-memory values.
        _agentSettingsStore.Reload();

        var agentSettingsResponse = _agentManagementService.RequestAgentSettings();

        var agentSettingsResult = UpdateAgentSettings(agentSettingsResponse);

        // This step runs after the agent settings step and regardless of its outcome. For example,
        // if settings fail and the blacklist succeeds, the message is "Blacklist updated.\nAgent
        // settings update failed." and the return is false.
        var blacklistUpdateResult = _blacklistFileWriter.WriteBlacklistFiles();
        result = blacklistUpdateResult ? "Blacklist updated." : "Blacklist update failed.";
        result += "\n" + (agentSettingsResult ? "Agent settings updated." : "Agent settings update failed.");

        return (blacklistUpdateResult && agentSettingsResult);
      }
      catch (WebException we)
      {
        result = "Failed to fetch agent settings: " + we.Message + ".";

        // Response is null when no HTTP response came back, so the generic message stays. Statuses
        // other than 403 and 404 also keep it.
        if (we.Response != null)
        {
          switch (((HttpWebResponse)we.Response).StatusCode)
          {
            case HttpStatusCode.Forbidden:
              result = "Failed to fetch agent settings, invalid API key (403): " + we.Message + ".";
              break;
            case HttpStatusCode.NotFound:
              result = "Failed to fetch agent settings, invalid API endpoint (404): " + we.Message + ".";
              break;
          }
        }

        _logger.LogDebug(result);
        return false;
      }
    }

    /// <summary>
    /// Only stored configurations whose ApiKey is a key in ApplicationSettings are changed. Each
    /// gets that application's sampling settings with overrides, plus its blacklist, under its own
    /// process type and identifier; unmatched ones keep their values. Any exception, including a
    /// null response, is logged and returns false.
    /// </summary>
    private bool UpdateAgentSettings(AgentSettingsResponse agentSettingsResponse)
    {
      try
      {
        foreach (var configuration in _agentSettingsStore.GetAllConfigurations())
        {
          if (agentSettingsResponse.ApplicationSettings.ContainsKey(configuration.ApiKey))
          {
            var applicationSettings = agentSettingsResponse.ApplicationSettings[configuration.ApiKey];
            var settings = applicationSettings.Sampling.ToISamplingSettings();
            _agentSettingsStore.SetSamplingConfiguration(configuration.ProcessType, configuration.Identifier, settings, applicationSettings.Sampling.Overrides);
            _agentSettingsStore.SetUserDefinedBlacklist(configuration.ProcessType, configuration.Identifier, applicationSettings.Blacklist);
          }
        }
        // A single save after the loop means an exception partway through the loop skips it, so
        // this call persists nothing in that case.
        _agentSettingsStore.SaveChanges();
      }
      catch (Exception ex)
      {
        _logger.Log("Failed to update sampling and user defined blacklist settings.");
        _logger.LogException(ex);
        return false;
      }
      return true;
    }
  }
}
