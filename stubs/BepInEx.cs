// Stand-in for BepInEx, the plug-in loader that hosts this mod: the plug-in attribute and base class,
// log sources that print, config files under BepInEx/config in the working folder, and the list of
// loaded plug-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    public class PluginInfo { }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// In this stub the list starts empty and holds only what the host adds, each as an empty
        /// PluginInfo. In BepInEx, the chainloader fills it with the plug-ins it found and loaded.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }
    }

    /// <summary>Reads the file when made, and writes every bound entry back to it on each bind and change.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> savedValues = new();
        private readonly List<(string section, Func<string> text)> entries = new();

        public ConfigFile(string configPath)
        {
            path = Path.GetFullPath(configPath);
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.Contains('=')) savedValues[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call makes a new entry and adds another block to the file, even for a key
            // already bound, whereas BepInEx returns the entry already bound. Saved text is read
            // with Convert.ChangeType, which, unlike BepInEx's TOML converters, cannot read enum
            // values.
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue);
            if (savedValues.TryGetValue((section, key), out var saved)) entry.value = (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture);
            entries.Add((section, () => $"## {description}\n# Setting type: {typeof(T).Name}\n# Default value: {Format(defaultValue)}\n{key} = {Format(entry.Value)}\n"));
            Save();
            Console.WriteLine($"[BepInEx] config {section}.{key} = {Format(entry.Value)} ({path})");
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.section))
            {
                text.Append($"[{group.Key}]\n\n");
                foreach (var entry in group) text.Append(entry.text()).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        private static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        internal T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value)
        {
            this.file = file;
            Definition = definition;
            this.value = value;
        }

        public ConfigDefinition Definition { get; }

        public event EventHandler SettingChanged;

        /// <summary>A new value is saved to the file, then SettingChanged is raised.</summary>
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
