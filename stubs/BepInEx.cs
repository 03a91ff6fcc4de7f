// Stand-in for BepInEx: the plug-in base class and attribute, a config file that Bind reads and writes,
// and a Chainloader that loads a plug-in assembly the way BepInEx does (it adds each BaseUnityPlugin
// type to one manager object, so its Awake runs) and lists the loaded plug-ins. Written from the callers.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working folder.</summary>
        public static string ConfigPath => Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public sealed class PluginInfo { public BaseUnityPlugin Instance { get; internal set; } }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigFile file;
        internal string section, key, description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        /// <summary>
        /// Setting Value here always saves the file and raises no event. In BepInEx, saving depends
        /// on SaveOnConfigSet, which is on by default, and SettingChanged is raised.
        /// </summary>
        public T Value { get => value; set { this.value = value; file.Save(); } }
        internal override string Text
        {
            // Every value is written in lowercase here, text included; BepInEx lowercases only
            // booleans.
            get => Convert.ToString(value, CultureInfo.InvariantCulture).ToLowerInvariant();
            set => this.value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> read = new Dictionary<string, string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            // saveOnInit is ignored, so a missing file is not written here, unlike BepInEx, which
            // saves a new file when saveOnInit is true. The first Bind writes the file instead.
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    read[section + "/" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.section == section && e.key == key);
            if (entry != null) return entry;
            entry = new ConfigEntry<T> { file = this, section = section, key = key, description = description };
            entry.Text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            if (read.TryGetValue(section + "/" + key, out string stored))
                try { entry.Text = stored; }
                catch (FormatException) { Debug.LogWarning("[Config] " + key + " = " + stored + " is not a " + typeof(T).Name + "; the default stays"); }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using StreamWriter output = new StreamWriter(ConfigFilePath);
            foreach (IGrouping<string, ConfigEntryBase> group in entries.GroupBy(e => e.section))
            {
                output.WriteLine("[" + group.Key + "]");
                foreach (ConfigEntryBase entry in group)
                    output.WriteLine(Environment.NewLine + "## " + entry.description + Environment.NewLine + entry.key + " = " + entry.Text);
                output.WriteLine();
            }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Adds the plug-in type to the manager object (its Awake runs) and lists it.</summary>
        public static BaseUnityPlugin Load(Type type)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            PluginInfo info = new PluginInfo();
            PluginInfos[meta.GUID] = info;
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            Debug.Log("[BepInEx] Loaded " + meta.Name + " " + meta.Version);
            return info.Instance;
        }

        /// <summary>Loads every BaseUnityPlugin in the assembly at that path.</summary>
        public static BaseUnityPlugin[] Load(string assemblyPath) =>
            Assembly.LoadFrom(assemblyPath).GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(Load).ToArray();

        /// <summary>Forgets the loaded plug-ins, for a new run in the same process.</summary>
        public static void Reset() { PluginInfos.Clear(); ManagerObject = null; }
    }
}
