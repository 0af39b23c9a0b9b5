/*
 * Registers the host's IIS configuration under an API key read from the environment, persists it,
 * enables profiling, and writes profiler environment variables into the extension's
 * applicationHost.xdt transform. Register reads the key and startup period, stores the key as the
 * default, and hands over to RegisterConfiguration. RegisterConfiguration updates the first
 * modifiable IIS configuration and enables it. SetEnvironmentVariables then edits the transform
 * file, changing existing variable entries in place and appending missing ones under the
 * environmentVariables element. The store is saved at the end of Register.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Services
{
  public class AzureRegistrationService
  {
    private const string ApiKeyAppSettingName = "Elrolix_ApiKey";
    private const string ProfilerStartupAppSettingName = "Elrolix_ProfilerStartupPeriod";

    private readonly ServerConfigurator _configurator;
    private readonly IAgentSettingsStore _agentSettingsStore;
    private readonly IAgentConfiguration _agentConfiguration;
    private readonly ILogger _logger;
    private readonly ProfilerLocator _profilerLocator;

    public AzureRegistrationService(ServerConfigurator serverConfigurator, IAgentSettingsStore agentSettingsStore, IAgentConfiguration agentConfiguration, ILogger logger, ProfilerLocator profilerLocator)
    {
      _configurator = serverConfigurator;
      _agentSettingsStore = agentSettingsStore;
      _agentConfiguration = agentConfiguration;
      _logger = logger;
      _profilerLocator = profilerLocator;
    }

    public void Register()
    {
      var apiKey = DiscoverSetting(ApiKeyAppSettingName);
      if (string.IsNullOrEmpty(apiKey))
      {
        _logger.Log("No API key configured. Please add an App service Application setting named 'Elrolix_ApiKey' with your API key.");
        return;
      }

      int profilerStartup;
      // If the setting is "120", the period is 120. If it is missing or unparsable, such as "abc",
      // the period is 60.
      profilerStartup = int.TryParse(DiscoverSetting(ProfilerStartupAppSettingName), out profilerStartup) ? profilerStartup : 60; // defaulting to shortest possible delay to avoid accidentally missed samples

      _agentSettingsStore.DefaultApiKey = apiKey;
      RegisterConfiguration(apiKey, profilerStartup);

      // This save runs even when RegisterConfiguration returns early, so the default API key
      // persists even if IIS cannot be profiled.
      _agentSettingsStore.SaveChanges();
    }

    private void RegisterConfiguration(string apiKey, int profilerStartup)
    {
      if (!_configurator.CanProfile(ProcessType.IIS))
        return;

      // Only configurations with CanModify set are candidates. If none qualify, nothing is stored,
      // enabled or written to the transform.
      var iisConfiguration = _configurator.GetConfigurations(ProcessType.IIS, false).FirstOrDefault(c => c.CanModify);
      if (iisConfiguration != null)
      {
        iisConfiguration.ApiKey = apiKey;
        iisConfiguration.StartupPeriod = profilerStartup;
        // The configuration is stored before Enable, so the store keeps the key and startup period
        // even if Enable returns false.
        _agentSettingsStore.SetConfiguration(ProcessType.IIS, iisConfiguration);

        var enabled = _configurator.Enable(ProcessType.IIS, iisConfiguration);
        this._logger.LogDebug($"Azure application {iisConfiguration.Identifier} enabled = {enabled}");

        // The variables are written whatever Enable returned.
        this.SetEnvironmentVariables(iisConfiguration);
      }
    }

    // Configuring environment settings in applicationHost.xdt using knowledge gained from searching node_modules/azure-iisconfig
    // Searching foriis_machinekeys and iis_appconfigs is a good way to find existing settings
    private void SetEnvironmentVariables(IProfilerConfiguration configuration)
    {
      // A missing transform file ends the method with a debug message and no changes.
      var applicationHostTransformPath = Path.Combine(AzureConfigurationHelper.GetHomeDirectory(), "SiteExtensions", "Elrolix.AzureAppService.Extension", "applicationHost.xdt");
      var debugLogging = (_agentConfiguration.LogLevel == LogLevel.Verbose);

      if (!(new FileInfo(applicationHostTransformPath)).Exists)
      {
        this._logger.LogDebug($"Could not locate the extension applicationHost.xdt file at {applicationHostTransformPath}");
        return;
      }

      var doc = new XmlDocument();
      // With a null resolver, Load does not fetch external DTDs or entities the file might
      // reference.
      doc.XmlResolver = null;
      doc.Load(applicationHostTransformPath);

      this.ConfigureEnvironmentVariable(doc, "COR_ENABLE_PROFILING", "1");
      this.ConfigureEnvironmentVariable(doc, "CORECLR_ENABLE_PROFILING", "1");
      this.ConfigureEnvironmentVariable(doc, "COR_PROFILER", "{e2338988-38cc-48cd-a6b6-b441c31f34f1}");
      this.ConfigureEnvironmentVariable(doc, "CORECLR_PROFILER", "{e2338988-38cc-48cd-a6b6-b441c31f34f1}");

      // The override variable is set only if the blacklist file exists right now. If it does not,
      // any existing entry in the document is left as it was.
      var blacklistPath = Path.Combine(_agentConfiguration.BlacklistDirectoryPath, ApiKeySanitizer.Sanitize(configuration.ApiKey) + ".txt");

      if (File.Exists(blacklistPath))
      {
        this.ConfigureEnvironmentVariable(doc, "PROTON_USER_OVERRIDES_FILE", blacklistPath);
      }

      // The path variables are set only when a DLL is found; otherwise earlier values in the file
      // remain.
      var x86Path = _profilerLocator.DiscoverLatestProfilerX86DllPath(debugLogging);

      if (!string.IsNullOrEmpty(x86Path))
      {
        this.ConfigureEnvironmentVariable(doc, "COR_PROFILER_PATH_32", x86Path);
        this.ConfigureEnvironmentVariable(doc, "CORECLR_PROFILER_PATH_32", x86Path);
      }

      var x64Path = _profilerLocator.DiscoverLatestProfilerX64DllPath(debugLogging);

      if (!string.IsNullOrEmpty(x64Path))
      {
        this.ConfigureEnvironmentVariable(doc, "COR_PROFILER_PATH_64", x64Path);
        this.ConfigureEnvironmentVariable(doc, "CORECLR_PROFILER_PATH_64", x64Path);
      }

      // Verbose agent logging maps to "Everything" and any other level to "Nothing".
      var debugLogLevel = (debugLogging) ? "Everything" : "Nothing";
      this.ConfigureEnvironmentVariable(doc, "PROTON_DEBUG_LOGLEVEL", debugLogLevel);
      this.ConfigureEnvironmentVariable(doc, "PROTON_STARTUP_PERIOD", configuration.StartupPeriod.ToString());
      this.ConfigureEnvironmentVariable(doc, "PROTON_USE_MULTICAST", "1");
      this.ConfigureEnvironmentVariable(doc, "PROTON_NETWORK_MODE", _agentConfiguration.NetworkTransmissionMode.ToString());
      this.ConfigureEnvironmentVariable(doc, "PROTON_FILE_IPC_FOLDER", _agentConfiguration.ProfilerCommandStreamFilePath);

      doc.Save(applicationHostTransformPath);
    }

    /// <summary>
    /// The lookup matches an add element by its name attribute. A match has its value attribute
    /// overwritten; no match leads to a new element being appended.
    /// </summary>
    private void ConfigureEnvironmentVariable(XmlDocument doc, String name, String value)
    {
      // do we already have the variable defined?
      var existingVariableNode = doc.SelectSingleNode("configuration/system.webServer/runtime/environmentVariables/add[@name='" + name + "']");

      if (existingVariableNode == null)
        this.CreateNewEnvironmentVariableNode(doc, name, value);
      else
        existingVariableNode.Attributes["value"].Value = value;
    }

    // creates a new variable necessary for our IIS AggregatorAgent to function
    private XmlNode CreateNewEnvironmentVariableNode(XmlDocument doc, String name, String value)
    {
      // look for this parent element, we will add our variable to it
      var environmentVariablesNode = doc.SelectSingleNode("configuration/system.webServer/runtime/environmentVariables");

      // nothing can be added if the document lacks this parent element
      if (environmentVariablesNode == null)
        return null;

      // The new element has xdt:Locator Match(name) and xdt:Transform InsertIfMissing, so applying
      // the transform inserts the variable only where no add with that name already exists.
      var node = doc.CreateNode(XmlNodeType.Element, "add", null);
      var valueAttr = doc.CreateAttribute("value");
      valueAttr.Value = value;
      var nameAttr = doc.CreateAttribute("name");
      nameAttr.Value = name;
      var locatorAttr = doc.CreateAttribute("xdt", "Locator", "http://schemas.microsoft.com/XML-Document-Transform");
      locatorAttr.Value = "Match(name)";
      var transformAttr = doc.CreateAttribute("xdt", "Transform", "http://schemas.microsoft.com/XML-Document-Transform");
      transformAttr.Value = "InsertIfMissing";
      node.Attributes.Append(nameAttr);
      node.Attributes.Append(valueAttr);
      node.Attributes.Append(locatorAttr);
      node.Attributes.Append(transformAttr);
      environmentVariablesNode.AppendChild(node);

      return node;
    }

    /// <summary>
    /// The plain variable is read first, with the APPSETTING_ prefixed one as fallback. For
    /// example, unset "Elrolix_ApiKey" leads to reading "APPSETTING_Elrolix_ApiKey". An empty value
    /// counts as unset.
    /// </summary>
    private string DiscoverSetting(String setting)
    {
      var ourSettingValue = Environment.GetEnvironmentVariable(setting);

      if (string.IsNullOrEmpty(ourSettingValue))
        ourSettingValue = Environment.GetEnvironmentVariable("APPSETTING_" + setting);

      return ourSettingValue;
    }
  }
}
