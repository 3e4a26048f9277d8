// Stand-in for the BepInEx loader (BepInEx.*), which can't be had here: the plugin base class and
// attributes, the .cfg config file and the log source. Written from the plugin's calls, not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is ignored here, unlike BepInEx, whose attribute parses it into a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        /// <summary>
        /// Both arguments are dropped in this stub; BepInEx keeps the dependency GUID and flags,
        /// which its loader uses to order and check plugins.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public static class Paths
    {
        public static string ConfigPath;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Reads the plugin's own BepInPlugin attribute for its log name and its &lt;GUID&gt;.cfg file.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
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
        /// <summary>
        /// Writes straight to standard output, whereas BepInEx passes each entry to its registered
        /// log listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file: [Section] headers and "Key = value" lines; a bound entry missing from it is appended with its description.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        string lastSection;

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) lastSection = section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) saved[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(configDescription) { Value = defaultValue };
            if (saved.TryGetValue(section + "." + key, out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
                return entry;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string header = section == lastSection ? "" : $"[{section}]\n\n";
            // Each new entry is appended here, while BepInEx's ConfigFile rewrites the whole file
            // when it saves.
            File.AppendAllText(path, header + $"## {configDescription.Description}\n# Default value: {Text(defaultValue)}\n{key} = {Text(entry.Value)}\n\n");
            lastSection = section;
            saved[section + "." + key] = Text(entry.Value);
            return entry;
        }

        static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T>
    {
        readonly ConfigDescription description;
        T value;
        internal ConfigEntry(ConfigDescription description) { this.description = description; }

        /// <summary>An acceptable-value range clamps what is set.</summary>
        public T Value
        {
            get => value;
            set => this.value = description.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value);
        }
    }

    public sealed class ConfigDescription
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
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        internal override object Clamp(object value) => max.CompareTo(value) < 0 ? max : min.CompareTo(value) > 0 ? min : value;
    }
}
