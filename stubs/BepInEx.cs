// Stand-in for BepInEx (the plug-in loader): BaseUnityPlugin, BepInPlugin, Paths, Chainloader,
// ConfigFile/ConfigEntry (a BepInEx-style .cfg) and ManualLogSource. Only what LorroLin calls.
using System;
using System.Collections.Generic;
using System.Globalization;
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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        /// <summary>The game's executable name; the host sets it ("valheim_server" on a dedicated server).</summary>
        public static string ProcessName { get; set; } = System.Diagnostics.Process.GetCurrentProcess().ProcessName;

        public static void SetRoot(string root)
        {
            BepInExRootPath = Path.GetFullPath(root);
            foreach (string d in new[] { PluginPath, PatcherPluginPath, ConfigPath }) Directory.CreateDirectory(d);
        }
    }

    public abstract class BaseUnityPlugin
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var md = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(md.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, md.GUID + ".cfg"), md);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads every plug-in DLL under Paths.PluginPath, then creates each plug-in and calls its Awake.</summary>
        public static void Start()
        {
            var log = new ManualLogSource("BepInEx");
            var found = new List<(Type type, PluginInfo info)>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (Exception e) { log.LogWarning("Could not load " + Path.GetFileName(dll) + ": " + e.Message); continue; }
                foreach (Type t in types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    var md = t.GetCustomAttribute<BepInPlugin>();
                    if (md == null || PluginInfos.ContainsKey(md.GUID)) continue;
                    var info = new PluginInfo { Metadata = md };
                    PluginInfos[md.GUID] = info;
                    found.Add((t, info));
                }
            }
            foreach (var (type, info) in found)
            {
                log.LogInfo("Loading [" + info.Metadata.Name + " " + info.Metadata.Version + "]");
                var p = (BaseUnityPlugin)Activator.CreateInstance(type, true);
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(p, null);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);

        void Write(string level, object data)
        {
            string line = "[" + level + ":" + SourceName.PadLeft(10) + "] " + data;
            lock (typeof(ManualLogSource))
            {
                Console.WriteLine(line);
                if (Paths.BepInExRootPath != null)
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public object DefaultValue;
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;
        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }
        public override object BoxedValue => _value;
        public T Value
        {
            get => _value;
            set { _value = value; if (_file.SaveOnConfigSet) _file.Save(); }
        }
    }

    /// <summary>Reads the .cfg once when created; Bind takes a value found there over the default.</summary>
    public class ConfigFile
    {
        readonly BepInPlugin _owner;
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_read.TryGetValue(section + "." + key, out string s))
                try { value = (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture); } catch { }
            var e = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            _entries.Add(e);
            if (SaveOnConfigSet) Save();
            return e;
        }

        public void Save()
        {
            var w = new List<string>
            {
                "## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version,
                "## Plugin GUID: " + _owner.GUID,
            };
            foreach (var g in _entries.GroupBy(e => e.Section))
            {
                w.Add("");
                w.Add("[" + g.Key + "]");
                foreach (var e in g)
                {
                    w.Add("");
                    w.Add("## " + e.Description);
                    w.Add("# Setting type: " + e.BoxedValue.GetType().Name);
                    w.Add("# Default value: " + Text(e.DefaultValue));
                    w.Add(e.Key + " = " + Text(e.BoxedValue));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, w);
        }

        static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }
}
