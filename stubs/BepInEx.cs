// Stand-in for BepInEx: plug-in base, logger, .cfg file on disk, main-thread queue.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is ignored here, whereas BepInEx's attribute parses it into a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.GetFullPath($"BepInEx/config/{info.GUID}.cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    // Queues the FileSystemWatcher's events for the main thread's Update.
    public sealed class ThreadingHelper : MonoBehaviour, ISynchronizeInvoke
    {
        private readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        public static ThreadingHelper Instance { get; } = new ThreadingHelper();
        public static ISynchronizeInvoke SynchronizingObject => Instance;
        public bool InvokeRequired => true;

        public IAsyncResult BeginInvoke(Delegate method, object[] args) { queue.Enqueue(() => method.DynamicInvoke(args)); return null; }
        public object EndInvoke(IAsyncResult result) => null;
        public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);

        private void Update()
        {
            while (queue.TryDequeue(out var action)) action();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string name;
        public ManualLogSource(string name) => this.name = name;
        /// <summary>
        /// Messages go straight to the console here, whereas BepInEx's log source hands them to its
        /// registered listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info: {name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning: {name}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error: {name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal object BoxedValue;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting the value here neither raises SettingChanged nor saves the file, unlike BepInEx,
        /// whose setter does both when saving on set is on.
        /// </summary>
        public T Value { get => (T)BoxedValue; set => BoxedValue = value; }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private string[] lines = { };

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (File.Exists(path)) lines = File.ReadAllLines(path);
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            entries.Add(entry);
            Load(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            lines = File.ReadAllLines(ConfigFilePath);
            entries.ForEach(Load);
        }

        public void Save() => File.WriteAllLines(ConfigFilePath, entries.GroupBy(e => e.Section)
            .SelectMany(s => s.Select(e => $"\n# {e.Description}\n{e.Key} = {e.BoxedValue}").Prepend($"\n[{s.Key}]")));

        // The file's value where it has one that parses.
        private void Load(ConfigEntryBase entry)
        {
            var section = "";
            foreach (var pair in lines.Select(line => line.Split('=', 2)))
                if (pair[0].StartsWith("[")) section = pair[0].Trim('[', ']', ' ');
                else if (section == entry.Section && pair[0].Trim() == entry.Key && pair.Length == 2)
                    entry.BoxedValue = (entry.BoxedValue is bool ? (bool.TryParse(pair[1], out var b) ? b : (object)null) : KeyboardShortcut.Parse(pair[1])) ?? entry.BoxedValue;
        }
    }

    public sealed class KeyboardShortcut
    {
        private readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) : this(modifiers.Prepend(mainKey).ToArray()) { }

        private KeyboardShortcut(KeyCode[] keys) => this.keys = keys;

        public bool IsDown() => keys[0] != KeyCode.None && Input.GetKeyDown(keys[0]) && keys.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", keys);

        internal static KeyboardShortcut Parse(string text)
        {
            var keys = text.Split('+').Select(k => Enum.TryParse(k, out KeyCode key) ? key : (KeyCode?)null).ToArray();
            return keys.Contains(null) ? null : new KeyboardShortcut(keys.Cast<KeyCode>().ToArray());
        }
    }
}
