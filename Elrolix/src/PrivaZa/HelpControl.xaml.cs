/*
 * A WPF help panel that checks the health of a profiling agent setup, manages diagnostics logging
 * sessions and runs a profiler test. Initialize must run first: it stores the settings store,
 * connector and configuration, builds the session manager, and creates one shared StringLogger
 * whose TextLogged event mirrors its text into the output pane. Long work such as status checks,
 * session commands and the profiler test runs on thread-pool tasks. Results reach the controls
 * either through Dispatcher.BeginInvoke or through continuations scheduled on the UI
 * synchronization context. The session grid is disabled while a command or live session runs and
 * is reloaded when it ends.
 */
namespace PrivaZa
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.IO;
    using System.Linq;
    using System.Media;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    using Mindscape.SyroRia.Common;
    using Mindscape.SyroRia.Common.Agent;
    using Mindscape.SyroRia.Common.Cli;
    using Mindscape.SyroRia.Common.Diagnostics;
    using Mindscape.SyroRia.Common.Diagnostics.Commands;
    using Mindscape.SyroRia.Common.Diagnostics.Log;
    using Mindscape.SyroRia.Common.Model;
    using Mindscape.SyroRia.Common.ProfilerConfiguration;
    using Mindscape.SyroRia.Common.Providers;

    /// <inheritdoc cref="System.Windows.Controls.UserControl" />
    /// <summary>
    /// Interaction logic for HelpControl.xaml
    /// </summary>
    public partial class HelpControl
    {
        /// <summary>
        /// Indicator fill colours for the pending, passed and failed state of each check; every
        /// update wraps one in a new SolidColorBrush.
        /// </summary>
        private readonly Color _initialStateColor = (Color)ColorConverter.ConvertFromString("#158FEF");
        private readonly Color _goodStateColor = (Color)ColorConverter.ConvertFromString("#1CC526");
        private readonly Color _badStateColor = (Color)ColorConverter.ConvertFromString("#F73415");

        /// <summary>
        /// All of these except _currentSessionCommand are set only by Initialize and stay null
        /// until it runs.
        /// </summary>
        private IAgentSettingsStore _agentSettingsStore;
        private LoggingSessionManager _loggingSessionManager;
        /// <summary>
        /// Holds the live diagnostics session; null means none is running, which is how the session
        /// button chooses between starting and completing.
        /// </summary>
        private LogCommand _currentSessionCommand;
        /// <summary>
        /// Shared by the live session, upload, delete and profiler-test commands, so all their
        /// messages end up in the same output pane.
        /// </summary>
        private StringLogger _outputLogger;
        private AgentConnector _agentConnector;
        private IAgentConfiguration _agentConfiguration;

        /// <summary>
        /// Initializes a new instance of the <see cref="HelpControl"/> class.
        /// </summary>
        public HelpControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Initialize the control.
        /// </summary>
        /// <param name="agentSettingsStore">The agent settings.</param>
        /// <param name="agentConnector">The syroria connector.</param>
        /// <param name="agentConfiguration">The syroria configuration.</param>
        public void Initialize(IAgentSettingsStore agentSettingsStore, AgentConnector agentConnector, IAgentConfiguration agentConfiguration)
        {
            _agentSettingsStore = agentSettingsStore;
            _agentConfiguration = agentConfiguration;
            _loggingSessionManager = new LoggingSessionManager(agentSettingsStore, agentConfiguration, false);
            _agentConnector = agentConnector;

            _outputLogger = new StringLogger();
            // The handler passes sender.ToString() and replaces the whole pane text rather than
            // appending, so the pane shows the logger's accumulated text, the same ToString that
            // RunProfilerDataTest reads from its own loggers.
            _outputLogger.TextLogged += (sender, args) =>
                {
                    this.UpdateLogText(sender.ToString());
                };
        }

        private void UpdateLogText(string logText)
        {
            // TextLogged can be raised from the pool threads that run commands, so the update is
            // queued on the control's dispatcher. ScrollToBottom keeps the newest output in view.
            this.SessionOutputTextBlock.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.SessionOutputTextBlock.Text = logText;
                    this.LogScroller.ScrollToBottom();
                }));
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // RunStatusChecks returns as soon as its work is queued, so the session list loads
            // while the checks are still running.
            this.RunStatusChecks();
            this.ListSessions();
        }

        private void ListSessions()
        {
            // Loaded can fire before Initialize has supplied the manager; the grid then stays
            // empty until a later refresh.
            if (_loggingSessionManager == null)
            {
                return;
            }

            var sessions = _loggingSessionManager.ListSessions();
            this.SessionsDataGrid.ItemsSource = sessions;
        }

        private void RunStatusChecks()
        {
            // Disabling both buttons prevents an overlapping run. The test button is enabled again
            // only from inside the task, after every result has been posted.
            this.RunStatusChecksButton.IsEnabled = false;
            this.TestProfilerButton.IsEnabled = false;

            // Each of the six indicators returns to the pending colour and each label to a
            // checking message before the background run starts.
            this.AgentStatusIndicator.Fill = new SolidColorBrush(this._initialStateColor);
            this.ApiStatusIndicator.Fill = new SolidColorBrush(_initialStateColor);
            this.ApiKeyStatusIndicator.Fill = new SolidColorBrush(_initialStateColor);
            this.ProfilingStatusIndicator.Fill = new SolidColorBrush(_initialStateColor);
            this.ProfilerX32Indicator.Fill = new SolidColorBrush(_initialStateColor);
            this.ProfilerX64Indicator.Fill = new SolidColorBrush(_initialStateColor);

            this.AgentStatusLabel.Content = "Checking connection to the SyroRia...";
            this.ApiStatusLabel.Content = "Checking connection to the Elrolix API...";
            this.ApiKeyStatusLabel.Content = "Checking your API key...";
            this.ProfilerX32Label.Content = "Locating 32bit Profiler files...";
            this.ProfilerX64Label.Content = "Locating 64bit Profiler files...";
            // The status checks never update this label; only the profiler test result in
            // TestProfilerButton_Click replaces it.
            this.ProfilingStatusLabel.Content = "Check the Elrolix Profiler status by running the profiler test once other checks have passed.";

            // The continuation is scheduled on the UI context captured here, on the calling
            // thread. It runs once the task ends in any state and enables the check button again.
            Task.Run(() =>
            {
                // Runs on a pool thread, so every control update below is posted through that
                // control's dispatcher instead of being set directly.
                var result = AgentStatus.RunStatusChecks(_agentConnector, _agentSettingsStore, false);

                this.ProfilerX32Indicator.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.ProfilerX32Indicator.Fill = new SolidColorBrush(result.ProfilerX86Found ? this._goodStateColor : this._badStateColor);
                    }));
                this.ProfilerX32Label.Dispatcher.BeginInvoke(new Action(() => { this.ProfilerX32Label.Content = result.ProfilerX86StatusMessage; }));

                this.ProfilerX64Indicator.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.ProfilerX64Indicator.Fill = new SolidColorBrush(result.ProfilerX64Found ? this._goodStateColor : this._badStateColor);
                    }));
                this.ProfilerX64Label.Dispatcher.BeginInvoke(new Action(() => { this.ProfilerX64Label.Content = result.ProfilerX64StatusMessage; }));

                this.AgentStatusIndicator.Dispatcher.BeginInvoke(
                    new Action(() =>
                        {
                            this.AgentStatusIndicator.Fill = new SolidColorBrush(result.AgentConnected ? this._goodStateColor : this._badStateColor);
                        }));
                this.AgentStatusLabel.Dispatcher.BeginInvoke(new Action(() => { this.AgentStatusLabel.Content = result.AgentStatusMessage; }));

                this.ApiStatusIndicator.Dispatcher.BeginInvoke(
                    new Action(() =>
                        {
                            this.ApiStatusIndicator.Fill = new SolidColorBrush(result.ApiConnected ? this._goodStateColor : this._badStateColor);
                        }));
                this.ApiStatusLabel.Dispatcher.BeginInvoke(new Action(() => { this.ApiStatusLabel.Content = result.ApiStatusMessage; }));

                this.ApiKeyStatusIndicator.Dispatcher.BeginInvoke(
                    new Action(() =>
                        {
                            this.ApiKeyStatusIndicator.Fill = new SolidColorBrush(result.ApiKeyValid ? this._goodStateColor : this._badStateColor);
                        }));
                this.ApiKeyStatusLabel.Dispatcher.BeginInvoke(
                    new Action(() => { this.ApiKeyStatusLabel.Content = result.ApiKeyStatusMessage; }));

                // Queued after all the result updates, so the profiler test becomes available only
                // once the checks have returned.
                this.TestProfilerButton.Dispatcher.BeginInvoke(new Action(() => { this.TestProfilerButton.IsEnabled = true; }));
            }).ContinueWith(task => this.RunStatusChecksButton.IsEnabled = true, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void DiagnosticsSessionButton_Click(object sender, RoutedEventArgs e)
        {
            // A non-null command means a session is live, so the same button either ends it or
            // starts a new one.
            if (_currentSessionCommand != null)
            {
                this.CompleteDiagnosticsSession();
            }
            else
            {
                this.StartDiagnosticsSession();
            }
        }

        /// <summary>
        /// Start a new diagnostics session.
        /// </summary>
        public void StartDiagnosticsSession()
        {
            // Execute runs on a pool thread. The command instance is kept so that
            // CompleteDiagnosticsSession calls Complete on the same object.
            _currentSessionCommand = new LogCommand(_loggingSessionManager, TimeSpan.Zero, _outputLogger);
            Task.Run(() => _currentSessionCommand.Execute());
            this.LogOutputLabel.Visibility = Visibility.Visible;
            this.DiagnosticsSessionButton.Content = "Complete diagnostics session";
            // While a session is live the grid is disabled, so no upload, delete or view can act
            // on sessions in the meantime.
            this.SessionsDataGrid.IsEnabled = false;
        }

        /// <summary>
        /// Complete the diagnostics session.
        /// </summary>
        public void CompleteDiagnosticsSession()
        {
            // Precondition: a session must be running. The click handler calls this only when
            // _currentSessionCommand is set. Clearing the field puts the button back in start
            // mode, and the grid is then enabled and reloaded.
            _currentSessionCommand.Complete();
            _currentSessionCommand = null;
            this.DiagnosticsSessionButton.Content = "Start diagnostics session";

            this.SessionsDataGrid.IsEnabled = true;
            this.ListSessions();
        }

        private void UploadSession(object sender, RoutedEventArgs e)
        {
            // The row's SessionDetail comes in as the button's DataContext. Any other value leaves
            // the handler without doing anything.
            var dataContext = ((Button)sender).DataContext as SessionDetail;
            if (dataContext == null)
            {
                return;
            }

            this.LogOutputLabel.Visibility = Visibility.Visible;
            this.SessionsDataGrid.IsEnabled = false;

            // The command works on the session id taken from the clicked row and writes its
            // progress to the shared output logger.
            var uploadSession = new UploadSessionCommand(_loggingSessionManager, dataContext.SessionId, _outputLogger);

            // The continuation runs on the UI context whatever the upload's outcome. It enables
            // the grid again and reloads it, so the list reflects the upload.
            Task.Run(() => uploadSession.Execute()).ContinueWith(task =>
                {
                    this.SessionsDataGrid.IsEnabled = true;
                    this.ListSessions();
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void DeleteSession(object sender, RoutedEventArgs e)
        {
            var dataContext = ((Button)sender).DataContext as SessionDetail;
            if (dataContext == null)
            {
                return;
            }

            this.LogOutputLabel.Visibility = Visibility.Visible;
            this.SessionsDataGrid.IsEnabled = false;

            // Same flow as UploadSession. The grid is reloaded after the delete, so the removed
            // row disappears.
            var deleteSession = new DeleteSessionCommand(_loggingSessionManager, dataContext.SessionId, _outputLogger);

            Task.Run(() => deleteSession.Execute()).ContinueWith(
                task =>
                    {
                        this.SessionsDataGrid.IsEnabled = true;
                        this.ListSessions();
                    }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ViewSession(object sender, RoutedEventArgs e)
        {
            var dataContext = ((Button)sender).DataContext as SessionDetail;
            if (dataContext == null)
            {
                return;
            }

            // A session directory takes precedence over a package. When neither is set, nothing
            // opens. The full path is passed to Explorer as its argument.
            if (dataContext.SessionDirectory != null)
            {
                System.Diagnostics.Process.Start("explorer.exe", dataContext.SessionDirectory.FullName);
            }
            else if (dataContext.SessionPackage != null)
            {
                System.Diagnostics.Process.Start("explorer.exe", dataContext.SessionPackage.FullName);
            }
        }

        private void RunStatusChecksButton_Click(object sender, RoutedEventArgs e)
        {
            this.RunStatusChecks();
        }

        private void TestProfilerButton_Click(object sender, RoutedEventArgs e)
        {
            this.LogOutputLabel.Visibility = Visibility.Visible;
            this.TestProfilerButton.IsEnabled = false;

            // Null means the test tool was not found. The user is told, the button is enabled
            // again, and no test runs.
            var processPath = FindCliTool();

            // The host window becomes the owner of both message boxes. Its value is named result,
            // but it is not a test outcome.
            var result = Window.GetWindow(this);

            if (processPath == null)
            {
                MessageBox.Show(result, "Failed start the profiler test as the test application was not found.", "Test failed");
                this.TestProfilerButton.IsEnabled = true;
                return;
            }

            var choice = MessageBox.Show(result, "Running a profiler test will execute a sample application in order to test if the Elrolix profiler is registered and sending data.\n\nThis will result in test data being sent to your Elrolix application.", "Run test?", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (choice == MessageBoxResult.Yes)
            {
                // RunProfilerDataTest waits for the test process to exit, so it runs on a pool
                // thread. The continuation on the UI context enables the button again and shows
                // the Boolean outcome on the profiling indicator and label.
                Task.Run(()=>RunProfilerDataTest(processPath, "-test")).ContinueWith(
                    task =>
                        {
                            this.TestProfilerButton.IsEnabled = true;

                            var taskResult = task.Result;

                            this.ProfilingStatusIndicator.Fill = new SolidColorBrush(taskResult ? this._goodStateColor : _badStateColor);
                            this.ProfilingStatusLabel.Content = "The Elrolix Profiler test " + (taskResult ? "succeeded. Please check your Elrolix app for the test data." : "failed.");
                        }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            else
            {
                this.TestProfilerButton.IsEnabled = true;
            }
        }

        private string FindCliTool()
        {
            // There is a single candidate location. FirstOrDefault(File.Exists) returns the first
            // path that exists on disk, or null when none does.
            var candidatePaths = new List<string>
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\Elrolix\\SyroRia\\rgc.exe"
                };

            return candidatePaths.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Returns true only if both tailed logs show the test process: the profiler debug log must
        /// report the attach, and the agent trace log must record both the start and the end of
        /// that process id.
        /// </summary>
        private bool RunProfilerDataTest(string processFileName, string processArguments)
        {
            _outputLogger.WriteLine("Running profiler test.");

            // Get the agent version
            var agentVersion = AgentStatus.GetAgentVersionOrFallback(_agentConnector);

            // Use the latest discovery method because of the bootstrapping
            var profilerLocator = new ProfilerLocator(agentVersion, false);

            // Run a test process
            // Create start info for a test process with appropriate environment variables.
            var startInfo = new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = processFileName,
                                    Arguments = processArguments,
                                    UseShellExecute = false,
                                    CreateNoWindow = true,
                                    LoadUserProfile = false, 
                                };

            // COR_ENABLE_PROFILING=1 together with the COR_PROFILER class id makes the CLR load a
            // profiler into the test process. COR_PROFILER_PATH_32 points it at the 32-bit DLL
            // found by the locator. The compatibility setting allows a profiler built for the
            // older profiling API to load into a newer runtime.
            startInfo.EnvironmentVariables["PROTON_DEBUG_LOGLEVEL"] = "Verbose";
            startInfo.EnvironmentVariables["COR_PROFILER"] = "{e2338988-38cc-48cd-a6b6-b441c31f34f1}";
            startInfo.EnvironmentVariables["COR_ENABLE_PROFILING"] = "1";
            startInfo.EnvironmentVariables["COMPLUS_ProfAPI_ProfilerCompatibilitySetting"] = "EnableV2Profiler";
            startInfo.EnvironmentVariables["COR_PROFILER_PATH_32"] = profilerLocator.DiscoverLatestProfilerX86DllPath(false, false);
            startInfo.EnvironmentVariables["PROTON_STARTUP_PERIOD"] = "0";
            startInfo.EnvironmentVariables["PROTON_USE_MULTICAST"] = "1";

            // Begin tailing the agent logs in order to find our log trace for the test process.
            var agentLoggerOutput = new StringLogger();

            // Two tails run on pool threads until Complete is called: one reads the profiler debug
            // log and one reads the agent trace. Each writes into its own StringLogger, so their
            // text can be searched separately afterwards.
            var debugTail = new ProfilerTailCommand(agentLoggerOutput, _agentConfiguration);
            Task.Run(() => debugTail.Execute());

            var agentTraceOutput = new StringLogger();

            var traceTail = new AgentTailCommand(NetworkTransmissionMode.Invalid, false, false, agentTraceOutput, _agentConfiguration);
            Task.Run(() => traceTail.Execute());

            // The tailer will start seeking to the end.
            System.Threading.Thread.Sleep(500);

            // Now run the test process
            var testProcess = System.Diagnostics.Process.Start(startInfo);

            // Process.Start returns null when no new process was started. The test is then
            // reported as failed.
            if (testProcess == null)
            {
                _outputLogger.WriteLine("Failed to start the test process.");
                return false;
            }

            // Find its id
            var testProcessId = testProcess.Id;
            // The id and the name are captured here because both are used later to match lines in
            // the tailed logs.
            var testProcessName = testProcess.ProcessName;

            // And wait for it to exit
            testProcess.WaitForExit();

            _outputLogger.WriteLine(string.Format("Process {0} exited with code {1}.", testProcessName, testProcess.ExitCode));

            // The tails stop only after the process has exited, which gives the trace tail a
            // chance to capture the process-ended line.
            debugTail.Complete();
            traceTail.Complete();

            // Analyse log content
            var agentDebugOutputResult = agentLoggerOutput.ToString();
            var agentTraceOutputResult = agentTraceOutput.ToString();

            // Log content valid values check
            var debugLogHasProfilerAttach = agentDebugOutputResult.Length > 0 && agentDebugOutputResult.Contains("[Init] Attached to process " + testProcess.ProcessName);
            // For example, a test process with id 4120 requires the trace output to contain both
            // "[4120:0] Process started" and "[4120:0] Process ended". A start without an end
            // counts as a failed capture.
            var traceLogHasProfilerAttach = agentTraceOutputResult.Length > 0 && agentTraceOutputResult.Contains(string.Format("[{0}:0] Process started", testProcessId)) && agentTraceOutputResult.Contains(string.Format("[{0}:0] Process ended", testProcessId));

            _outputLogger.WriteLine("Profiler test completed.");
            // The two findings are reported separately, so the output shows whether registration,
            // capture, or both failed.
            _outputLogger.WriteLine(debugLogHasProfilerAttach ? "The Elrolix Profiler is registered correctly." : "The Elrolix Profiler failed to initialise and may not be registered.");
            _outputLogger.WriteLine(traceLogHasProfilerAttach ? "The Elrolix Profiler captured the test process." : "The Elrolix Profiler failed to capture the test process.");

            // Both checks must pass. An attach without a traced start and end, or the reverse,
            // returns false.
            return debugLogHasProfilerAttach && traceLogHasProfilerAttach;
        }
    }
}
