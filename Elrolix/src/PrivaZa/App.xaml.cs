/*
 * Starts the application: it loads the agent configuration from the app settings, then builds a
 * file logger from that configuration, writes two startup lines, and logs any exception the UI
 * dispatcher does not handle. Configuration and Logger are static, so other code can read them
 * once the constructor has run.
 */
using Mindscape.SyroRia.Common.Configuration;
using Mindscape.SyroRia.Common.Logging;
using System;
using System.Windows.Input;
using System.Windows.Threading;

namespace PrivaZa
{
    /// <summary>
    /// Interaction logic for App.xaml.
    /// </summary>
    public partial class App
    {
        #region Fields

        /// <summary>
        /// Assigned in the constructor, so it is null until the App instance exists.
        /// </summary>
        public static ILogger Logger;
        public static Mindscape.SyroRia.Common.IAgentConfiguration Configuration;

        #endregion Fields

        #region Constructors

        public App()
        {
            Configuration = ConfigurationFactory.GetAgentConfiguration(System.Configuration.ConfigurationManager.AppSettings, "<configuration-encryption-key>");

            // Runs after Configuration is set, because the logger factory reads the log level,
            // client API key and archive count from it.
            Logger = LoggingProvider.GetDefaultLogger<SimpleFileLogger>(
                logFile => new SimpleFileLogger(logFile, Configuration.LogLevel, Configuration.ElrolixClientApiKey),
                "ConfigurationUtilLogs",
                Configuration.MaxArchivedLogFiles
            );

            Logger.Log("Starting configuration utility.");
            Logger.Log($"Logging level is {Configuration.LogLevel}.");

            this.DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // The exception is only logged. The handler does not set e.Handled, so WPF's default
            // handling still follows.
            Logger.LogException(e.Exception);
        }

        #endregion Constructors

        #region Private methods

        private void ChromeCloseButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Ends the whole process with exit code 0.
            Environment.Exit(0);
        }

        #endregion Private methods
    }
}
