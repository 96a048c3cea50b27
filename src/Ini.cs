/*
 * Holds a file as a list of its raw lines, so Set edits or inserts single lines and Save writes
 * every other line back unchanged, comments included. Keys are looked up only between a section
 * header and the next header.
 */
namespace UFC3Launcher;

using System.Text;

/// <summary> Minimal INI (comment-preserving) for the tool's config files. </summary>
public class Ini
{
    private readonly string path;
    private readonly List<string> lines;
    private readonly string cr;

    private Ini(string path, string text)
    {
        this.path = path;
        // Splitting on '\n' leaves a trailing '\r' on each line of a CRLF file. cr is appended to
        // new lines so they match the file's endings.
        this.cr = text.Contains("\r\n") ? "\r" : "";
        this.lines = text.Split('\n').ToList();
        // A file ending in a newline splits with a final empty element, for example "a=1\n"
        // becomes ["a=1", ""]. It is dropped because Save adds the newline back.
        if (lines.Count > 0 && lines[^1] == "") lines.RemoveAt(lines.Count - 1);
    }

    public static Ini Load(string path) =>
        new(path, File.Exists(path) ? File.ReadAllText(path) : "");

    private static bool IsSection(string l, out string name)
    {
        var t = l.Trim();
        // Requires more than two characters, so "[]" is not a section.
        name = t.Length > 2 && t[0] == '[' && t[^1] == ']' ? t[1..^1] : "";
        return name.Length > 0;
    }

    private int Section(string section)
    {
        for (var i = 0; i < lines.Count; i++)
            if (IsSection(lines[i], out var s) && s.Equals(section, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    private int Key(string section, string key)
    {
        var from = section == "" ? -1 : Section(section);
        if (from < 0 && section != "") return -1;
        for (var i = from + 1; i < lines.Count && !IsSection(lines[i], out _); i++)
        {
            var l = lines[i].TrimStart();
            var eq = l.IndexOf('=');
            // Skips comments and lines with no key before '='.
            if (eq <= 0 || l.StartsWith(';') || l.StartsWith('#')) continue;
            if (l[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }

    public string? Get(string section, string key)
    {
        var i = Key(section, key);
        if (i < 0) return null;
        var l = lines[i];
        return l[(l.IndexOf('=') + 1)..].Trim();
    }

    public void Set(string section, string key, string value)
    {
        var i = Key(section, key);
        if (i >= 0)
        {
            var l = lines[i];
            // Keeps the original key spelling and spacing up to '=', and restores a trailing '\r'.
            lines[i] = l[..(l.IndexOf('=') + 1)] + value + (l.EndsWith('\r') ? "\r" : "");
            return;
        }
        // Inserted at the top, so the key lands before any header.
        if (section == "") { lines.Insert(0, $"{key}={value}{cr}"); return; }
        var s = Section(section);
        if (s < 0)
        {
            // Adds a blank separator line before the new section header.
            if (lines.Count > 0 && lines[^1].Trim() != "") lines.Add(cr);
            lines.Add($"[{section}]{cr}");
            s = lines.Count - 1;
        }
        lines.Insert(s + 1, $"{key}={value}{cr}");
    }

    public void Save() => File.WriteAllText(path, string.Join("\n", lines) + "\n", new UTF8Encoding(false));
}
