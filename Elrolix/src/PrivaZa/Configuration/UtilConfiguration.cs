/*
 * Reads agent settings from the application's appSettings on every access and falls back to fixed
 * defaults when a key is missing or fails to parse. It also builds storage directory paths under
 * the machine-wide common application data folder.
 */
namespace PrivaZa.Configuration
{
    using Mindscape.SyroRia.Common;
    using Mindscape.SyroRia.Common.Logging;
    using System;
    using System.Configuration;
    using System.IO;

    public class UtilConfiguration : IAgentPathConfiguration
    {
        public LogLevel LogLevel
        {
            get
            {
                LogLevel result;
                // A missing key passes null, which fails to parse and gives Info. Parsing is
                // case-sensitive, so "debug" also gives Info, and a numeric string such as "7"
                // parses even if no level has that value.
                if (Enum.TryParse(ConfigurationManager.AppSettings["LogLevel"], out result))
                {
                    return result;
                }

                return LogLevel.Info;
            }
        }

        public int AgentManagementUdpListeningPort
        {
            get
            {
                // A missing or non-numeric value gives 2790. No range check is made, so "0" or
                // "70000" is returned unchanged.
                if (!int.TryParse(ConfigurationManager.AppSettings["AgentManagementUdpListeningPort"], out int result))
                {
                    return 2790;
                }

                return result;
            }
        }

        public int MaxArchivedLogFiles
        {
            get
            {
                // As with the port, a negative value such as "-1" is returned as it stands.
                if (!int.TryParse(ConfigurationManager.AppSettings["MaxArchivedLogFiles"], out int result))
                {
                    return 10;
                }

                return result;
            }
        }

        public string LogDirectoryPath
        {
            get
            {
                // Only the path is built; the folder is not created.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elrolix", "AgentLogs");
            }
        }

        public string SettingsDirectoryPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elrolix", "AgentSettings");
            }
        }

        public string BlacklistDirectoryPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elrolix", "Blacklist");
            }
        }

        /// <summary>
        /// This is a public, non-readonly field, so any caller can overwrite it.
        /// </summary>
        public string ElrolixClientApiKey = "YOUR_ELROLIX_API_KEY";
    }
}
