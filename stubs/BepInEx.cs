// Stand-in for the BepInEx loader (BepInEx, BepInEx.Configuration): the plug-in attribute, the
// plug-in base class with its config file and logger, and a config file that really reads and
// writes its .cfg file. Written from what the plug-in and its tests call; it is not the loader.
using System;
using System.Collections.Generic;
using System.Globalization;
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

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    public static class Paths
    {
        /// <summary>The folder of the plug-ins' config files.</summary>
        public static string ConfigPath = Path.Combine(Path.GetTempPath(), "plugin-config");
    }

    public class ManualLogSource
    {
        private readonly string name;
        public ManualLogSource(string name) { this.name = name; }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + name + "] " + data); }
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
    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>Sections of "key = value" lines, each entry under its description as a comment.</summary>
    public class ConfigFile
    {
        /// <summary>A bound entry: where it stands in the file, and its value as text either way.</summary>
        private class Entry
        {
            public string Section, Key, Description;
            public Func<string> Get;
            public Action<string> Set;
        }

        private readonly List<Entry> entries = new List<Entry>();
        private Dictionary<string, string> read = new Dictionary<string, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string path, bool save)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) read = Parse();
            else if (save) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> e = new ConfigEntry<T> { Value = defaultValue };
            Entry line = new Entry
            {
                Section = section,
                Key = key,
                Description = description,
                Get = () => e.Value is bool b ? (b ? "true" : "false") : Convert.ToString(e.Value, CultureInfo.InvariantCulture),
                Set = text =>
                {
                    try { e.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                    catch (FormatException) { }
                },
            };
            if (read.TryGetValue(section + "." + key, out string text)) line.Set(text);
            entries.Add(line);
            Save();
            return e;
        }

        /// <summary>Reads the file again into every bound entry.</summary>
        public void Reload()
        {
            read = Parse();
            foreach (Entry e in entries)
                if (read.TryGetValue(e.Section + "." + e.Key, out string text)) e.Set(text);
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

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            List<string> lines = new List<string>();
            string section = null;
            foreach (Entry e in entries)
            {
                if (e.Section != section)
                {
                    section = e.Section;
                    lines.Add("[" + section + "]");
                }
                lines.Add("# " + e.Description);
                lines.Add(e.Key + " = " + e.Get());
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
