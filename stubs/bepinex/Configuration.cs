// Stand-in for BepInEx.Configuration: a .cfg file of typed entries in BepInEx's text format. Values
// found in the file are applied when their entry is bound; setting a value clamps it to the entry's
// acceptable values, raises SettingChanged and (with SaveOnConfigSet) rewrites the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    // Values read from the file whose entry is not bound (yet); they are kept when saving.
    private readonly Dictionary<ConfigDefinition, string> _orphans = new();
    private readonly BepInPlugin _owner;

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = configPath;
        _owner = ownerMetadata;
        if (File.Exists(configPath)) Read();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>
    /// BepInEx's Bind throws ArgumentException for a type its TomlTypeConverter cannot convert;
    /// this stub binds any T.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var definition = new ConfigDefinition(section, key);
        if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
        _entries.Add(definition, entry);
        if (_orphans.Remove(definition, out var text)) entry.SetSerializedValue(text);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    public void Save()
    {
        var text = new StringBuilder();
        if (_owner != null)
            text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}")
                .AppendLine($"## Plugin GUID: {_owner.GUID}").AppendLine();
        var all = _entries.Select(e => (e.Key, Entry: e.Value, Text: (string)null))
            .Concat(_orphans.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
        foreach (var section in all.GroupBy(e => e.Key.Section).OrderBy(s => s.Key, StringComparer.Ordinal))
        {
            text.AppendLine($"[{section.Key}]").AppendLine();
            foreach (var (definition, entry, orphan) in section)
            {
                entry?.WriteDescription(text);
                text.AppendLine($"{definition.Key} = {entry?.GetSerializedValue() ?? orphan}").AppendLine();
            }
        }
        var dir = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    internal void OnSettingChanged()
    {
        if (SaveOnConfigSet) Save();
        // The event args here carry nothing, while BepInEx's SettingChangedEventArgs carries
        // ChangedSetting, the entry that changed.
        SettingChanged?.Invoke(this, new SettingChangedEventArgs());
    }

    private void Read()
    {
        var section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                continue;
            }
            var eq = line.IndexOf('=');
            if (eq > 0) _orphans[new ConfigDefinition(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
    }
}

public sealed record ConfigDefinition(string Section, string Key)
{
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        // A null description becomes "" here, whereas BepInEx's ConfigDescription throws
        // ArgumentNullException; this stub also takes no tags.
        Description = description ?? "";
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public sealed class SettingChangedEventArgs : EventArgs
{
}

public abstract class ConfigEntryBase
{
    private static ManualLogSource s_log;

    private protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType,
        object defaultValue, ConfigDescription description)
    {
        ConfigFile = file;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
        if (Description.AcceptableValues is { } values && !settingType.IsAssignableFrom(values.ValueType))
            throw new ArgumentException($"AcceptableValues of {definition} are for {values.ValueType.Name}, not {settingType.Name}");
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ToText(BoxedValue);

    // A value that does not parse is ignored with a warning, as BepInEx does.
    public void SetSerializedValue(string value)
    {
        try
        {
            BoxedValue = TomlTypeConverter.ToValue(value, SettingType);
        }
        catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or InvalidCastException)
        {
            (s_log ??= new ManualLogSource("BepInEx")).LogWarning(
                $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
        }
    }

    internal void WriteDescription(StringBuilder text)
    {
        if (Description.Description.Length > 0) text.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
        text.AppendLine("# Setting type: " + SettingType.Name);
        text.AppendLine("# Default value: " + TomlTypeConverter.ToText(DefaultValue));
        if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
        else if (SettingType.IsEnum) text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
    }
}

/// <summary>
/// BepInEx's ConfigEntry&lt;T&gt; also raises its own SettingChanged event; this stub only raises
/// the file's event.
/// </summary>
public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(file, definition, typeof(T), defaultValue, description) => _value = defaultValue;

    public T Value
    {
        get => _value;
        set
        {
            if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            ConfigFile.OnSettingChanged();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) => ValueType = valueType;

    public Type ValueType { get; }

    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    /// <summary>
    /// This stub does not check the bounds, whereas BepInEx's AcceptableValueRange throws
    /// ArgumentException when minValue is not lower than maxValue.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

    public override string ToDescriptionString() =>
        $"# Acceptable value range: From {TomlTypeConverter.ToText(MinValue)} to {TomlTypeConverter.ToText(MaxValue)}";
}

// Text form of setting values: invariant numbers, lower-case booleans, enums by name, escaped strings.
internal static class TomlTypeConverter
{
    public static string ToText(object value) => value switch
    {
        bool b => b ? "true" : "false",
        string s => s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t"),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? "",
    };

    public static object ToValue(string text, Type type)
    {
        if (type.IsEnum) return Enum.Parse(type, text, true);
        if (type != typeof(string)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        var s = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '\\' || i + 1 == text.Length)
            {
                s.Append(text[i]);
                continue;
            }
            var c = text[++i];
            s.Append(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => c });
        }
        return s.ToString();
    }
}
