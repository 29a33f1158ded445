/*
 * Stand-in for BepInEx's config file: Bind reads a key from the file when it holds it, else takes
 * the default, keeps the value inside an acceptable range, and writes the file with every bound entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public class ConfigFile
{
    readonly string path;
    readonly Dictionary<(string Section, string Key), string> read = new();
    readonly List<(string Section, string Key, string Description, Func<object?> Value)> bound = new();

    public ConfigFile(string path)
    {
        this.path = path;
        if (!File.Exists(path)) return;
        var section = "";
        foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
        {
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
            else if (!line.StartsWith('#') && line.Split('=', 2) is [var key, var value])
                read[(section, key.Trim())] = value.Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        var entry = new ConfigEntry<T>(configDescription.AcceptableValues) { Value = defaultValue };
        if (read.TryGetValue((section, key), out var text))
            entry.Value = (T) Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        bound.Add((section, key, configDescription.Description, () => entry.Value));
        Save();
        return entry;
    }

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var file = new StreamWriter(path);
        foreach (var group in bound.GroupBy(b => b.Section))
        {
            file.WriteLine($"[{group.Key}]");
            foreach (var entry in group)
                file.WriteLine(FormattableString.Invariant($"\n## {entry.Description}\n{entry.Key} = {entry.Value()}"));
            file.WriteLine();
        }
    }
}

public class ConfigEntry<T>(AcceptableValueBase? acceptableValues)
{
    T value = default!;

    public T Value
    {
        get => value;
        // In this stub, setting Value only clamps and stores it. BepInEx also raises
        // SettingChanged and, with SaveOnConfigSet on by default, rewrites the file.
        set => this.value = acceptableValues == null ? value : (T) acceptableValues.Clamp(value!);
    }
}

public class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
{
    public string Description { get; } = description;
    public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

/// <summary>
/// This stub does not check that minValue is below maxValue. BepInEx's constructor throws an
/// ArgumentException when it is not.
/// </summary>
public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
{
    public override object Clamp(object value)
    {
        var v = (T) value;
        return v.CompareTo(minValue) < 0 ? minValue : v.CompareTo(maxValue) > 0 ? maxValue : v;
    }
}
