/*
 * Rebuilds a folder of per-API-key blacklist text files from the agent settings store.
 * WriteBlacklistFiles holds a lock and first deletes the files already in the root folder. It then
 * groups every configuration that has a non-empty ApiKey by that key. For each group it merges the
 * user-defined entries with, when live blacklisting is enabled, the enabled live entries, removes
 * duplicates, and writes one newline-joined file named after the sanitized key. The folder is
 * created on the first write, and a failure in any group stops the run with false.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Providers;

namespace Mindscape.SyroRia.Services.Blacklist
{
    public class BlacklistFileWriterService : IBlacklistFileWriter
    {
        private readonly string _rootLocation;
        private readonly ILogger _logger;
        private readonly IAgentSettingsStore _agentSettingsStore;
        /// <summary>
        /// When false, live blacklist entries are left out of every file and only the user-defined
        /// entries are written.
        /// </summary>
        private readonly bool _enableLiveBlacklisting;

        /// <summary>
        /// Makes each full clear-and-write pass run alone, so two callers cannot delete files the
        /// other has just written.
        /// </summary>
        private readonly object _syncLock = new object();

        public BlacklistFileWriterService(string rootLocation, ILogger logger, IAgentSettingsStore agentSettingsStore, bool enableLiveBlacklisting)
        {
            _rootLocation = rootLocation;
            _logger = logger;
            _agentSettingsStore = agentSettingsStore;
            _enableLiveBlacklisting = enableLiveBlacklisting;
        }

        public bool WriteBlacklistFiles()
        {
            lock (_syncLock)
            {
                // Clearing first means a key with no remaining configuration loses its file; a
                // file that cannot be deleted keeps its old content unless it is overwritten
                // below.
                ClearBlacklistFolder();

                var groups = _agentSettingsStore.GetAllConfigurations().Where(pc => !string.IsNullOrEmpty(pc.ApiKey)).GroupBy(pc => pc.ApiKey);

                foreach (var group in groups)
                {
                    try
                    {
                        // Only the sanitized key is used as the file name; the raw key is still
                        // what gets attached to any error.
                        var apiKey = ApiKeySanitizer.Sanitize(group.Key);

                        var blacklistItems = new List<string>();

                        foreach (var configuration in group)
                        {
                            blacklistItems.AddRange(configuration.UserDefinedBlacklist);

                            if (_enableLiveBlacklisting)
                            {
                                foreach (var configurationLiveBlacklist in configuration.LiveBlacklists)
                                {
                                    if (configurationLiveBlacklist.Enabled)
                                    {
                                        // The "L-" prefix separates live entries from user-defined
                                        // ones in the same file; live entries that are not enabled
                                        // are skipped.
                                        blacklistItems.Add("L-" + configurationLiveBlacklist.ClassMethodName);
                                    }
                                }
                            }
                        }

                        // Distinct keeps the first occurrence of each entry in its original order,
                        // so an entry shared by two configurations with the same key is written
                        // once; a group with no entries produces an empty file.
                        var blacklistItemsToWrite = string.Join("\n", blacklistItems.Distinct());
                       
                        SaveFile(apiKey + ".txt", blacklistItemsToWrite);

                    }
                    catch (Exception ex)
                    {
                        // Tags the exception with the failing key for the log. Returning false
                        // skips every later group, while files already written and the cleared
                        // folder stay as they are.
                        ex.Data["ApiKey"] = group.Key;
                        _logger.Log("Failed to persist new blacklist.");
                        _logger.LogException(ex);
                        return false;
                    }
                }
            }
            return true;
        }

        private void SaveFile(string fileName, string fileContent)
        {
            // The folder check runs on every save, so a folder removed between groups is created
            // again.
            File.WriteAllText(Path.Combine(EnsureBlacklistFolderExists().FullName, fileName), fileContent);
        }

        private DirectoryInfo EnsureBlacklistFolderExists()
        {
            var directoryInfo = GetBlacklistFolder();

            if (!directoryInfo.Exists)
            {
                directoryInfo.Create();
                // Refresh reloads the cached directory state after Create, so later reads of this
                // object see the folder as existing.
                directoryInfo.Refresh();
            }

            return directoryInfo;
        }

        private void ClearBlacklistFolder()
        {
            var directoryInfo = GetBlacklistFolder();

            if (directoryInfo.Exists)
            {
                foreach (var fileInfo in directoryInfo.GetFiles())
                {
                    try
                    {
                        fileInfo.Delete();
                    }
                    catch (Exception)
                    {
                        //ignore exceptions when deleting
                    }
                }
            }
        }

        /// <summary>
        /// A new DirectoryInfo is built on each call, so existence is checked against the disk each
        /// time and is not a cached answer.
        /// </summary>
        private DirectoryInfo GetBlacklistFolder()
        {
            return new DirectoryInfo(_rootLocation);
        }
    }
}
