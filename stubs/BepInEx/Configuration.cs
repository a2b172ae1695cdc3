// Stand-in for the BepInEx mod loader's settings file: [Section] headers, "Key = Value" lines and
// "#" comments. Values already in the file are used; every bound setting is written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public class ConfigFile
{
    readonly string path;
    /// <summary>Values read from the file, keyed by section and key.</summary>
    readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
    readonly List<(string Section, string Key, string Description, Func<string> Text)> bound =
        new List<(string, string, string, Func<string>)>();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        path = configPath;
        if (File.Exists(path))
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    var i = line.IndexOf('=');
                    read[(section, line.Substring(0, i).Trim())] = line.Substring(i + 1).Trim();
                }
            }
        }
        if (saveOnInit) Save();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        var entry = new ConfigEntry<T> { Value = defaultValue };
        if (read.TryGetValue((section, key), out var text))
        {
            // A value that does not parse keeps the default.
            try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is OverflowException) { }
        }
        bound.Add((section, key, description, () => entry.Value is bool b
            ? (b ? "true" : "false")
            : Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
        Save();
        return entry;
    }

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var lines = new List<string>();
        // Keys in the file that no Bind named are dropped here; BepInEx writes them back as
        // orphaned entries.
        foreach (var section in bound.GroupBy(e => e.Section))
        {
            lines.Add($"[{section.Key}]");
            foreach (var e in section)
            {
                lines.Add("");
                lines.Add("# " + e.Description);
                lines.Add($"{e.Key} = {e.Text()}");
            }
            lines.Add("");
        }
        File.WriteAllLines(path, lines);
    }
}

public class ConfigEntry<T>
{
    /// <summary>
    /// Setting Value does not save here; in BepInEx the set saves the file when SaveOnConfigSet is
    /// on, its default.
    /// </summary>
    public T Value { get; set; }
}
