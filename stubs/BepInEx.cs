// Stand-in for BepInEx 5, the host that loads the plug-in: its attributes, Paths, BaseUnityPlugin and the console
// log are plain; its config system (ConfigFile, ConfigEntry, acceptable values) works for real on the .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }

        public string ProcessName { get; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx/config folder; the host sets it.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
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

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + sourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file for keys that no entry is bound to yet.</summary>
        private readonly Dictionary<(string, string), string> unbound;
        private bool loading;

        public ConfigFile(string path)
        {
            this.path = path;
            unbound = ReadFile();
        }

        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// Unlike BepInEx, whose Bind hands back the entry already bound to the same section and
        /// key, this stub makes a new entry each time, so binding a key twice gives two entries
        /// that Save writes twice and Reload sets only the first of.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            string text;
            if (unbound.TryGetValue((section, key), out text))
            {
                unbound.Remove((section, key));
                Load(entry, text);
            }
            entries.Add(entry);
            return entry;
        }

        /// <summary>Removes the bound entries; a later Bind starts from its default.</summary>
        public void Clear()
        {
            entries.Clear();
        }

        /// <summary>Reads the file again and sets each bound entry from it, saving nothing meanwhile.</summary>
        public void Reload()
        {
            foreach (KeyValuePair<(string, string), string> value in ReadFile())
            {
                ConfigEntryBase entry = entries.Find(e => e.Section == value.Key.Item1 && e.Key == value.Key.Item2);
                if (entry != null)
                {
                    Load(entry, value.Value);
                }
                else
                {
                    unbound[value.Key] = value.Value;
                }
            }
        }

        /// <summary>
        /// BepInEx writes a header with the plug-in's name, version and GUID, a setting-type and
        /// default-value line per entry, and keeps keys no entry is bound to; this stub writes only
        /// description and acceptable values, in bind order, and drops unbound values from the
        /// file.
        /// </summary>
        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase entry in entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    sb.AppendLine("[" + section + "]");
                    sb.AppendLine();
                }
                sb.AppendLine("## " + entry.Description.Description);
                AcceptableValueBase acceptable = entry.Description.AcceptableValues;
                string list = acceptable == null ? null : acceptable.ListText();
                if (list != null) sb.AppendLine("# Acceptable values: " + list);
                sb.AppendLine(entry.Key + " = " + entry.Text);
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }

        internal void OnValueSet()
        {
            if (SaveOnConfigSet && !loading) Save();
        }

        private void Load(ConfigEntryBase entry, string text)
        {
            loading = true;
            try
            {
                entry.Text = text;
            }
            finally
            {
                loading = false;
            }
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
            if (!File.Exists(path)) return values;
            string section = "";
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && eq > 0)
                {
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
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

        /// <summary>The value as the file holds it; text that doesn't parse leaves the value as it was.</summary>
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return value; }
            set
            {
                T clamped = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, this.value)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnValueSet();
            }
        }

        internal override string Text
        {
            get { return Convert.ToString(value, CultureInfo.InvariantCulture); }
            set
            {
                try
                {
                    // BepInEx logs a warning for text it can't parse; this stub drops
                    // FormatException and OverflowException silently and lets others escape, such
                    // as the InvalidCastException Convert.ChangeType throws for an enum type.
                    Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
                catch (OverflowException)
                {
                }
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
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

        /// <summary>The values listed in the file's "# Acceptable values:" line, or null where there is no list.</summary>
        internal virtual string ListText()
        {
            return null;
        }
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue;
        private readonly T maxValue;

        /// <summary>
        /// BepInEx throws when minValue is not below maxValue and writes an acceptable-range line
        /// for a range; this stub checks neither, and with ListText null Save writes no line for
        /// it.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (minValue.CompareTo(value) > 0) return minValue;
            if (maxValue.CompareTo(value) < 0) return maxValue;
            return value;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] acceptableValues;

        /// <summary>
        /// BepInEx throws on a null or empty list; this stub keeps it, so an empty list fails only
        /// when Clamp reads item 0.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues)
        {
            this.acceptableValues = acceptableValues;
        }

        /// <summary>A value not in the list becomes the first item.</summary>
        public override object Clamp(object value)
        {
            return Array.IndexOf(acceptableValues, (T)value) >= 0 ? value : acceptableValues[0];
        }

        internal override string ListText()
        {
            return string.Join(", ", acceptableValues);
        }
    }
}
