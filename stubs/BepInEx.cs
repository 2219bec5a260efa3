// Stand-in for BepInEx (the mod loader can't be had here): only the members the plug-in calls.
// ConfigFile really binds entries to a .cfg file on disk ([Section] / Key = Value lines), reads
// stored values back and saves; ManualLogSource writes its lines to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config; the host sets it before it creates a plug-in.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // A class without the BepInPlugin attribute falls back to its type name here; BepInEx
            // refuses to create such a plug-in and throws.
            string guid = info != null ? info.GUID : GetType().Name;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>Every line logged, so a host can show or check what was said.</summary>
        public static event Action<string, string> Logged;

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + data;
            Console.WriteLine(line);
            Logged?.Invoke(level, line);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }

        internal string Serialize()
        {
            return Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        }

        internal void Deserialize(string text)
        {
            // A value that does not parse is dropped silently here, whereas BepInEx also logs a
            // warning naming the setting.
            try
            {
                Type t = SettingType;
                BoxedValue = t.IsEnum ? Enum.Parse(t, text.Trim(), true)
                    : t == typeof(string) ? text
                    : Convert.ChangeType(text.Trim(), t, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // A value that does not parse keeps the default, as the loader does.
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            // Every set saves the file here, even one to the same value; BepInEx returns early
            // when the new value equals the old one and saves nothing.
            set
            {
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => _value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file whose entries are not bound yet, by "Section\nKey".</summary>
        private readonly Dictionary<string, string> _orphans = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase e in _entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (_orphans.TryGetValue(section + "\n" + key, out string stored))
            {
                entry.Deserialize(stored);
                _orphans.Remove(section + "\n" + key);
            }
            SaveOnConfigSet = save;
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            // Every value read here goes to the unbound store, so entries that are already bound
            // keep their values; BepInEx's Reload applies the file's values to bound entries.
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _orphans[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Each entry gets only description and default lines; BepInEx also writes a header
            // naming the plug-in and a setting-type line for each entry.
            var sb = new StringBuilder();
            var sections = new SortedDictionary<string, List<ConfigEntryBase>>(StringComparer.Ordinal);
            foreach (ConfigEntryBase e in _entries)
            {
                if (!sections.TryGetValue(e.Section, out var list)) sections[e.Section] = list = new List<ConfigEntryBase>();
                list.Add(e);
            }
            foreach (var pair in sections)
            {
                sb.Append('[').Append(pair.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in pair.Value)
                {
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Default value: ").Append(Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Serialize()).Append("\n\n");
                }
            }
            foreach (var pair in _orphans)
            {
                string[] sk = pair.Key.Split('\n');
                sb.Append('[').Append(sk[0]).Append("]\n").Append(sk[1]).Append(" = ").Append(pair.Value).Append("\n\n");
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>BepInEx's loader, which creates the plug-ins; only the namespace is named by the plug-in.</summary>
    public static class Chainloader { }
}
