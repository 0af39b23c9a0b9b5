/*
 * Rebuilds a folder of per-application blacklist files from an agent settings response. UpdateAll
 * holds a lock, so concurrent calls cannot interleave. Each call first deletes every file in the
 * root folder, then writes one "<sanitized key>.txt" per application. Each file holds that
 * application's entries joined by newlines. The folder is created at the first write if it is
 * missing. The first failing write is logged and makes UpdateAll return false; files already
 * written stay, and the remaining applications are skipped.
 */
using System;
using System.IO;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.ProfilerConfiguration;
using Mindscape.SyroRia.Model;

namespace Mindscape.SyroRia.Services
{
    public class BlacklistManagementService : IBlacklistManagementService
    {
        private readonly string _rootLocation;
        private readonly ILogger _logger;

        private readonly object _syncLock = new object();

        public BlacklistManagementService(string rootLocation, ILogger logger)
        {
            _rootLocation = rootLocation;
            _logger = logger;
        }

        public bool UpdateAll(AgentSettingsResponse agentSettings)
        {
            lock (_syncLock)
            {
                // Clearing first means an application missing from the new settings loses its
                // file, but a file whose delete fails stays in place.
                ClearBlacklistFolder();

                foreach (var appSetting in agentSettings.ApplicationSettings)
                {
                    try
                    {
                        // Two keys that sanitize to the same name write the same file, and the
                        // later one wins.
                        var safeFileName = ApiKeySanitizer.Sanitize(appSetting.Key);
                        var blacklist = appSetting.Value.Blacklist;

                        // We don't end the file with a new line as this doubles the set count
                        var blacklistContent = String.Join("\n", blacklist);

                        SaveFile(safeFileName + ".txt", blacklistContent);
                    }
                    catch (Exception ex)
                    {
                        // The key and blacklist are stored on the exception so the logged report
                        // shows which application failed.
                        ex.Data["ApiKey"] = appSetting.Key;
                        ex.Data["Blacklist"] = appSetting.Value.Blacklist;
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
            // The existence check runs on every save, so a folder removed between writes is
            // created again.
            var folder = EnsureBlacklistFolderExists();
            var location = Path.Combine(folder.FullName, fileName);

            File.WriteAllText(location, fileContent);
        }

        private DirectoryInfo EnsureBlacklistFolderExists()
        {
            var blacklistFolder = GetBlacklistFolder();
            if (!blacklistFolder.Exists)
            {
                blacklistFolder.Create();
                // Refresh updates the cached Exists state after Create.
                blacklistFolder.Refresh();
            }

            return blacklistFolder;
        }

        private void ClearBlacklistFolder()
        {
            var blacklistFolder = GetBlacklistFolder();
            if (blacklistFolder.Exists)
            {
                foreach (var file in blacklistFolder.GetFiles())
                {
                    // Each delete is wrapped separately, so one file that cannot be deleted does
                    // not stop the others from being removed.
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private DirectoryInfo GetBlacklistFolder()
        {
            // A new DirectoryInfo is built on each call, so Exists reflects the disk at that
            // moment, not a cached state.
            return new DirectoryInfo(_rootLocation);
        }
    }
}
