// Stand-in for the BepInEx mod loader: plug-in base class and attribute, config file with [Section] /
// Key = Value reading and defaults, keyboard shortcuts with key state, and a log source.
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

    public static class Paths
    {
        /// <summary>
        /// BepInEx sets this path itself and does not let plug-ins change it; here the host sets it
        /// before loading.
        /// </summary>
        public static string ConfigPath { get; set; } = "BepInEx/config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>Key state; the host presses and releases keys, a press counts as down on the next frame.</summary>
    public class UnityInput
    {
        public static UnityInput Current { get; } = new();
        private readonly Dictionary<KeyCode, int> held = new();
        public void SetKey(KeyCode key, bool down)
        {
            if (down) held[key] = Time.frameCount + 1;
            else held.Remove(key);
        }
        public bool GetKey(KeyCode key) => held.ContainsKey(key);
        public bool GetKeyDown(KeyCode key) => held.TryGetValue(key, out var frame) && frame == Time.frameCount;
    }
}

namespace BepInEx.Configuration
{
    public readonly struct KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        public static readonly KeyboardShortcut Empty = new(KeyCode.None);
        public KeyCode MainKey { get; } = mainKey;
        public IEnumerable<KeyCode> Modifiers { get; } = modifiers ?? [];
        public bool IsDown() => MainKey != KeyCode.None && UnityInput.Current.GetKeyDown(MainKey) && Modifiers.All(UnityInput.Current.GetKey);
        public override string ToString() => MainKey == KeyCode.None ? "" : string.Join(" + ", Modifiers.Prepend(MainKey));

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
            return keys.Length == 0 ? Empty : new(keys[0], keys[1..]);
        }
    }

    public class ConfigDefinition(string section, string key)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
    }

    public class ConfigEntry<T>(ConfigDefinition definition, T value, string description)
    {
        public ConfigDefinition Definition { get; } = definition;
        public string Description { get; } = description;
        /// <summary>
        /// Setting Value here only stores it. In BepInEx it also raises SettingChanged and saves
        /// the file.
        /// </summary>
        public T Value { get; set; } = value;
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> fileValues = new();
        private readonly Dictionary<(string, string), object> entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            // This stub only reads the file. BepInEx also writes it back, with defaults and
            // descriptions, when saveOnInit is set and when entries are bound.
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (line.IndexOf('=') is var eq and > 0) fileValues[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public string ConfigFilePath { get; }
        public IEnumerable<ConfigDefinition> Keys => entries.Keys.Select(k => new ConfigDefinition(k.Item1, k.Item2));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var value = fileValues.TryGetValue((section, key), out var text) ? Parse<T>(text) : defaultValue;
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), value, description);
            entries[(section, key)] = entry;
            return entry;
        }

        private static T Parse<T>(string text)
        {
            object value = typeof(T) switch
            {
                var t when t == typeof(KeyboardShortcut) => KeyboardShortcut.Deserialize(text),
                var t when t == typeof(Color) => ParseColor(text),
                var t when t.IsEnum => Enum.Parse(t, text, true),
                var t => Convert.ChangeType(text, t, CultureInfo.InvariantCulture),
            };
            return (T)value;
        }

        /// <summary>Colours are written as hex RRGGBB or RRGGBBAA.</summary>
        private static Color ParseColor(string text)
        {
            var hex = text.TrimStart('#');
            float Byte(int i) => i + 2 <= hex.Length ? int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber) / 255f : 1f;
            return new Color(Byte(0), Byte(2), Byte(4), Byte(6));
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class LogEventArgs(object data, LogLevel level, ManualLogSource source) : EventArgs
    {
        public object Data { get; } = data;
        public LogLevel Level { get; } = level;
        public ManualLogSource Source { get; } = source;
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public event EventHandler<LogEventArgs> LogEvent;
        public void LogInfo(object data) => LogEvent?.Invoke(this, new LogEventArgs(data, LogLevel.Info, this));
        public void LogWarning(object data) => LogEvent?.Invoke(this, new LogEventArgs(data, LogLevel.Warning, this));
        public void LogError(object data) => LogEvent?.Invoke(this, new LogEventArgs(data, LogLevel.Error, this));
    }
}
