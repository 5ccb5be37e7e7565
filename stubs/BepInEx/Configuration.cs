// Stand-in for BepInEx.Configuration (BepInEx plug-in loader): a working configuration. A ConfigFile
// binds entries and saves them to, and reloads them from, its ".cfg" text file ("[Section]",
// "#" comments, "Key = Value"). Keys in the file that nothing binds are kept and written back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    static readonly char[] invalid = { '=', '\n', '\r', '\t', '[', ']', '"', '\'', '\\' };

    public ConfigDefinition(string section, string key)
    {
        Check(section, nameof(section));
        Check(key, nameof(key));
        Section = section;
        Key = key;
    }

    static void Check(string text, string name)
    {
        if (string.IsNullOrWhiteSpace(text) || text != text.Trim() || text.IndexOfAny(invalid) >= 0)
            throw new ArgumentException("Invalid config " + name + ": '" + text + "'", name);
    }

    public string Section { get; }
    public string Key { get; }

    public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description ?? throw new ArgumentNullException(nameof(description));
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public static ConfigDescription Empty { get; } = new("");
}

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) => ValueType = valueType;

    public Type ValueType { get; }
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue", nameof(maxValue));
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public virtual T MinValue { get; }
    public virtual T MaxValue { get; }

    public override object Clamp(object value)
    {
        var typed = (T)value;
        return MinValue.CompareTo(typed) > 0 ? MinValue : MaxValue.CompareTo(typed) < 0 ? MaxValue : typed;
    }

    public override bool IsValid(object value) => value is T typed && MinValue.CompareTo(typed) <= 0 && MaxValue.CompareTo(typed) >= 0;
    public override string ToDescriptionString() =>
        "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
}

public abstract class ConfigEntryBase
{
    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
    {
        ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        SettingType = settingType;
        Description = configDescription ?? ConfigDescription.Empty;
        if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            throw new ArgumentException("AcceptableValues is for " + Description.AcceptableValues.ValueType.Name + ", the setting is " + settingType.Name);
        DefaultValue = defaultValue;
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    // Text that does not convert leaves the value as it is (a warning is logged).
    public void SetSerializedValue(string value)
    {
        try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
        catch (Exception error) when (error is FormatException or ArgumentException or OverflowException or InvalidCastException)
        {
            Logger.Raise(LogLevel.Warning, "BepInEx", "Config value of " + Definition + " is not a valid " + SettingType.Name + ": '" + value + "'");
        }
    }

    protected T ClampValue<T>(T value)
    {
        var rule = Description.AcceptableValues;
        return rule == null || rule.IsValid(value) ? value : (T)rule.Clamp(value);
    }

    protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(this);

    internal void WriteDescription(StringBuilder text)
    {
        if (Description.Description.Length != 0)
            foreach (var line in Description.Description.Split('\n')) text.Append("## ").AppendLine(line.TrimEnd('\r'));
        text.Append("# Setting type: ").AppendLine(SettingType.Name);
        text.Append("# Default value: ").AppendLine(TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
        if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
        else if (SettingType.IsEnum) text.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(SettingType)));
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T typedValue;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        : base(configFile, definition, typeof(T), defaultValue, configDescription) => typedValue = ClampValue(defaultValue);

    public event EventHandler SettingChanged;

    public T Value
    {
        get => typedValue;
        set
        {
            value = ClampValue(value);
            if (EqualityComparer<T>.Default.Equals(typedValue, value)) return;
            typedValue = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            OnSettingChanged(this);
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }
    public override string ToString() => Definition + " = " + GetSerializedValue();
}

/// <summary>
/// BepInEx's ConfigFile is also a dictionary of its entries; this stub exposes only Keys and an
/// indexer.
/// </summary>
public class ConfigFile
{
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    readonly Dictionary<ConfigDefinition, string> orphans = new();
    readonly BepInPlugin owner;
    bool loading;

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
        owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public ICollection<ConfigDefinition> Keys => entries.Keys;
    public ConfigEntryBase this[ConfigDefinition key] => entries[key];

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
        Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    // Binding a bound key again returns the entry bound first (same type) or throws (other type).
    // A value for the key read from the file is applied here.
    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T).Name + " is not supported by the config system.");
        if (entries.TryGetValue(configDefinition, out var bound))
            return bound as ConfigEntry<T> ?? throw new InvalidOperationException(configDefinition + " is already bound as " + bound.SettingType.Name);
        var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
        entries.Add(configDefinition, entry);
        if (orphans.Remove(configDefinition, out var text)) Load(() => entry.SetSerializedValue(text));
        if (SaveOnConfigSet) Save();
        return entry;
    }

    public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

    public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
    {
        entry = entries.TryGetValue(configDefinition, out var bound) ? bound as ConfigEntry<T> : null;
        return entry != null;
    }

    // The file is the truth: bound entries take its values, other keys become the orphans.
    public void Reload()
    {
        var values = new Dictionary<ConfigDefinition, string>();
        var section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
            int split = line.IndexOf('=');
            if (split <= 0 || section.Length == 0) continue;
            try { values[new ConfigDefinition(section, line[..split].Trim())] = line[(split + 1)..].Trim(); }
            catch (ArgumentException) { }
        }
        // BepInEx raises a ConfigReloaded event after a reload; this stub has no such event.
        orphans.Clear();
        Load(() =>
        {
            foreach (var pair in values)
                if (entries.TryGetValue(pair.Key, out var entry)) entry.SetSerializedValue(pair.Value);
                else orphans[pair.Key] = pair.Value;
        });
    }

    public void Save()
    {
        var text = new StringBuilder();
        if (owner != null)
            text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version).AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
        foreach (var section in entries.Keys.Concat(orphans.Keys).Select(key => key.Section).Distinct().OrderBy(name => name, StringComparer.Ordinal))
        {
            text.Append('[').Append(section).AppendLine("]");
            foreach (var entry in entries.Values.Where(entry => entry.Definition.Section == section))
            {
                text.AppendLine();
                entry.WriteDescription(text);
                text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue());
            }
            foreach (var orphan in orphans.Where(pair => pair.Key.Section == section))
                text.AppendLine().Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value);
            text.AppendLine();
        }
        var directory = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var temporary = ConfigFilePath + ".tmp";
        File.WriteAllText(temporary, text.ToString(), new UTF8Encoding(false));
        File.Move(temporary, ConfigFilePath, true);
    }

    /// <summary>
    /// This stub only saves here; BepInEx's ConfigFile first raises its own SettingChanged event
    /// with the changed entry, and this stub has no such event.
    /// </summary>
    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        if (!loading && SaveOnConfigSet) Save();
    }

    // Values applied while loading do not write the file back.
    void Load(Action apply)
    {
        loading = true;
        try { apply(); }
        finally { loading = false; }
    }
}
