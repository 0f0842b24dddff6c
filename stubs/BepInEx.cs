// Stand-in for the mod loader (BepInEx): paths, plug-in base class and attribute, config file and
// entries, logging and the chain loader. Only the members the mod calls, written from its calls.
//
// Driver API (stand-in only; the example program and the tests use it):
//   Chainloader.LoadPlugin(Type pluginType, string bepInExRoot) -> BaseUnityPlugin
//       sets Paths (root/config, root/plugins), creates the plug-in (it carries
//       [BepInPlugin(guid, name, version)]), adds it to PluginInfos, calls its Awake.
//   Chainloader.AddLoaded(string guid)   registers another loaded plug-in by GUID.
//   Chainloader.Reset()                  forgets every loaded plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>The loader's folders. The chain loader sets them when it loads a plug-in.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; internal set; }
        public static string PluginPath { get; internal set; }
    }

    /// <summary>Names a plug-in class: its GUID, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : new Version(0, 0);
        }
    }

    /// <summary>A loaded plug-in: its metadata and, when the loader created it, its instance.</summary>
    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>
    /// Base of a plug-in class. Config is the file "&lt;GUID&gt;.cfg" in Paths.ConfigPath; Logger
    /// writes under the plug-in's name.
    /// </summary>
    public abstract class BaseUnityPlugin
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? string.Empty, metadata.GUID + ".cfg"), true);
            Logger = new ManualLogSource(metadata.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads plug-ins and lists the loaded ones by GUID.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static BaseUnityPlugin LoadPlugin(Type pluginType, string bepInExRoot)
        {
            string root = Path.GetFullPath(bepInExRoot);
            Paths.ConfigPath = Path.Combine(root, "config");
            Paths.PluginPath = Path.Combine(root, "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);

            var plugin = (BaseUnityPlugin)Activator.CreateInstance(pluginType, true);
            PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            new ManualLogSource("BepInEx").LogInfo(
                $"Loading plug-in {plugin.Info.Metadata.Name} {plugin.Info.Metadata.Version}");
            // Like the engine, the loader calls Awake by name, whatever its access.
            pluginType.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null)?.Invoke(plugin, null);
            return plugin;
        }

        public static void AddLoaded(string guid) =>
            PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };

        public static void Reset() => PluginInfos.Clear();
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log source writing "[Level  :Name] message" lines to the console.</summary>
    public sealed class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data) => Console.WriteLine($"{level} {SourceName}: {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>What a setting does, shown above it in the config file.</summary>
    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }
    }

    /// <summary>A rule for the values a setting may take.</summary>
    public abstract class AcceptableValueBase
    {
        /// <summary>The value itself when it is allowed, otherwise the nearest allowed one.</summary>
        public abstract object Clamp(object value);
    }

    /// <summary>A bound setting. Setting Value writes the config file.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigDescription Description { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        private protected ConfigEntryBase(ConfigDescription description)
        {
            Description = description;
        }

        internal abstract void SetSerialized(string text);

        internal static string Serialize(object value) => value switch
        {
            null => string.Empty,
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        readonly T _default;
        T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
            : base(description)
        {
            _file = file;
            _default = defaultValue;
            _value = Checked(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = Checked(value);
                _file.Save();
            }
        }

        public override object DefaultValue => _default;
        public override object BoxedValue => _value;

        internal override void SetSerialized(string text)
        {
            try
            {
                object parsed = typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text.Trim(), true)
                    : typeof(T) == typeof(string)
                        ? text
                        : Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture);
                _value = Checked((T)parsed);
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentException)
            {
                // A value that does not parse keeps the default, as the loader does.
                _value = Checked(_default);
            }
        }

        T Checked(T value) =>
            Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    /// <summary>
    /// A config file in INI form: "[Section]" lines, then "Key = value" lines, each setting preceded by
    /// its description and default as "# ..." comments. Values in the file are read at
    /// construction; binding a setting keeps a saved value, and every bind and every set writes the
    /// file again. Lines of settings not bound in this run are kept.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new();
        readonly Dictionary<(string Section, string Key), string> _orphans = new();
        readonly List<(string Section, string Key)> _order = new();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var id = (section, key);
            if (_entries.TryGetValue(id, out var existing))
                return existing as ConfigEntry<T>
                    ?? throw new InvalidOperationException($"[{section}] {key} is already bound with another type.");
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription ?? new ConfigDescription(null));
            if (_orphans.Remove(id, out string saved)) entry.SetSerialized(saved);
            else _order.Add(id);
            _entries[id] = entry;
            Save();
            return entry;
        }

        void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var id = (section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(id, out var entry)) entry.SetSerialized(value);
                else
                {
                    if (!_orphans.ContainsKey(id)) _order.Add(id);
                    _orphans[id] = value;
                }
            }
        }

        /// <summary>Writes every setting, grouped by section in the order they were first seen.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            var sections = new List<string>();
            foreach (var id in _order)
                if (!sections.Contains(id.Section)) sections.Add(id.Section);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var id in _order)
                {
                    if (id.Section != section) continue;
                    if (_entries.TryGetValue(id, out var entry))
                    {
                        foreach (string line in entry.Description.Description.Split('\n'))
                            if (line.Length > 0) text.Append("# ").Append(line.TrimEnd('\r')).Append('\n');
                        text.Append("# (default ").Append(ConfigEntryBase.Serialize(entry.DefaultValue)).Append(")\n");
                        text.Append(id.Key).Append(" = ").Append(ConfigEntryBase.Serialize(entry.BoxedValue)).Append("\n\n");
                    }
                    else
                    {
                        text.Append(id.Key).Append(" = ").Append(_orphans[id]).Append("\n\n");
                    }
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }
    }
}
