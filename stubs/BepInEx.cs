// Stand-in for BepInEx, the plugin loader: the plugin base class, its config file and its logger.
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public sealed class PluginInfo
    {
        /// <summary>The plugin assembly's file.</summary>
        public string Location { get; init; } = "";
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))!;
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogInfo(object data) => Log("Info", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level}: {sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads <c>Key = Value</c> lines under <c>[Section]</c>; lines starting with # are comments.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _values = new();

        public ConfigFile(string path)
        {
            // Unlike BepInEx, which creates the file with its default entries, this stub never
            // writes it: a missing file only leaves every Bind at its default.
            if (!File.Exists(path))
                return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is var at and > 0)
                    _values[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
            }
        }

        /// <summary>A missing or unreadable value gives the default; the acceptable values then check it.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
            where T : notnull
        {
            var value = defaultValue;
            if (_values.TryGetValue((section, key), out var text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException or OverflowException)
                {
                }
            }
            var acceptable = configDescription?.AcceptableValues;
            return new ConfigEntry<T>(acceptable is null ? value : (T)acceptable.Clamp(value, defaultValue));
        }
    }

    /// <summary>
    /// Value is read-only in this stub; BepInEx's ConfigEntry lets it be set at run time and raises
    /// SettingChanged.
    /// </summary>
    public sealed class ConfigEntry<T>(T value)
    {
        public T Value { get; } = value;
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>Brings a value back into the acceptable ones.</summary>
        public abstract object Clamp(object value, object defaultValue);
    }

    /// <summary>A value outside the list falls back to the default.</summary>
    public sealed class AcceptableValueList<T>(params T[] acceptableValues) : AcceptableValueBase where T : IEquatable<T>
    {
        public override object Clamp(object value, object defaultValue) => acceptableValues.Contains((T)value) ? value : defaultValue;
    }

    /// <summary>A value outside the range is clamped into it.</summary>
    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value, object defaultValue) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }
}
