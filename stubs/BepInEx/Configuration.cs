// Small working replacement of BepInEx's configuration: real .cfg text files ("[Section]", "Key = value",
// "#" comment lines), read at Bind and written at Bind and Save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are stored unchecked here, whereas BepInEx's ConfigDefinition throws an
        /// ArgumentException for names holding characters such as '=', '[', ']' or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        /// <summary>
        /// The tags argument is dropped here; BepInEx's ConfigDescription keeps them in its Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract partial class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// An empty or null list is accepted here and only fails later in Clamp; BepInEx's
        /// AcceptableValueList throws in its constructor for either.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check that minValue is below maxValue here; BepInEx's AcceptableValueRange throws an
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract partial class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() =>
            BoxedValue is Vector3 v ? Vector3Text(v) : BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = Parse(value.Trim(), SettingType); }
            catch (Exception) { Console.WriteLine($"[Warning:     Config] {Definition}: value \"{value}\" can't be read, default kept"); }
        }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Vector3))
            {
                float[] f = text.Trim('{', '}', ' ').Split(',').Select(p => float.Parse(p.Split(':').Last().Trim(' ', '"'), CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(f[0], f[1], f[2]);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        static string Vector3Text(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "{{\"x\":{0},\"y\":{1},\"z\":{2}}}", v.x, v.y, v.z);
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Changed();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public partial class ConfigFile : Dictionary<ConfigDefinition, ConfigEntryBase>
    {
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                if (TryGetValue(def, out var entry)) entry.SetSerializedValue(text);
                else orphans[def] = text;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            this[def] = entry;
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (orphans.TryGetValue(def, out string text)) { entry.SetSerializedValue(text); orphans.Remove(def); }
            SaveOnConfigSet = save;
            Changed();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = TryGetValue(new ConfigDefinition(section, key), out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        internal void Changed() { if (SaveOnConfigSet) Save(); }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
                sb.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            var all = Values.Select(e => (e.Definition, (ConfigEntryBase)e, (string)null))
                .Concat(orphans.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
            foreach (var group in all.GroupBy(e => e.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var (def, entry, text) in group)
                {
                    if (entry != null)
                    {
                        foreach (string l in entry.Description.Description.Split('\n')) if (l.Length > 0) sb.Append("## ").Append(l).Append('\n');
                        sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture)).Append('\n');
                        if (entry.Description.AcceptableValues != null) sb.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        else if (entry.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                    }
                    sb.Append(def.Key).Append(" = ").Append(entry != null ? entry.GetSerializedValue() : text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
