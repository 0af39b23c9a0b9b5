/*
 * Manages which .NET Core processes the profiler is registered for. Initialize must be called
 * before the control loads, because loading reads the configurator and the settings store. The
 * combo box offers configurations that are not enabled, and the grid shows enabled ones plus any
 * the settings store marks enabled but the configurator does not. Registering opens
 * ConfigurationWindow, saves the settings, asks the agent to reload them, enables the process
 * through the configurator and then shows the setup instructions. Deregistering disables the
 * process and reloads the lists.
 */
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Agent;
using Mindscape.SyroRia.Common.Diagnostics;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.SyroRia.Common.ProfilerConfiguration.Implementation;
using Mindscape.SyroRia.Common.Utilities;
using Mindscape.Elrolix.APM.Messages.Binary;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PrivaZa
{
    /// <summary>
    /// Interaction logic for DotNetCoreConfigurationControl.xaml.
    /// </summary>
    public partial class DotNetCoreConfigurationControl : UserControl
    {
        private IAgentSettingsStore _agentSettingsStore;
        private AgentConnector _agentConnector;
        private IAgentConfiguration _agentConfiguration;
        private ServerConfigurator _configurator;

        public DotNetCoreConfigurationControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stores the collaborators used by every other method. Nothing here loads data; loading
        /// happens on the Loaded event or through LoadProcessConfiguration.
        /// </summary>
        public void Initialize(IAgentSettingsStore agentSettingsStore, AgentConnector agentConnector,
            IAgentConfiguration agentConfiguration, ServerConfigurator serverConfigurator)
        {
            _agentSettingsStore = agentSettingsStore;
            _agentConfiguration = agentConfiguration;
            _agentConnector = agentConnector;
            _configurator = serverConfigurator;
        }

        /// <summary>
        /// When reload is true, it is passed to the configurator's GetConfigurations so a fresh
        /// list can be requested after a change. It returns without touching the UI when profiling
        /// is unavailable or no list comes back.
        /// </summary>
        public void LoadProcessConfiguration(bool reload = false)
        {
            if (!_configurator.CanProfile(ProcessType.DotNetCore))
            {
                return;
            }

            var configurations = _configurator.GetConfigurations(ProcessType.DotNetCore, reload);
            if (configurations == null)
            {
                return;
            }

            // Only configurations that are not enabled are offered for registration. The path box
            // is cleared so stale text from an earlier pick does not remain.
            ProcessesComboBox.ItemsSource = configurations.Where(c => !c.IsEnabled);
            ProcessPathTextBox.Text = string.Empty;

            var processConfigurations = configurations.Where(c => c.IsEnabled).ToList();

            // Adds store entries whose Enabled equals true and whose Identifier is absent from the
            // enabled list. Example: the configurator reports A enabled and B disabled, and the
            // store has A and C enabled. The combo box shows B, and the grid shows A plus a C
            // built by the provider.
            var unregisteredConfigurations = _agentSettingsStore.GetConfigurations(ProcessType.DotNetCore)
                .Where(c => c.Enabled == true && processConfigurations.All(p => p.Identifier != c.Identifier))
                .Select(c => DotNetCoreConfigurationProvider.CreateConfiguration(c.Identifier, _agentSettingsStore, null));
            processConfigurations.AddRange(unregisteredConfigurations);

            ProcessConfigurationDataGrid.ItemsSource = processConfigurations;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadProcessConfiguration();
        }

        private void ProcessesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The path box is filled from the selection, and registration is allowed only while an
            // item is selected.
            var selectedConfiguration = ((ComboBox) sender).SelectedItem as IProfilerConfiguration;
            if (selectedConfiguration != null)
            {
                ProcessPathTextBox.Text = selectedConfiguration.Name;
            }
            RegisterProcessButton.IsEnabled = selectedConfiguration != null;
        }

        /// <summary>
        /// Picks a .dll from disk as an alternative to choosing a process from the list.
        /// </summary>
        private void FindProcessButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = @"Find a .NET Core assembly",
                Filter = @"Assemblies (*.dll)|*.dll;"
            };
            var result = dialog.ShowDialog();
            if (result == true)
            {
                ProcessPathTextBox.Text = dialog.FileName;
                RegisterProcessButton.IsEnabled = true;
                // Clearing the selection fires ProcessesComboBox_SelectionChanged, which disables
                // the register button. That is why the button state is recomputed from the text
                // afterwards.
                ProcessesComboBox.SelectedItem = null;
            }

            // This also runs when the dialog is cancelled, so the button follows whatever path is
            // already shown. EndsWith here is case-sensitive, so a path ending in ".DLL" leaves
            // the button disabled.
            RegisterProcessButton.IsEnabled = !string.IsNullOrEmpty(ProcessPathTextBox.Text)
                && ProcessPathTextBox.Text.EndsWith(".dll");
        }

        private void RegisterProcessButton_Click(object sender, RoutedEventArgs e)
        {
            var profilerModel = ProcessesComboBox.SelectedItem as IProfilerConfiguration;

            // Select and type in anything
            if (profilerModel == null && !string.IsNullOrEmpty(ProcessPathTextBox.Text))
            {
                var path = System.IO.Path.GetFileName(ProcessPathTextBox.Text);
                profilerModel = new DotNetCoreConfiguration(path, null);
            }

            // Instructions are shown and the lists reloaded only when the toggle succeeded and
            // left the model enabled.
            if (profilerModel != null && ToggleProfiler(profilerModel, ProcessType.DotNetCore))
            {
                if (profilerModel.IsEnabled)
                {
                    ShowConfigurationInstructions(profilerModel);
                    LoadProcessConfiguration(true);
                }
            }
        }

        /// <summary>
        /// Chooses the action from the model's current IsEnabled value and returns whether it
        /// succeeded.
        /// </summary>
        private bool ToggleProfiler(IProfilerConfiguration model, ProcessType processType)
        {
            if (model.IsEnabled)
            {
                return DisableProfiler(model, processType);
            }

            return EnableProfiler(model, processType);
        }

        private bool EnableProfiler(IProfilerConfiguration model, ProcessType processType)
        {
            // If the edit dialog is cancelled, nothing is saved or enabled and false is returned.
            // The settings are stored before Enable runs, so they stay stored even if Enable
            // fails.
            if (ShowEditConfiguration(model, processType))
            {
                var success = _configurator.Enable(processType, model);
                if (!success)
                {
                    var message = $"Failed to enable the Elrolix profiler for {model.Name}.";
                    if (processType == ProcessType.IIS)
                    {
                        message +=
                            "\r\nPlease make sure the application pool is running. Try making a request to the website to ensure it is running and try this action again.";
                    }
                    MessageBox.Show(Window.GetWindow(this), message, "Error");
                }
                else
                {
                    // IsEnabled is set only after the configurator reports success.
                    model.IsEnabled = true;
                }
                return success;
            }
            return false;
        }

        /// <summary>
        /// Shows ConfigurationWindow pre-filled from the model. When the model has no API key, the
        /// store's DefaultApiKey is used. On Save, it writes the values into the model, persists
        /// them to the store and asks the agent to reload its API settings.
        /// </summary>
        private bool ShowEditConfiguration(IProfilerConfiguration model, ProcessType processType)
        {
            var configurationWindow = new ConfigurationWindow();
            configurationWindow.Owner = Window.GetWindow(this);
            configurationWindow.ApiKey = model.ApiKey ?? _agentSettingsStore.DefaultApiKey;
            configurationWindow.StartupPeriod = model.StartupPeriod;
            configurationWindow.ShowDialog();

            if (configurationWindow.DialogResult == true)
            {
                model.ApiKey = configurationWindow.ApiKey;
                model.StartupPeriod = configurationWindow.StartupPeriod;
                _agentSettingsStore.SetConfiguration(processType, model);
                _agentSettingsStore.SaveChanges();

                var reloadResponse = _agentConnector.ReloadApiSettings();
                if (reloadResponse.Success)
                {
                    // The local store is reloaded only when the agent reports success. True is
                    // returned either way, because the settings were already saved.
                    _agentSettingsStore.Reload();
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Mirrors EnableProfiler without a dialog: IsEnabled is cleared only when the configurator
        /// reports success, and otherwise an error box is shown.
        /// </summary>
        private bool DisableProfiler(IProfilerConfiguration model, ProcessType processType)
        {
            var success = _configurator.Disable(processType, model);
            if (!success)
            {
                var message = $"Failed to disable the Elrolix profiler for {model.Name}.";
                if (processType == ProcessType.IIS)
                {
                    message +=
                        "\r\nPlease make sure the application pool is running. Try making a request to the website to ensure it is running and try this action again.";
                }
                MessageBox.Show(Window.GetWindow(this), message, "Error");
            }
            else
            {
                model.IsEnabled = false;
            }
            return success;
        }

        private void ProcessConfigurationDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var model = ProcessConfigurationDataGrid.SelectedItem as DotNetCoreConfiguration;

            // The detail labels and buttons are reset first, so an empty selection, or an item
            // that is not a DotNetCoreConfiguration, leaves a blank, disabled panel.
            AssemblyNameLabel.Content = "[Select an assembly]";
            ProcessStatusLabel.Content = string.Empty;
            ProcessIdLabel.Content = string.Empty;
            ApiKeyLabel.Content = string.Empty;
            SamplingLabel.Content = string.Empty;

            DeregisterButton.IsEnabled = false;
            ShowConfigurationButton.IsEnabled = false;
            EditConfigurationButton.IsEnabled = false;

            if (model != null)
            {
                PopulateDataFromConfiguration(model);
            }
        }

        /// <summary>
        /// Fills the detail panel from the model and enables the three buttons that act on the
        /// selected item.
        /// </summary>
        private void PopulateDataFromConfiguration(DotNetCoreConfiguration model)
        {
            AssemblyNameLabel.Content = model.Identifier;
            ProcessStatusLabel.Content = model.Status;
            ProcessIdLabel.Content = model.ProcessId;
            ApiKeyLabel.Content = model.ApiKey;
            SamplingLabel.Content = model.SamplingSettings.Description;

            DeregisterButton.IsEnabled = true;
            ShowConfigurationButton.IsEnabled = true;
            EditConfigurationButton.IsEnabled = true;
        }

        private void DeregisterButton_Click(object sender, RoutedEventArgs e)
        {
            var model = ProcessConfigurationDataGrid.SelectedItem as IProfilerConfiguration;
            if (model != null)
            {
                // The result of the toggle is not checked, so the notice and the reload follow in
                // every case.
                ToggleProfiler(model, ProcessType.DotNetCore);
                var message = "To stop profiling your application you will need to remove the configured environment variables and restart the process.";
                MessageBox.Show(Window.GetWindow(this), message, "Deregister");
                LoadProcessConfiguration(true);
            }
        }

        private void ShowConfigurationButton_Click(object sender, RoutedEventArgs e)
        {
            var model = ProcessConfigurationDataGrid.SelectedItem as IProfilerConfiguration;
            if (model != null)
            {
                ShowConfigurationInstructions(model);
            }
        }

        /// <summary>
        /// Opens the instructions window for the given configuration. It passes the agent version
        /// from the connector, or a fallback version, so the window can locate the matching
        /// profiler files.
        /// </summary>
        private void ShowConfigurationInstructions(IProfilerConfiguration profilerConfiguration)
        {
            var window = new DotNetCoreInstructionsWindow();
            window.Owner = Window.GetWindow(this);
            var agentVersion = AgentStatus.GetAgentVersionOrFallback(_agentConnector);
            window.ConfigureForProcess(profilerConfiguration, _agentConfiguration, agentVersion);
            window.ShowDialog();
        }

        private void EditConfigurationButton_Click(object sender, RoutedEventArgs e)
        {
            var model = ProcessConfigurationDataGrid.SelectedItem as DotNetCoreConfiguration;
            if (model != null)
            {
                // Only the detail labels are refreshed after a successful edit. The configurator
                // is not called, and the grid is not reloaded.
                var success = ShowEditConfiguration(model, ProcessType.DotNetCore);
                if (success)
                {
                    PopulateDataFromConfiguration(model);
                }
            }
        }
    }
}
