using System.Reflection;
using System.Threading;
using Mindscape.Elrolix.Common.Interfaces.Utilities;
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Trace;

namespace Mindscape.SyroRia.Services
{
  /// <summary>
  /// The agent in an Azure App Service: registers the site with the API key from its application
  /// settings, tells IIS and .NET Core processes apart the App Service way and tags traces from
  /// the site's environment.
  /// </summary>
  public class AzureWorkerHost : WorkerHost
  {
    public AzureWorkerHost(IAgentLogger logger, IAgentConfiguration configuration)
      : base(logger, configuration)
    {
    }

    protected override void StartAgentRegistration()
    {
      var profilerLocator = new ProfilerLocator(Assembly.GetExecutingAssembly().GetName().Version, true);
      new AzureRegistrationService(ServerConfigurator, AgentSettingsStore, Configuration, Logger, profilerLocator).Register();
      base.StartAgentRegistration();
    }

    protected override IProcessConfigurationProvider CreateProcessConfigurationProvider(CancellationToken cancellationToken)
    {
      return new AzureProcessConfiguration(AgentSettingsStore);
    }

    protected override TraceTagger GetTraceTagger(IDateProvider dateProvider, IProcessConfigurationProvider processConfigurationProvider)
    {
      var traceTagger = new TraceTagger(dateProvider, Logger, 1800);
      traceTagger.AddTagPairSource(new SystemTagPairSource(processConfigurationProvider));
      traceTagger.AddTagPairSource(new AzureAppServiceMetadataService());
      return traceTagger;
    }
  }
}
