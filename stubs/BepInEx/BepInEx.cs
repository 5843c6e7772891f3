// A small working replacement for BepInEx, the plugin loader, which is not to be had here: the
// plugin attributes, the plugin base with its config file and log, and key shortcuts. Own code,
// written from the plugin's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
            // The version argument is dropped here; BepInEx keeps it as the plugin's Version.
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are ignored here, so nothing checks or orders dependencies as the BepInEx
        /// chainloader does.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // The file is placed under the working directory; BepInEx puts it in its own config
            // folder under the game's root.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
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

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A config file of sections, descriptions as comments and Key = Value lines.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    _read[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A value already in the file wins over the default; the file is written again.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = _read.TryGetValue(section + "." + key, out string text) ? (T)ConfigEntryBase.Parse(typeof(T), text) : defaultValue;
            // Binding the same section and key again adds a second entry, which is written twice;
            // BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, value, configDescription);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            // Only section headers, descriptions and values are written; BepInEx also writes each
            // setting's type and default value as comments.
            var text = new StringBuilder();
            foreach (string section in _entries.Select(e => e.Section).Distinct())
            {
                text.AppendLine($"[{section}]");
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Section == section))
                    text.AppendLine().AppendLine("## " + entry.Description.Description).AppendLine($"{entry.Key} = {entry.GetSerializedValue()}");
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        public void SetSerializedValue(string value) => BoxedValue = Parse(BoxedValue.GetType(), value);

        /// <summary>int, float and bool in the invariant culture, and key shortcuts.</summary>
        internal static object Parse(Type type, string text) =>
            type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T value, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            _value = Clamp(value);
        }

        /// <summary>Held to the acceptable range; setting it saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = Clamp(value);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        /// <summary>
        /// There is no check that the minimum is not above the maximum; BepInEx throws there.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value) =>
            _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
    }

    /// <summary>A key with modifiers, written "F8" or "F8 + LeftShift".</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode _mainKey;
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _mainKey = mainKey;
            _modifiers = modifiers;
        }

        /// <summary>The key pressed in this frame with every modifier held.</summary>
        public bool IsDown() => Input.GetKeyDown(_mainKey) && _modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", new[] { _mainKey }.Concat(_modifiers));

        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] keys = str.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
