// Stand-in for the BepInEx mod loader: plug-in attributes, the plug-in base class, logging, configuration files and the chain loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;

        public string Name { get; } = Name;

        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public string DependencyGUID { get; } = DependencyGUID;

        public DependencyFlags Flags { get; } = Flags;
    }

    /// <summary>
    /// ConfigPath resolves under the working directory, whereas BepInEx keeps plug-in configuration
    /// in the config folder inside its own BepInEx folder.
    /// </summary>
    public static class Paths
    {
        /// <summary>The folder of the plug-ins' configuration files: config/ in the working directory.</summary>
        public static string ConfigPath => Path.Combine(Environment.CurrentDirectory, "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogError(object data) => Log("Error", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogInfo(object data) => Log("Info", data);

        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A plain text file of "[Section]" headers and "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> saved = [];
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> entries = [];

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = "";
            foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1];
                }
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and int at)
                {
                    saved[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>The saved value when the file holds one, else the default, which is written to the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call adds a new entry, so binding the same section and key twice writes that
            // key twice. BepInEx instead returns the entry already bound.
            var entry = new ConfigEntry<T>(this, saved.TryGetValue((section, key), out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue);
            entries.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            using var writer = new StreamWriter(ConfigFilePath);
            // Only bound entries are written, so a saved key that nothing binds is lost on the
            // next save. BepInEx keeps such orphaned entries in the file.
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{group.Key}]");
                foreach (var entry in group)
                {
                    writer.WriteLine();
                    writer.WriteLine($"## {entry.Description}");
                    writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{entry.Key} = {entry.Value()}"));
                }

                writer.WriteLine();
            }
        }
    }

    public sealed class ConfigEntry<T>(ConfigFile file, T initialValue)
    {
        private T value = initialValue;

        /// <summary>Setting a new value saves the file and raises <see cref="SettingChanged"/>.</summary>
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }

                this.value = value;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler SettingChanged;
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = [];

        public static GameObject ManagerObject { get; } = new("BepInEx_Manager");

        /// <summary>Loads a plug-in class: records it by its GUID and adds it to the loader's object, which wakes it.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            // BepInDependency attributes are never read here. The BepInEx chain loader loads
            // dependencies first and skips a plug-in whose hard dependency is missing.
            var info = new PluginInfo { Metadata = pluginType.GetCustomAttribute<BepInPlugin>()! };
            PluginInfos[info.Metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
            return info.Instance;
        }
    }
}
