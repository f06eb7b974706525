// Stand-in for the mod loader (BepInEx): the plug-in attributes, the plug-in base class and its
// config file. The real loader cannot run here. The config file is real:
// BepInEx/config/<GUID>.cfg under the current folder (the game folder).
using System;
using System.Collections.Generic;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; }

        public string GUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            string guid = GetType().GetCustomAttribute<BepInPlugin>().GUID;
            Config = new ConfigFile(Path.Combine("BepInEx", "config", guid + ".cfg"));
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, string description, Func<object> value)> entries = new List<(string, string, string, Func<object>)>();

        /// <summary>
        /// Reads the file's `Key = Value` lines under their `[Section]` headers, if the file exists.
        /// </summary>
        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    string[] parts = line.Split('=', 2);
                    fileValues[(section, parts[0].Trim())] = parts[1].Trim();
                }
            }
        }

        /// <summary>
        /// The entry holds the file's value for the key when there is one, else the default; the
        /// file is then written with every entry bound so far.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>
            {
                Value = fileValues.TryGetValue((section, key), out string text)
                    ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                    : defaultValue
            };
            entries.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using StreamWriter writer = new StreamWriter(path);
            foreach (var section in entries.GroupBy(e => e.section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var e in section)
                {
                    writer.WriteLine();
                    writer.WriteLine($"## {e.description}");
                    writer.WriteLine($"{e.key} = {Convert.ToString(e.value(), CultureInfo.InvariantCulture)}");
                }
                writer.WriteLine();
            }
        }
    }
}
