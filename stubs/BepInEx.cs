// Stand-in for BepInEx 6 (its IL2CPP build), the mod loader that creates and loads the plug-in: BasePlugin with its
// Config and Log, the plug-in attributes, paths, log sources, and ConfigFile/ConfigEntry over a real .cfg file in
// BepInEx's format. Not the real loader: the host creates and loads the plug-in itself; an edit of the file on disk
// reaches the entries through ConfigFile.Reload (ForgeCore's Settings calls it once a frame for an adopted file).
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>A plug-in's identity, read by the loader.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = System.Version.Parse(Version);
    }

    /// <summary>Another plug-in this one needs loaded first.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, string VersionRange) : Attribute
    {
        public string DependencyGUID { get; } = DependencyGUID;
        public string VersionRange { get; } = VersionRange;
    }

    /// <summary>Where BepInEx keeps its files.</summary>
    public static class Paths
    {
        /// <summary>The folder of the plug-ins' .cfg files (created when a file is saved); BepInEx/config under the current directory unless set.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>The base of an IL2CPP plug-in: BepInEx creates it, then calls Load.</summary>
    public abstract class BasePlugin
    {
        /// <summary>As BepInEx does: the log source takes the [BepInPlugin]'s name, the config file its GUID.</summary>
        protected BasePlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " carries no [BepInPlugin].");
            Log = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public ManualLogSource Log { get; }

        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }

    /// <summary>One logged message and its source.</summary>
    public sealed class LogEventArgs(object data, LogLevel level, ManualLogSource source) : EventArgs
    {
        public object Data { get; } = data;
        public LogLevel Level { get; } = level;
        public ManualLogSource Source { get; } = source;

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    /// <summary>Every log source's messages, as BepInEx's log listeners get them.</summary>
    public static class Logger
    {
        /// <summary>Raised for every message of every source, on the thread that logged it.</summary>
        public static event EventHandler<LogEventArgs> LogEvent;

        internal static void Raise(LogEventArgs message) => LogEvent?.Invoke(message.Source, message);
    }

    /// <summary>A named log source: each message goes to the console and to <see cref="Logger.LogEvent"/>.</summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void Log(LogLevel level, object data)
        {
            LogEventArgs message = new(data, level, this);
            Console.WriteLine(message.ToString());
            Logger.Raise(message);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file of settings: <c>[Section]</c> headings, <c>## description</c> comments, <c>Key = value</c> lines.</summary>
    public sealed class ConfigFile
    {
        private readonly object _io = new();
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new();
        /// <summary>Values in the file for keys nothing has bound (yet): read by Bind, written back by Save.</summary>
        private readonly Dictionary<(string Section, string Key), string> _orphans = new();
        private bool _loading;
        /// <summary>The file's text as last saved or read, and its time and size then.</summary>
        private string _known;
        private (DateTime, long) _stamp;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Whether setting an entry's value saves the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Binds a setting: its value is the file's if the file has one, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_io)
            {
                ConfigEntryBase found = _entries.Find(e => e.Section == section && e.Key == key);
                if (found != null)
                    return found as ConfigEntry<T> ?? throw new ArgumentException(
                        $"[{section}] {key} is already bound as {found.SettingType.Name}, not {typeof(T).Name}.");

                ConfigEntry<T> entry = new(this, section, key, defaultValue, configDescription);
                _entries.Add(entry);
                if (_orphans.Remove((section, key), out string text))
                {
                    _loading = true;
                    try { entry.SetSerialized(text); }
                    finally { _loading = false; }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Writes every bound entry, and every value in the file that nothing bound, to the file.</summary>
        public void Save()
        {
            lock (_io)
            {
                StringBuilder text = new();
                if (_owner != null)
                    text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                        .AppendLine().Append("## Plugin GUID: ").AppendLine(_owner.GUID).AppendLine();

                var sections = _entries.Select(e => e.Section).Concat(_orphans.Keys.Select(k => k.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    text.Append('[').Append(section).Append(']').AppendLine().AppendLine();
                    foreach (ConfigEntryBase entry in _entries.Where(e => e.Section == section))
                    {
                        entry.Write(text);
                        text.AppendLine();
                    }
                    foreach (var orphan in _orphans.Where(o => o.Key.Section == section))
                        text.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();
                }

                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
                File.WriteAllText(ConfigFilePath, text.ToString());
                Known(text.ToString());
            }
        }

        /// <summary>Reads the file again: each bound entry whose value changed there takes it (raising SettingChanged); the file isn't saved.</summary>
        public void Reload() => Read(File.ReadAllText(ConfigFilePath));

        /// <summary>Reloads the file if it was edited since it was last saved or read; true if it was.</summary>
        internal bool ReloadIfEdited()
        {
            FileInfo file = new(ConfigFilePath);
            if (!file.Exists) return false;
            // A file system's clock is coarse: a recent file is compared whole, an older one by its time and size.
            (DateTime, long) stamp = (file.LastWriteTimeUtc, file.Length);
            if (stamp == _stamp && DateTime.UtcNow - stamp.Item1 > TimeSpan.FromSeconds(2)) return false;
            string text = File.ReadAllText(ConfigFilePath);
            if (text == _known) { _stamp = stamp; return false; }
            Read(text);
            return true;
        }

        private void Read(string content)
        {
            List<(ConfigEntryBase Entry, string Text)> changed = new();
            lock (_io)
            {
                Known(content);
                _orphans.Clear();
                string section = "";
                foreach (string raw in content.Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    _orphans[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
                }

                foreach (ConfigEntryBase entry in _entries)
                    if (_orphans.Remove((entry.Section, entry.Key), out string text)) changed.Add((entry, text));
            }

            // Outside the lock: SettingChanged handlers may read or bind entries.
            _loading = true;
            try
            {
                foreach ((ConfigEntryBase entry, string text) in changed) entry.SetSerialized(text);
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>Notes <paramref name="content"/> as what the file holds now.</summary>
        private void Known(string content)
        {
            _known = content;
            FileInfo file = new(ConfigFilePath);
            _stamp = file.Exists ? (file.LastWriteTimeUtc, file.Length) : default;
        }

        /// <summary>After an entry's value changed: saved at once unless saving is held.</summary>
        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !_loading) Save();
        }
    }

    /// <summary>A setting's text and its range of acceptable values.</summary>
    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description ?? "";
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    /// <summary>Which values a setting accepts.</summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    /// <summary>Values from <see cref="MinValue"/> to <see cref="MaxValue"/>; others are clamped into the range.</summary>
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("The maximum is below the minimum.", nameof(maxValue));
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    /// <summary>A bound setting, whatever its type.</summary>
    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        internal abstract void SetSerialized(string text);

        internal abstract void Write(StringBuilder text);
    }

    /// <summary>A bound setting of type <typeparamref name="T"/>.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = Accept(defaultValue);
        }

        public T DefaultValue { get; }

        /// <summary>The setting; a new value is clamped to the acceptable ones, raises SettingChanged and is saved (see SaveOnConfigSet).</summary>
        public T Value
        {
            get => _value;
            set
            {
                T accepted = Accept(value);
                if (EqualityComparer<T>.Default.Equals(accepted, _value)) return;
                _value = accepted;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public event EventHandler SettingChanged;

        public override Type SettingType => typeof(T);

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Accept(T value) => Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;

        /// <summary>The value in the file; text that doesn't read as a <typeparamref name="T"/> leaves the value as it is.</summary>
        internal override void SetSerialized(string text)
        {
            try { Value = Parse(text); }
            catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException or ArgumentException) { }
        }

        private static T Parse(string text)
            => typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                : typeof(T) == typeof(string) ? (T)(object)text
                : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

        private static string Format(T value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        internal override void Write(StringBuilder text)
        {
            foreach (string line in Description.Description.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                text.Append("## ").AppendLine(line.TrimEnd('\r'));
            text.Append("# Setting type: ").AppendLine(typeof(T).Name);
            text.Append("# Default value: ").AppendLine(Format(DefaultValue));
            if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            text.Append(Key).Append(" = ").AppendLine(Format(_value));
        }
    }
}
