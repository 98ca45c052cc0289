// Stand-in for BepInEx, the plugin loader (not to be had here): the plugin attribute, the plugin's config
// file, its log and the threading helper. The config file is real: Bind reads and writes it, Reload re-reads it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Name and Version are dropped in this stub, while BepInEx keeps both on the attribute as
        /// properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;

        public string GUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() =>
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));

        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Here the config folder follows the current working directory at each read, while in
        /// BepInEx it is the loader's own config folder, fixed at startup.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new AtOnce();

        // No Unity main loop here to marshal onto: each call runs at once on the calling thread.
        private class AtOnce : ISynchronizeInvoke
        {
            public bool InvokeRequired => false;

            /// <summary>
            /// Runs the delegate before returning and gives null rather than a result to wait on,
            /// while BepInEx queues the call for Unity's main thread.
            /// </summary>
            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                method.DynamicInvoke(args);
                return null;
            }

            public object EndInvoke(IAsyncResult result) => null;

            public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogDebug(object data) => Console.WriteLine($"[Debug  :{_sourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error  :{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _loaded; // what the file held when the plugin started

        public ConfigFile(string path)
        {
            _path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            _loaded = Read();
        }

        // The value the file holds, else the default; the file is written with the new entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            _entries.Add(entry);
            if (_loaded.TryGetValue((section, key), out string text))
                entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        // Sets each entry to the value the file holds now; a value that can't be read throws.
        public void Reload()
        {
            var values = Read();
            foreach (ConfigEntryBase entry in _entries)
                if (values.TryGetValue((entry.Section, entry.Key), out string text))
                    entry.SetSerializedValue(text);
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    lines.AddRange(entry.Description.Description.Split('\n').Select(line => "## " + line));
                    lines.Add($"{entry.Key} = {entry.GetSerializedValue()}");
                }
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(_path))
                return values;
            string section = "";
            foreach (string line in File.ReadAllLines(_path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) : base(section, key, description) =>
            Value = defaultValue;

        public event EventHandler SettingChanged;

        // Kept inside the acceptable values; SettingChanged is raised when the value changes.
        public T Value
        {
            get => _value;
            set
            {
                value = (T)(Description.AcceptableValues?.Clamp(value) ?? value);
                if (Equals(value, _value))
                    return;
                // Setting a value doesn't write the file here, so only Bind and Save write. In
                // BepInEx, SaveOnConfigSet is on by default, and each change is saved.
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override string GetSerializedValue() => Convert.ToString(_value, CultureInfo.InvariantCulture);

        /// <summary>
        /// A value that can't be converted throws here, while BepInEx's SetSerializedValue logs a
        /// warning and keeps the old value.
        /// </summary>
        public override void SetSerializedValue(string value) =>
            Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), value, true) : Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _minValue, _maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        public override object Clamp(object value) =>
            _minValue.CompareTo(value) > 0 ? _minValue : _maxValue.CompareTo(value) < 0 ? _maxValue : value;
    }
}
