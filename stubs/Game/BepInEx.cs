// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, its paths, a console
// log, a real text config file, and a chainloader (driving only) that starts a plug-in assembly.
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

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>Driving only: where the loader's folder is.</summary>
        public static void SetRootPath(string root) => BepInExRootPath = Path.GetFullPath(root);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>() };
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Driving only: each [BepInPlugin] type of the assembly on a GameObject of its own.</summary>
        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            return assembly.GetTypes()
                .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                .Select(type => (BaseUnityPlugin)new GameObject(type.FullName).AddComponent(type))
                .ToList();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);

        /// <summary>
        /// Writes only to the console, while BepInEx hands each entry to its registered log
        /// listeners, such as its console and its disk log.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level}:{sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section { get; set; }
        internal string Key { get; set; }
        internal string Description { get; set; }

        internal abstract string GetSerializedValue();

        /// <summary>Reads a value as the file writes it; one that does not parse is ignored.</summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }

                // Setting a value here only raises SettingChanged; in BepInEx it also raises the
                // file's SettingChanged event and saves the file when SaveOnConfigSet is on, as it
                // is by default.
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string GetSerializedValue() =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public override void SetSerializedValue(string text)
        {
            try
            {
                Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text.Trim(), true) : (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is InvalidCastException)
            {
                Console.WriteLine($"[Config] {Key}: '{text}' is not a {typeof(T).Name}; kept {GetSerializedValue()}");
            }
        }
    }

    // A "[Section]", "## description", "Key = Value" text file.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            ReadFile();
        }

        public string ConfigFilePath { get; }

        // A value already in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A second Bind of the same section and key adds another entry here, whereas BepInEx
            // returns the entry already bound for that definition; unlike BepInEx, binding does
            // not save the file either.
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            ApplyFileValue(entry);
            entries.Add(entry);
            return entry;
        }

        /// <summary>Driving only: the bound entry of that key, or null.</summary>
        public ConfigEntryBase Find(string key) => entries.FirstOrDefault(entry => entry.Key == key);

        public void Reload()
        {
            ReadFile();
            foreach (ConfigEntryBase entry in entries)
            {
                ApplyFileValue(entry);
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using StreamWriter writer = new StreamWriter(ConfigFilePath);
            // Only bound entries are written, so file values whose key was never bound are lost on
            // saving, whereas BepInEx keeps and rewrites such orphaned entries.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    writer.WriteLine();
                    writer.WriteLine($"## {entry.Description}");
                    writer.WriteLine($"{entry.Key} = {entry.GetSerializedValue()}");
                }

                writer.WriteLine();
            }
        }

        private void ApplyFileValue(ConfigEntryBase entry)
        {
            if (fileValues.TryGetValue(entry.Section + "." + entry.Key, out string text))
            {
                entry.SetSerializedValue(text);
            }
        }

        private void ReadFile()
        {
            fileValues.Clear();
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    fileValues[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }
    }
}
