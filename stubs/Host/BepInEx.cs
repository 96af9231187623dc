// Stand-in for BepInEx, the loader that hosts the plug-in, which can't be had here: the
// attributes, BaseUnityPlugin, a ConfigFile that reads BepInEx/config/<GUID>.cfg, a logger that
// writes readable lines, and the Chainloader's list of loaded plug-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// What BepInEx does for each plug-in at launch: lists it, then gives it a GameObject, which
        /// runs its Awake. A metadata other than the attribute's may be named, as a host's choice.
        /// </summary>
        public static T Load<T>(BepInPlugin metadata = null) where T : BaseUnityPlugin
        {
            PluginInfo info = new PluginInfo { Metadata = metadata ?? typeof(T).GetCustomAttribute<BepInPlugin>() };
            PluginInfos[info.Metadata.GUID] = info;
            // BepInDependency is not checked in this stub. BepInEx's Chainloader skips a plug-in
            // whose hard dependency is missing.
            T plugin = new GameObject(info.Metadata.Name).AddComponent<T>();
            info.Instance = plugin;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Every line written, for a host to read; also printed while Print is on.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static bool Print;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            // This stub keeps lines in a static list and prints them only while Print is on.
            // BepInEx instead hands them to its log listeners, such as its console and log file.
            Lines.Add(line);
            if (Print) System.Console.WriteLine(line);
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// This stub has no range check. BepInEx's constructor throws when minValue is not lower
        /// than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private T _value;

        public ConfigDescription Description { get; }
        public T DefaultValue { get; }

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            DefaultValue = defaultValue;
            Description = description;
            Value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            set { _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value; }
        }
    }

    /// <summary>Turns a setting's value into the text of the file and back.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// This stub writes a bool as True or False. BepInEx's converter writes true or false.
        /// </summary>
        public static string ConvertToString(object value, Type type) => Convert.ToString(value, CultureInfo.InvariantCulture);

        public static object ConvertToValue(string value, Type type) =>
            type.IsEnum ? Enum.Parse(type, value.Trim(), true) : Convert.ChangeType(value.Trim(), type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// This stub never writes the file. BepInEx's Bind saves the config file, adding a new
        /// setting with its default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            string id = section + "." + key;
            if (_entries.TryGetValue(id, out object known)) return (ConfigEntry<T>)known;
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue, description);
            if (_read.TryGetValue(id, out string text))
            {
                try
                {
                    entry.Value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
                {
                    // BepInEx keeps the default for a value it cannot read.
                }
            }
            _entries[id] = entry;
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(section + "." + key, out object known) ? known as ConfigEntry<T> : null;
            return entry != null;
        }
    }
}
