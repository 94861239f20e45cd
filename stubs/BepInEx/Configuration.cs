// Stand-in for BepInEx.Configuration: a config file of "Key = value" lines under [Section] headers,
// read when the plug-in starts and written with every bound entry, its description and default;
// values outside an AcceptableValueRange are clamped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        internal override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        internal override string Describe() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        internal string section, key;
        internal ConfigDescription description;
        internal object defaultValue;
        internal abstract object Boxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;
        internal ConfigEntry(ConfigFile file) { _file = file; }
        internal override object Boxed => _value;

        public T Value
        {
            get => _value;
            set
            {
                _value = description.AcceptableValues != null ? (T)description.AcceptableValues.Clamp(value) : value;
                _file.Save();
            }
        }
    }

    public class ConfigFile
    {
        readonly string _path;
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file, by section and key, for entries bound later (or never).</summary>
        readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();

        /// <summary>
        /// saveOnInit is ignored here, so nothing is written until the first Bind or Value set. In
        /// BepInEx, a missing file is saved at once when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(_path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key again adds a second entry and a second line on
            // save, whereas BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this) { section = section, key = key, description = configDescription ?? new ConfigDescription(""), defaultValue = defaultValue };
            T value = defaultValue;
            if (_read.TryGetValue((section, key), out var text))
            {
                try { value = (T)Read(text, typeof(T)); }
                catch (FormatException) { }
            }
            _entries.Add(entry);
            entry.Value = value;
            return entry;
        }

        /// <summary>
        /// Only bool, int and float are parsed. For other types except string, a value read from
        /// the file is cast to T and the InvalidCastException escapes Bind, whereas BepInEx
        /// converts enums and more through its type converters.
        /// </summary>
        static object Read(string text, Type type)
        {
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            return text;
        }

        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal void Save()
        {
            var sb = new StringBuilder();
            var sections = new List<string>();
            foreach (var e in _entries) if (!sections.Contains(e.section)) sections.Add(e.section);
            foreach (var (s, _) in _read.Keys) if (!sections.Contains(s)) sections.Add(s);
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n");
                foreach (var e in _entries)
                {
                    if (e.section != section) continue;
                    sb.Append("\n## ").Append(e.description.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.Boxed.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(Write(e.defaultValue)).Append('\n');
                    if (e.description.AcceptableValues != null) sb.Append(e.description.AcceptableValues.Describe()).Append('\n');
                    sb.Append(e.key).Append(" = ").Append(Write(e.Boxed)).Append('\n');
                }
                // Values for entries not bound (yet) are kept as they were read.
                foreach (var pair in _read)
                    if (pair.Key.Item1 == section && !_entries.Exists(e => e.section == section && e.key == pair.Key.Item2))
                        sb.Append('\n').Append(pair.Key.Item2).Append(" = ").Append(pair.Value).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }
}
