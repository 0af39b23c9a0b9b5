using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Agent;
using Mindscape.SyroRia.Common.Diagnostics;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.SyroRia.Common.Providers;

namespace PrivaZa
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml.
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();

            // Both tabs share one settings store and one connector, so a key saved on the .NET
            // Core tab is what the help tab's status checks read.
            var configuration = App.Configuration;
            var agentSettingsStore = new AgentSettingsStore(new SettingsFileStore(configuration.SettingsDirectoryPath), App.Logger, false);
            var agentConnector = new AgentConnector(configuration.AgentManagementListeningPort, App.Logger);
            var agentVersion = AgentStatus.GetAgentVersionOrFallback(agentConnector);
            var serverConfigurator = new ServerConfigurator(App.Logger, agentSettingsStore, configuration, agentVersion, AzureConfigurationHelper.InAzure);

            DotNetCoreTab.Initialize(agentSettingsStore, agentConnector, configuration, serverConfigurator);
            HelpTab.Initialize(agentSettingsStore, agentConnector, configuration);
        }
    }
}
