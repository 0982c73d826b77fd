// Stand-in for the BepInEx 6 IL2CPP loader: the members that the plug-in uses, with a real config file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        // The BepInEx folder of the game folder; the host sets it.
        public static string BepInExRootPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it. In BepInEx, setting a bound entry's Value raises
        /// SettingChanged and, by default, saves the config file.
        /// </summary>
        public T Value { get; set; }
    }

    // BepInEx/config/<GUID>.cfg: each missing key is written with its default and description, and
    // the value found there is what Bind returns.
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string section, string key), string> values = new();
        private readonly Dictionary<(string section, string key), string> descriptions = new();
        private readonly Dictionary<(string section, string key), object> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.IndexOf('=') is int eq and > 0)
                    values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out object bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (values.TryGetValue((section, key), out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            else
                values[(section, key)] = Convert.ToString(defaultValue, System.Globalization.CultureInfo.InvariantCulture);
            descriptions[(section, key)] = description;
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in values.GroupBy(v => v.Key.section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var v in group)
                {
                    lines.Add("");
                    if (descriptions.TryGetValue(v.Key, out string d)) lines.Add("## " + d);
                    lines.Add($"{v.Key.key} = {v.Value}");
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", info.GUID + ".cfg"));
        }

        public abstract void Load();

        // Creates the component through its pointer constructor; the engine runs its Update every frame.
        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour
        {
            // Built with a zero pointer and kept only in the engine's list, with no game object.
            // BepInEx registers the type with IL2CPP and adds it to a game object.
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            UnityEngine.Engine.Components.Add(component);
            return component;
        }
    }
}
