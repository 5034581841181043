// Stand-in for the BepInEx 5 mod loader: plug-in attributes, the loader that starts a plug-in,
// its logger and its config file. Only the members the plug-in calls, and the host's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Names a plug-in by its unique id and its name; the version is not kept.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
    }

    /// <summary>
    /// Says that a plug-in uses another one; a soft dependency may be missing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            SoftDependency = 2
        }

        public BepInDependency(string guid, DependencyFlags flags)
        {
        }
    }

    /// <summary>
    /// The base of every plug-in: a component with a logger and a config file of its own.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            string folder = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Directory.CreateDirectory(folder);
            Config = new ConfigFile(Path.Combine(folder, meta.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; private set; }

        public ConfigFile Config { get; private set; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// A loaded plug-in.
    /// </summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata;
    }

    /// <summary>
    /// Starts plug-ins and keeps them by their id.
    /// </summary>
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Host part: lists the plug-in under its id, then puts it on a GameObject, which runs its Awake.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type type)
        {
            var info = new PluginInfo { Metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin)) };
            PluginInfos[info.Metadata.GUID] = info;
            return (BaseUnityPlugin)new GameObject(info.Metadata.Name).AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes a source's log lines to the console.
    /// </summary>
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName)
        {
            source = sourceName;
        }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + source + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A setting's place: its section and its key.
    /// </summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; private set; }
        public string Key { get; private set; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && other.Section == Section && other.Key == Key;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return (Section + "\n" + Key).GetHashCode();
        }
    }

    /// <summary>
    /// The values a setting may take.
    /// </summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>
    /// Values from a minimum to a maximum; others are moved to the nearer end.
    /// </summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (min.CompareTo(value) > 0)
            {
                return min;
            }
            return max.CompareTo(value) < 0 ? max : value;
        }
    }

    /// <summary>
    /// The text written above a setting, and the values it may take.
    /// </summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }
    }

    /// <summary>
    /// A bound setting, read and written as text in the file.
    /// </summary>
    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }

        internal abstract string GetSerializedValue();

        /// <summary>
        /// Takes the value from the file's text; text that can't be read leaves the value as it was.
        /// </summary>
        internal abstract void SetSerializedValue(string text);
    }

    /// <summary>
    /// A bound setting of type T.
    /// </summary>
    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            Definition = definition;
            Description = description;
            value = Accept(defaultValue);
        }

        public T Value
        {
            get { return value; }
            set
            {
                this.value = Accept(value);
                if (file.SaveOnConfigSet)
                {
                    file.Save();
                }
            }
        }

        internal override string GetSerializedValue()
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal override void SetSerializedValue(string text)
        {
            try
            {
                value = Accept((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
            }
        }

        private T Accept(T v)
        {
            return Description == null || Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
        }
    }

    /// <summary>
    /// A config file: [Section] headers, Key = Value lines, and '#' comment lines with each
    /// setting's description above it.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>
        /// Reads the file at the path, if there is one.
        /// </summary>
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            SaveOnConfigSet = true;
            OrphanedEntries = new Dictionary<ConfigDefinition, string>();
            if (File.Exists(configPath))
            {
                Reload();
            }
        }

        public string ConfigFilePath { get; private set; }

        /// <summary>
        /// Whether setting a value or binding a new setting writes the file at once.
        /// </summary>
        public bool SaveOnConfigSet { get; set; }

        /// <summary>
        /// Lines of the file that no setting is bound to; Save writes them back.
        /// </summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; private set; }

        /// <summary>
        /// The setting at section and key, made with the file's value or else the default the first time.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            ConfigEntryBase existing;
            if (entries.TryGetValue(definition, out existing))
            {
                return (ConfigEntry<T>)existing;
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            string text;
            if (OrphanedEntries.TryGetValue(definition, out text))
            {
                entry.SetSerializedValue(text);
                OrphanedEntries.Remove(definition);
            }
            entries[definition] = entry;
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>
        /// Reads the file again: values of bound settings are set, other lines become orphans.
        /// Throws where the file can't be read.
        /// </summary>
        public void Reload()
        {
            string[] lines = File.ReadAllLines(ConfigFilePath);
            OrphanedEntries.Clear();
            string section = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (line.Length > 0 && line[0] != '#' && equals > 0)
                {
                    var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                    string text = line.Substring(equals + 1).Trim();
                    ConfigEntryBase entry;
                    if (entries.TryGetValue(definition, out entry))
                    {
                        entry.SetSerializedValue(text);
                    }
                    else
                    {
                        OrphanedEntries[definition] = text;
                    }
                }
            }
        }

        /// <summary>
        /// Writes every bound setting and every orphaned line, by section.
        /// </summary>
        public void Save()
        {
            var lines = new List<KeyValuePair<ConfigDefinition, string>>();
            foreach (ConfigEntryBase entry in entries.Values)
            {
                string comment = entry.Description == null ? "" : "# " + entry.Description.Description + "\n";
                lines.Add(new KeyValuePair<ConfigDefinition, string>(entry.Definition, comment + entry.Definition.Key + " = " + entry.GetSerializedValue()));
            }
            foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries)
            {
                lines.Add(new KeyValuePair<ConfigDefinition, string>(orphan.Key, orphan.Key.Key + " = " + orphan.Value));
            }
            lines.Sort(delegate(KeyValuePair<ConfigDefinition, string> a, KeyValuePair<ConfigDefinition, string> b)
            {
                int bySection = string.CompareOrdinal(a.Key.Section, b.Key.Section);
                return bySection != 0 ? bySection : string.CompareOrdinal(a.Key.Key, b.Key.Key);
            });

            var sb = new StringBuilder();
            string section = null;
            foreach (KeyValuePair<ConfigDefinition, string> line in lines)
            {
                if (line.Key.Section != section)
                {
                    section = line.Key.Section;
                    sb.Append("\n[" + section + "]\n");
                }
                sb.Append("\n" + line.Value + "\n");
            }
            File.WriteAllText(ConfigFilePath, sb.ToString().TrimStart('\n'));
        }
    }
}
