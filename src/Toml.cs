using System.Text;

namespace UFC3Launcher;

/// <summary>
/// Edits the settings .toml.  Minimal on purpose and line-based: only
/// the keys asked for are touched, blank lines and comments never
/// moved, and the rest of the file left exactly as found.
/// </summary>
public class Toml
{
    private readonly List<string> lines;

    public Toml()
    {
        lines = File.Exists(Paths.Toml) ? File.ReadAllLines(Paths.Toml).ToList() : new();
    }

    private int Find(string key) => lines.FindIndex(l =>
    {
        var t = l.TrimStart();
        // A key matches only when its next non-space character is '=', so "size" does not match
        // "sizes = 1"; lines starting with '#' are skipped.
        return !t.StartsWith('#') && t.StartsWith(key) && t[key.Length..].TrimStart().StartsWith('=');
    });

    /// <summary>Raw value, with any quotes removed and escapes resolved.</summary>
    public string? Get(string key)
    {
        int i = Find(key);
        if (i < 0) return null;
        var v = lines[i][(lines[i].IndexOf('=') + 1)..].Trim();
        int hash = v.IndexOf(" #", StringComparison.Ordinal);
        // A trailing " #" comment is cut only from unquoted values, since a quoted string may
        // contain " #".
        if (hash >= 0 && !v.StartsWith('"')) v = v[..hash].Trim();
        if (v.Length >= 2 && v[0] == '"' && v[^1] == '"')
            return v[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
        return v.Trim('"');
    }

    public int GetInt(string key, int def) => int.TryParse(Get(key), out var v) ? v : def;
    /// <summary>
    /// Only the exact text "true" gives true; any other value present gives false, not def.
    /// </summary>
    public bool GetBool(string key, bool def) => Get(key) is { } v ? v == "true" : def;
    public string GetStr(string key, string def) => Get(key) ?? def;

    /// <summary>Sets the raw part of a key = raw line (replacing one).</summary>
    public void Set(string key, string rawValue)
    {
        int i = Find(key);
        var line = key + " = " + rawValue;
        // A missing key is appended at the end of the file.
        if (i >= 0) lines[i] = line; else lines.Add(line);
    }

    public void Set(string key, int v) => Set(key, v.ToString());
    public void Set(string key, bool v) => Set(key, v ? "true" : "false");

    /// <summary>A string value, quoted so it holds a quote or a backslash.</summary>
    public void SetStr(string key, string v) =>
        Set(key, "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");

    /// <summary>
    /// Written as UTF-8 without a byte-order mark, ending with a newline.
    /// </summary>
    public void Save() =>
        File.WriteAllText(Paths.Toml, string.Join(Environment.NewLine, lines) + Environment.NewLine,
            new UTF8Encoding(false));
}
