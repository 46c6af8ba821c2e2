/*
 * Watches the plugin's config file and turns each create, change or rename into a pending reload
 * that Update runs through ReloadConfig a quarter second later. Each new event pushes that
 * deadline back, so a burst of writes leads to one reload. A watcher error rebuilds the watcher,
 * and a failed reload is retried up to five times at half-second intervals.
 */
using System.IO;
using BepInEx;
using UnityEngine;

namespace CameraBasedAutoWalk
{
    public sealed partial class Plugin
    {
        private FileSystemWatcher configWatcher;

        private void StartConfigWatcher()
        {
            configWatcher?.Dispose();
            // SynchronizingObject routes the event handlers through BepInEx's main-thread helper
            // rather than running them on a watcher thread.
            configWatcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                SynchronizingObject = ThreadingHelper.SynchronizingObject,
            };
            configWatcher.Changed += ConfigFileChanged;
            configWatcher.Created += ConfigFileChanged;
            configWatcher.Renamed += ConfigFileChanged;
            configWatcher.Error += ConfigWatchFailed;
            configWatcher.EnableRaisingEvents = true;
            // Queues one reload at once so that edits made while no watcher was running are still
            // picked up.
            QueueConfigReload();
        }

        private void ConfigFileChanged(object sender, FileSystemEventArgs args)
        {
            if (sender == configWatcher) QueueConfigReload();
        }

        private void QueueConfigReload()
        {
            configReloadPending = true;
            configReloadAfter = Time.realtimeSinceStartup + .25f;
            configReloadRetries = 0;
        }

        private void ConfigWatchFailed(object sender, ErrorEventArgs args)
        {
            if (sender != configWatcher) return;
            Logger.LogWarning("Config watcher error; restarting: " + args.GetException().Message);
            StartConfigWatcher();
        }

        private void RetryConfigReload(System.Exception error)
        {
            // Any new file event resets this counter through QueueConfigReload. The sixth
            // consecutive failure gives up until the file changes again.
            if (++configReloadRetries <= 5)
            {
                configReloadPending = true;
                configReloadAfter = Time.realtimeSinceStartup + .5f;
            }
            else Logger.LogWarning("Config reload failed; save again to retry: " + error.Message);
        }
    }
}
