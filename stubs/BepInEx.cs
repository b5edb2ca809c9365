// Stand-in for the BepInEx loader (BepInEx, BepInEx.Configuration): the plug-in attribute, the
// plug-in base class with its config file and logger, and a config file that really reads and
// writes its .cfg file. Written from what the plug-in and its tests call; it is not the loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public static class Paths
    {
        /// <summary>The folder of the plug-ins' config files.</summary>
        public static string ConfigPath = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + SourceName + "] " + data); }
    }

    /// <summary>Its config file is named after the plug-in's GUID, as the loader names it.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal abstract string Default { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal T DefaultValue;
        public T Value { get; set; }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override string Default => ConfigFile.Text(DefaultValue);
    }

    /// <summary>Sections of "Key = value" lines, each entry under "## description" and "# Default value: x".</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> read = new Dictionary<string, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) read = Parse();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> e = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            if (read.TryGetValue(section + "." + key, out string text)) Set(e, text);
            entries.Add(e);
            Save();
            return e;
        }

        /// <summary>Reads the file again into every bound entry.</summary>
        public void Reload()
        {
            read = Parse();
            foreach (ConfigEntryBase e in entries)
                if (read.TryGetValue(e.Section + "." + e.Key, out string text)) Set(e, text);
        }

        private static void Set(ConfigEntryBase e, string text)
        {
            Type t = e.BoxedValue.GetType();
            try { e.BoxedValue = Convert.ChangeType(text, t, System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }

        private Dictionary<string, string> Parse()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) d[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return d;
        }

        internal static string Text(object v)
            => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            List<string> lines = new List<string>();
            string section = null;
            foreach (ConfigEntryBase e in entries)
            {
                if (e.Section != section)
                {
                    section = e.Section;
                    lines.Add("[" + section + "]");
                    lines.Add("");
                }
                lines.Add("## " + e.Description);
                lines.Add("# Default value: " + e.Default);
                lines.Add(e.Key + " = " + Text(e.BoxedValue));
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
