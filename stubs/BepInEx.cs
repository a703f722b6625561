// Stand-in for the BepInEx mod loader, which only the game install ships. It holds just the members
// that the plugin, its start program and its tests call: plugin metadata, a logger that writes to the
// console, the loaded-plugin table and a settings file that is really read and written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>What the loader knows of one loaded plugin.</summary>
    public sealed class PluginInfo
    {
        public BepInPlugin Metadata;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // The loader names the log after the plugin and keeps its settings in BepInEx/config/<GUID>.cfg
            // under the working folder.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plugins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public sealed class AcceptableValueRange<T> where T : IComparable
    {
        private readonly T _minValue, _maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        // Save writes this line above the setting so the player sees the range in the file.
        public override string ToString() =>
            FormattableString.Invariant($"# Acceptable value range: From {_minValue} to {_maxValue}");
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, object acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public object AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, defaultValue, description)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// Setting Value here only stores it, unlike BepInEx, whose setter clamps the value to the
        /// entry's acceptable values and raises SettingChanged; AcceptableValueRange here has no
        /// clamping of its own.
        /// </summary>
        public T Value { get; set; }
        internal override object BoxedValue => Value;
    }

    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>Lines read from the file that no Bind has claimed; Save writes them back as they were.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0)
                    OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding a section and key that is already bound adds a second entry here, unlike
        /// BepInEx, which hands back the entry already bound; this Bind also never saves the file,
        /// which BepInEx does while SaveOnConfigSet is on.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var definition = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T>(definition, defaultValue, description);
            if (OrphanedEntries.Remove(definition, out string saved))
            {
                // A saved value that does not parse as T leaves the default in place.
                try { entry.Value = (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException || e is OverflowException) { }
            }
            _entries.Add(entry);
            return entry;
        }

        public void Save()
        {
            var lines = _entries.Select(e => (e.Definition, Text: Describe(e)))
                .Concat(OrphanedEntries.Select(o => (o.Key, Text: $"{o.Key.Key} = {o.Value}")));
            using var writer = new StringWriter(CultureInfo.InvariantCulture);
            foreach (var section in lines.GroupBy(l => l.Item1.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                writer.WriteLine();
                foreach (var l in section)
                {
                    writer.WriteLine(l.Text);
                    writer.WriteLine();
                }
            }
            string dir = Path.GetDirectoryName(Path.GetFullPath(_path));
            Directory.CreateDirectory(dir);
            File.WriteAllText(_path, writer.ToString());
        }

        private static string Describe(ConfigEntryBase e)
        {
            var text = e.Description.Description.Split('\n').Select(d => "## " + d).ToList();
            text.Add("# Default value: " + Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture));
            if (e.Description.AcceptableValues != null) text.Add(e.Description.AcceptableValues.ToString());
            text.Add($"{e.Definition.Key} = {Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)}");
            return string.Join(Environment.NewLine, text);
        }
    }
}
