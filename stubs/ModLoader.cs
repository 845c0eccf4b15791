// Stand-in for the game's mod loader (BepInEx): the plug-in attribute and base class, the config
// file, keyboard shortcuts, log sources, and the loader that starts the plug-ins of an assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>Starts each plug-in of an assembly on a GameObject of its own, so that its Awake runs.</summary>
    public static class Loader
    {
        public static void Load(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                if (type.GetCustomAttribute<BepInPlugin>() is BepInPlugin info)
                {
                    Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                    // Each plug-in gets its own GameObject, named by its GUID, whereas BepInEx
                    // puts all plug-ins on one manager object.
                    new GameObject(info.GUID).AddComponent(type);
                }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A config file under the game folder: a value that the file holds wins over the default, and
    /// each Bind writes every bound entry back, its description as a comment, for the user to edit.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> entries =
            new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1];
                else if (!line.StartsWith('#') && eq > 0)
                    fileValues[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A second Bind of the same section and key makes a new entry and writes the key
            // twice, whereas BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(fileValues.TryGetValue(section + "." + key, out string text) ? Parse<T>(text) : defaultValue);
            entries.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        private static T Parse<T>(string text) =>
            typeof(T) == typeof(KeyboardShortcut)
                ? (T)(object)KeyboardShortcut.Parse(text)
                : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

        private void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                sb.AppendLine($"[{section.Key}]");
                foreach (var e in section)
                    sb.AppendLine().AppendLine("## " + e.Description).AppendLine(string.Create(CultureInfo.InvariantCulture, $"{e.Key} = {e.Value()}"));
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }
    }

    public class ConfigEntry<T>
    {
        public ConfigEntry(T value) => Value = value;

        /// <summary>
        /// A plain property: setting it neither raises an event nor saves the file, as BepInEx's
        /// ConfigEntry does.
        /// </summary>
        public T Value { get; set; }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode mainKey;
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            this.mainKey = mainKey;
            this.modifiers = modifiers;
        }

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => Input.GetKeyDown(mainKey) && modifiers.All(Input.GetKey);

        /// <summary>Written as e.g. "X + LeftControl".</summary>
        public override string ToString() => string.Join(" + ", modifiers.Prepend(mainKey));

        public static KeyboardShortcut Parse(string text)
        {
            KeyCode[] keys = text.Split('+', StringSplitOptions.TrimEntries).Select(Enum.Parse<KeyCode>).ToArray();
            return new KeyboardShortcut(keys[0], keys[1..]);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogMessage(object data) => Console.WriteLine($"[Message:{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}
