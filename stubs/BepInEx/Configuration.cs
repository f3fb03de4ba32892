// Stand-in for BepInEx's configuration files: entries bound by section and key, kept in a cfg file
// and read back on the next start, clamped to their acceptable range.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            if (File.Exists(path))
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim(); int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && equals > 0) stored[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>
        /// The value kept in the file wins over the default; binding the same key again returns the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries[(section, key)] = entry;
            if (stored.TryGetValue((section, key), out var text)) entry.Load(text);
            Changed(entry);
            return entry;
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);
        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue((key.Section, key.Key), out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }
        internal void Changed(ConfigEntryBase entry)
        {
            stored[(entry.Definition.Section, entry.Definition.Key)] = entry.Text;
            if (SaveOnConfigSet) Save();
        }
        /// <summary>
        /// Writes every entry, bound or only read from the file, by section and key.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            foreach (var section in stored.Keys.GroupBy(k => k.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + section.Key + "]"); lines.Add("");
                foreach (var key in section.OrderBy(k => k.Item2, StringComparer.Ordinal))
                {
                    if (entries.TryGetValue(key, out var entry) && entry.Description != null) lines.Add("## " + entry.Description.Description.Replace("\n", "\n## "));
                    lines.Add(key.Item2 + " = " + stored[key]); lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, lines);
        }
    }

    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description) { Definition = definition; Description = description; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(definition, description)
        {
            this.file = file; value = Clamp(defaultValue);
        }
        public T Value { get => value; set { this.value = Clamp(value); file.Changed(this); } }
        T Clamp(T v) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        /// <summary>
        /// Plain values in invariant culture; anything else as the engine's JSON.
        /// </summary>
        internal override string Text => value is IConvertible c ? c.ToString(CultureInfo.InvariantCulture) : JsonUtility.ToJson(value);
        internal void Load(string text) => value = Clamp((T)(typeof(IConvertible).IsAssignableFrom(typeof(T)) ? Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : JsonUtility.FromJson(text, typeof(T))));
    }
}
