/*
 * Stand-in for BepInEx's settings: a cfg file of [Section] and Key = value lines, typed entries
 * with their descriptions and allowed values, and the text form of each value. Not BepInEx itself;
 * only what the toolkit, the example host and the tests call.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace BepInEx.Configuration;

/// <summary>Where a setting sits in its file.</summary>
public sealed record ConfigDefinition(string Section, string Key);

/// <summary>What a setting says about itself: its text, the values it takes and its tags.</summary>
public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
{
    public string Description { get; } = description ?? "";
    public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    public object[] Tags { get; } = tags ?? [];
}

/// <summary>Which values a setting takes; any other is brought to the nearest one it takes.</summary>
public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

/// <summary>Values from a least to a most, both included.</summary>
public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; } = minValue;
    public T MaxValue { get; } = maxValue;

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}

/// <summary>The listed values only; any other becomes the first of them.</summary>
public sealed class AcceptableValueList<T>(params T[] acceptableValues) : AcceptableValueBase where T : IEquatable<T>
{
    public T[] AcceptableValues { get; } = acceptableValues;

    public override object Clamp(object value) =>
        value is T typed && AcceptableValues.Contains(typed) ? value : AcceptableValues[0];
}

/// <summary>The setting that changed.</summary>
public sealed class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
{
    public ConfigEntryBase ChangedSetting { get; } = changedSetting;
}

/// <summary>One setting of a cfg file, whatever its type.</summary>
public abstract class ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
    object defaultValue, ConfigDescription description)
{
    public ConfigFile ConfigFile { get; } = configFile;
    public ConfigDefinition Definition { get; } = definition;
    public ConfigDescription Description { get; } = description;
    public Type SettingType { get; } = settingType;
    public object DefaultValue { get; } = defaultValue;
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
}

/// <summary>One setting of type <typeparamref name="T"/>.</summary>
public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _typedValue;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        _typedValue = Clamp(defaultValue);
    }

    /// <summary>The value, kept within the allowed values; a real change is told to the file.</summary>
    public T Value
    {
        get => _typedValue;
        set
        {
            value = Clamp(value);
            if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
            _typedValue = value;
            ConfigFile.OnSettingChanged(this);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    /// <summary>Takes the file's text as the value without telling anyone, as it was there first.</summary>
    internal void Load(string text) => _typedValue = Clamp((T)TomlTypeConverter.ConvertToValue(text, typeof(T)));

    private T Clamp(T value) => Description.AcceptableValues is { } allowed ? (T)allowed.Clamp(value) : value;
}

/// <summary>A cfg file: its settings, read from and saved to disk.</summary>
public class ConfigFile
{
    private readonly List<ConfigEntryBase> _entries = [];
    /// <summary>Values found in the file for settings that are not bound yet.</summary>
    private readonly Dictionary<ConfigDefinition, string> _unbound = [];

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath)) Read();
        if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    /// <summary>Whether every change and every new setting is saved at once.</summary>
    public bool SaveOnConfigSet { get; set; } = true;

    public ICollection<ConfigEntryBase> Values
    {
        get { lock (_entries) return _entries.ToArray(); }
    }

    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>The setting, made at its default unless the file has a value for it; the same entry when bound again.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var definition = new ConfigDefinition(section, key);
        ConfigEntry<T> entry;
        lock (_entries)
        {
            if (_entries.Find(e => e.Definition == definition) is { } bound) return (ConfigEntry<T>)bound;
            entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_unbound.Remove(definition, out var text)) entry.Load(text);
            _entries.Add(entry);
        }
        if (SaveOnConfigSet) Save();
        return entry;
    }

    /// <summary>Writes every setting under its section, its description as comments.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        var text = new StringBuilder();
        foreach (var section in Values.GroupBy(e => e.Definition.Section))
        {
            text.Append('[').Append(section.Key).Append("]\n");
            foreach (var entry in section)
            {
                text.Append('\n');
                foreach (var line in entry.Description.Description.Split('\n'))
                    if (line.Length > 0) text.Append("## ").Append(line).Append('\n');
                text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
                text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
            }
            text.Append('\n');
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        if (SaveOnConfigSet) Save();
    }

    private void Read()
    {
        var section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
            else if (line.Length > 0 && !line.StartsWith('#') && line.IndexOf('=') is > 0 and var at)
                _unbound[new ConfigDefinition(section, line[..at].Trim())] = line[(at + 1)..].Trim();
        }
    }
}

/// <summary>Values to and from their text in a cfg file.</summary>
public static class TomlTypeConverter
{
    public static string ConvertToString(object value, Type valueType)
    {
        if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
        return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
    }

    public static object ConvertToValue(string value, Type valueType)
    {
        if (valueType == typeof(string)) return value;
        if (valueType.IsEnum) return Enum.Parse(valueType, value, ignoreCase: true);
        if (valueType == typeof(bool)) return bool.Parse(value);
        return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
    }
}
