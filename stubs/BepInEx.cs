// Stand-in for the mod loader (namespaces BepInEx, BepInEx.Configuration), written from the plug-in's calls only: the
// loader's config folder, the plug-in base class with its config file, and a log that writes to the console.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        private static string configPath;
        /// <summary>BepInEx/config under the game's folder (the current one), created when missing; a host may point it elsewhere.</summary>
        public static string ConfigPath
        {
            get { return Directory.CreateDirectory(configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config")).FullName; }
            set { configPath = value; }
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        /// <summary>
        /// Writes straight to the console as [level: source] text, whereas BepInEx hands each
        /// message to its log listeners, such as its console and its log file.
        /// </summary>
        private void Log(string level, object data) { Console.WriteLine("[" + level + ": " + source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> found = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> bound = new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0) found[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>The value found in the file when it parses, else the default; the file is then written with every bound entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (found.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException || e is OverflowException) { }
            }
            bound.Add((section, key, description, () => entry.Value));
            var lines = new List<string>();
            foreach (var group in bound.GroupBy(b => b.Section))
            {
                lines.Add("[" + group.Key + "]");
                // Writes only section headers, a # description line and key = value for each
                // entry; BepInEx's own file also carries a header naming the plug-in and, per
                // setting, ## description lines with its type and default value.
                foreach (var b in group) lines.AddRange(new[] { "", "# " + b.Description, b.Key + " = " + Convert.ToString(b.Value(), CultureInfo.InvariantCulture) });
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
            return entry;
        }
    }

    public sealed class ConfigEntry<T> { public T Value { get; set; } }
}
