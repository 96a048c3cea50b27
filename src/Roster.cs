using System.Text.RegularExpressions;

namespace UFC3Launcher;

/// <summary>
/// A fighter of the roster the music selector is built from: the name and
/// the song ids the fighter carries.
/// </summary>
public sealed record RosterFighter(string Name, List<int> Ids)
{
    /// <summary>song ids this fighter's DLC carries; empty when there is none.</summary>
    public HashSet<int> DlcIds { get; init; } = new();
}

/// <summary>
/// The game's roster: the numbers of its PlayerParam files (game files, mods, installed DLC),
/// named from the fighters_LANG.toml beside them.
/// </summary>
public static class Roster
{
    /// <summary>Every fighter number, one fighter per name: versions, PRIDE and DLC numbers of a fighter go together.</summary>
    public static List<RosterFighter> Load(string assets, string mods, string lang = "EN", string? userData = null)
    {
        var found = new List<(int Id, bool Dlc)>();
        var names = new Dictionary<int, string>();
        void Read(string root, string prefix, bool dlc)
        {
            if (!Directory.Exists(root)) return;                 // no mods or no DLC installed is the common case
            // Grouping by folder reads each folder's fighters_LANG.toml once, together with that
            // folder's files.
            foreach (var dir in Directory.GetFiles(root, prefix + "*.bin", SearchOption.AllDirectories).GroupBy(Path.GetDirectoryName))
            {
                foreach (var f in dir)
                    if (int.TryParse(Path.GetFileNameWithoutExtension(f)[prefix.Length..], out var id)) found.Add((id, dlc));
                var table = Path.Combine(dir.Key!, "fighters_" + lang + ".toml");
                if (File.Exists(table))
                    foreach (Match m in Regex.Matches(File.ReadAllText(table), "^\\s*(\\d+)\\s*=\\s*\"([^\"]*)\"", RegexOptions.Multiline))
                        names[int.Parse(m.Groups[1].Value)] = m.Groups[2].Value;
            }
        }
        Read(assets, "PlayerParam", false);
        Read(mods, "PlayerParam", false);
        // Same folder layout ImportDlc unpacks into, for this title id and content type 00000002.
        if (userData != null) Read(Path.Combine(userData, "0000000000000000", "5451087D", "00000002"), "PlayerParamDLC", true);
        // Ids sharing a name become one fighter, an unnamed id stands alone as "Fighter N", and
        // Distinct collapses ids found in both game files and mods.
        return found.GroupBy(f => names.TryGetValue(f.Id, out var n) ? n : "Fighter " + f.Id)
            .Select(g => new RosterFighter(g.Key, g.Select(f => f.Id).Distinct().OrderBy(i => i).ToList()) { DlcIds = new(g.Where(f => f.Dlc).Select(f => f.Id)) })
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
