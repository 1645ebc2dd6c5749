// Stand-in for BepInEx, the plug-in loader: the plug-in base class and attribute, the config
// folder, a .cfg file that is really read and written, and a log source printing to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder; the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.GetFullPath("config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; set; }
        internal abstract string DefaultText { get; }
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;
        private readonly T _default;

        internal ConfigEntry(ConfigFile file, T defaultValue) { _file = file; _value = _default = defaultValue; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string Text
        {
            get => Format(_value);
            set => _value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), value.Trim(), true) : Convert.ChangeType(value.Trim(), typeof(T), System.Globalization.CultureInfo.InvariantCulture));
        }
        internal override string DefaultText => Format(_default);
        internal override Type SettingType => typeof(T);
        private static string Format(T v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A .cfg file: [Section] headers, "## description" comments and "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        // Lines read from the file that no Bind has claimed yet, kept so a save does not drop them.
        private readonly List<(string Section, string Key, string Value)> _orphans = new();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    _orphans.Add((section, line.Substring(0, line.IndexOf('=')).Trim(), line.Substring(line.IndexOf('=') + 1).Trim()));
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// In this stub, binding the same section and key twice adds a second entry, because the
        /// stored line was claimed and removed by the first Bind; BepInEx's Bind returns the entry
        /// already bound under that definition.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            int stored = _orphans.FindIndex(o => o.Section == section && o.Key == key);
            if (stored >= 0)
            {
                try { entry.Text = _orphans[stored].Value; }
                catch (Exception) { }   // an unreadable value keeps the default
                _orphans.RemoveAt(stored);
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            var all = _entries.Select(e => (e.Section, e.Key, Value: e.Text, Entry: e))
                .Concat(_orphans.Select(o => (o.Section, o.Key, o.Value, Entry: (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var e in group)
                {
                    if (e.Entry != null)
                    {
                        lines.Add("## " + e.Entry.Description);
                        lines.Add("# Setting type: " + e.Entry.SettingType.Name);
                        lines.Add("# Default value: " + e.Entry.DefaultText);
                    }
                    lines.Add($"{e.Key} = {e.Value}");
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Debug lines are printed only when the host turns them on, as BepInEx's console does.</summary>
        public static bool ShowDebug { get; set; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void LogError(object data) => Write("Error  ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogDebug(object data) { if (ShowDebug) Write("Debug  ", data); }

        private void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}
