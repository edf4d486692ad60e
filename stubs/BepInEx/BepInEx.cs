// Stand-in for the BepInEx loader: plug-in attributes, the chainloader, config files and log sources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Info comes from Chainloader.Loading, so a plug-in built outside Chainloader.Start
            // gets null here and throws on the next line, while BepInEx reads the metadata from
            // the type's own BepInPlugin attribute.
            Info = Chainloader.Loading;
            Logger = Logging.Logger.CreateLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true);
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static PluginInfo Loading;
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every plug-in found in the plugins folder, as the game's start would.</summary>
        public static void Start(string root, string pluginPath)
        {
            Paths.BepInExRootPath = root;
            Paths.PluginPath = pluginPath;
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            var found = new List<(Type, PluginInfo)>();
            foreach (string dll in Directory.GetFiles(pluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Assembly asm;
                try { asm = Assembly.LoadFrom(dll); }
                catch (BadImageFormatException) { continue; }
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    found.Add((t, new PluginInfo { Metadata = meta, Location = dll }));
                }
            }
            // Plug-ins load in the order they were found. Nothing here orders or checks them by
            // BepInDependency, and a duplicate GUID is not skipped: the later one overwrites
            // PluginInfos and both load. BepInEx instead sorts plug-ins by their dependencies and
            // skips such plug-ins.
            foreach ((Type type, PluginInfo info) in found)
            {
                PluginInfos[info.Metadata.GUID] = info;
                Loading = info;
                try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type); }
                catch (Exception e) { Logger.Write(LogLevel.Error, "BepInEx", "Error loading [" + info + "]: " + e); }
                Loading = null;
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description; }
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
        internal abstract object Default { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal T DefaultValue;
        /// <summary>
        /// This is a plain property, so setting Value neither saves the file nor raises
        /// SettingChanged, as BepInEx's ConfigEntry does.
        /// </summary>
        public T Value { get; set; }
        internal override string Text => Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
        internal override object Default => DefaultValue;
    }

    /// <summary>A .cfg file of sections and "key = value" lines, written with its defaults and read back.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path, bool saveOnInit)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }


        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            if (_read.TryGetValue(section + "\n" + key, out string text))
            {
                // Only FormatException keeps the default; Convert.ChangeType throws
                // InvalidCastException for an enum, a type BepInEx's config reads.
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description = null)
            => Bind(definition.Section, definition.Key, defaultValue, description?.Description);

        /// <summary>
        /// Only bound entries are written, so lines that were read but not yet bound are dropped;
        /// BepInEx keeps them as orphaned entries.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in section)
                {
                    if (e.Description != null) text.Append("## ").Append(e.Description).Append('\n');
                    text.Append("# Default value: ").Append(Convert.ToString(e.Default, CultureInfo.InvariantCulture)).Append('\n');
                    text.Append(e.Key).Append(" = ").Append(e.Text).Append("\n\n");
                }
            }
            File.WriteAllText(_path, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public static class Logger
    {
        /// <summary>Where BepInEx writes its lines; the host prints them.</summary>
        public static Action<string> Listener = Console.WriteLine;
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
        internal static void Write(LogLevel level, string source, object data) => Listener("[" + level + ":" + source + "] " + data);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
