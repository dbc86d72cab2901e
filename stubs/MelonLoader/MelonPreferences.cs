// Stand-in for MelonLoader's preferences: categories of typed entries kept in a TOML-like text file
// ("[Category]" then "Key = value" lines, invariant culture) under the working folder.
using System.Globalization;

namespace MelonLoader;

public static class MelonPreferences
{
    /// <summary>The preferences file; relative paths resolve against the current working folder.</summary>
    public static string FilePath { get; set; } = Path.Combine("UserData", "MelonPreferences.cfg");
    public static MelonPreferences_Category CreateCategory(string identifier) => new(identifier);

    /// <summary>The file's lines, or none when it does not exist.</summary>
    internal static string[] ReadLines() => File.Exists(FilePath) ? File.ReadAllLines(FilePath) : [];
    internal static bool IsHeader(string line, out string name)
    {
        line = line.Trim();
        name = line.Length > 1 && line[0] == '[' && line[^1] == ']' ? line[1..^1].Trim() : null;
        return name != null;
    }
}

public sealed class MelonPreferences_Category
{
    public string Identifier { get; }
    readonly Dictionary<string, string> _stored = new();
    readonly List<MelonPreferences_Entry> _entries = new();

    internal MelonPreferences_Category(string identifier)
    {
        Identifier = identifier;
        string section = null;
        foreach (var line in MelonPreferences.ReadLines())
        {
            if (MelonPreferences.IsHeader(line, out var name)) { section = name; continue; }
            var eq = line.IndexOf('=');
            // A value is the trimmed text after the first '=', with none of the TOML unquoting
            // that MelonLoader does, so a quoted string keeps its quotes.
            if (section == identifier && eq > 0 && !line.TrimStart().StartsWith('#')) _stored[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
    }

    /// <summary>The entry takes the file's value when present and parseable, else the default.</summary>
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
    {
        var entry = new MelonPreferences_Entry<T>(identifier, default_value);
        if (_stored.TryGetValue(identifier, out var text) && MelonPreferences_Entry<T>.TryParse(text, out var value)) entry.Value = value;
        _entries.RemoveAll(e => e.Identifier == identifier);
        _entries.Add(entry);
        return entry;
    }

    /// <summary>Rewrites this category's section of the file and keeps every other section.</summary>
    public void SaveToFile(bool printmsg = true)
    {
        var output = new List<string>();
        bool inOwn = false, written = false;
        void WriteOwn()
        {
            output.Add($"[{Identifier}]");
            foreach (var e in _entries) output.Add($"{e.Identifier} = {e.Text}");
            output.Add("");
            written = true;
        }
        foreach (var line in MelonPreferences.ReadLines())
        {
            if (MelonPreferences.IsHeader(line, out var name))
            {
                inOwn = name == Identifier;
                if (inOwn) { if (!written) WriteOwn(); continue; }
            }
            if (!inOwn) output.Add(line);
        }
        if (!written) { if (output.Count > 0 && output[^1].Trim().Length > 0) output.Add(""); WriteOwn(); }
        var folder = Path.GetDirectoryName(Path.GetFullPath(MelonPreferences.FilePath));
        Directory.CreateDirectory(folder);
        File.WriteAllLines(MelonPreferences.FilePath, output);
        if (printmsg) Console.Out.WriteLine($"[MelonLoader] Saved preferences category {Identifier}");
    }
}

public abstract class MelonPreferences_Entry
{
    public string Identifier { get; protected init; }
    /// <summary>The value as written to the file.</summary>
    internal abstract string Text { get; }
}

public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    public T Value { get; set; }
    internal MelonPreferences_Entry(string identifier, T value) { Identifier = identifier; Value = value; }

    internal override string Text => Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Only bool, float and int are read back. Any other type, string included, never parses here,
    /// so its entry keeps the default, though MelonLoader's preferences also store strings and
    /// other types.
    /// </summary>
    internal static bool TryParse(string text, out T value)
    {
        object parsed = null;
        if (typeof(T) == typeof(bool) && bool.TryParse(text, out var b)) parsed = b;
        else if (typeof(T) == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) parsed = f;
        else if (typeof(T) == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) parsed = i;
        value = parsed is T t ? t : default;
        return parsed != null;
    }
}
