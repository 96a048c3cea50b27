namespace UFC3Launcher;

using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Install/uninstall of a single mod pack: one zip into .\mods, with a record on disk of exactly
/// what went in so the uninstall is a reliable undo. Every entry of the pack must lie inside
/// .\mods. Files the pack replaces are moved into a backup folder and put back on uninstall;
/// installing over an installed pack uninstalls that one first.
/// </summary>
public static class ModPack
{
    /// <summary>
    /// The record and the backup live inside .\mods, so SafeRel refuses any entry that would touch
    /// them.
    /// </summary>
    private const string RecordName = "modpack-installed.json";
    private const string BackupName = ".modpack-backup";
    /// <summary> Marker file a real pack carries in .\mods. </summary>
    public const string MarkerName = "ufc3_modpack.marker";
    /// <summary>
    /// Compared with the start of the marker's first line, ordinal and case-sensitive.
    /// </summary>
    public const string MarkerMagic = "UFC3-MODPACK-MARKER";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true, WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    public class Manifest
    {
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string Game { get; set; } = "";
        /// <summary> Launcher version the pack expects; an older launcher warns before installing. </summary>
        [JsonPropertyName("requires_launcher")] public string RequiresLauncher { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// The number of files the pack declares. A value of 0 skips the count check.
        /// </summary>
        public int Files { get; set; }
    }

    public class Record
    {
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string Installed { get; set; } = "";
        /// <summary> Relative paths of every file the pack put in. </summary>
        public List<string> Files { get; set; } = [];
        /// <summary> Relative paths of the files the pack replaced, saved into the backup folder. </summary>
        public List<string> Backed { get; set; } = [];
    }

    public static string RecordPath => Path.Combine(Paths.Mods, RecordName);
    private static string BackupDir => Path.Combine(Paths.Mods, BackupName);

    /// <summary> Whether .\mods carries the real pack's marker. </summary>
    public static bool MarkerPresent
    {
        get
        {
            try
            {
                var m = Path.Combine(Paths.Mods, MarkerName);
                if (!File.Exists(m)) return false;
                using var reader = new StreamReader(m);
                // Any read error counts as no marker.
                return (reader.ReadLine() ?? "").StartsWith(MarkerMagic, StringComparison.Ordinal);
            }
            catch { return false; }
        }
    }

    /// <summary> The installed record, or null when nothing is installed. </summary>
    public static Record? Installed()
    {
        // A missing or unreadable record counts as nothing installed.
        try { return JsonSerializer.Deserialize<Record>(File.ReadAllText(RecordPath), Json); }
        catch { return null; }
    }

    /// <summary> The part after "mods\\" of a safe zip path, or null when the entry is not mods\\. </summary>
    /// <exception cref="InvalidDataException"> Any escape attempt: a path that is not under mods\ and within it. </exception>
    public static string? SafeRel(string entryName)
    {
        var p = entryName.Replace('\\', '/');
        // Refused before anything else, even for entries outside mods\.
        if (p.Split('/').Contains("..") || p.Contains(':') || p.StartsWith('/'))
            throw new InvalidDataException($"Unsafe path in the pack: {entryName}");
        if (!p.StartsWith("mods/", StringComparison.OrdinalIgnoreCase))
            return null;                                               // not under mods\
        // "mods/sub/a.pak" gives "sub/a.pak". The prefix match ignores case.
        var rel = p[5..];
        // Folder entries return "", and callers skip them.
        if (rel.Length == 0 || rel.EndsWith('/'))
            return "";                                                 // a folder entry
        var parts = rel.Split('/');
        // Empty or "." segments, as in "mods/a//b", are refused rather than normalised.
        if (parts.Any(s => s == "." || s == ""))
            throw new InvalidDataException($"Unsafe path in the pack: {entryName}");
        var full = Path.GetFullPath(Path.Combine(Paths.Mods, rel));
        // The resolved path must lie strictly below the mods folder, never on it.
        if (!full.StartsWith(Path.GetFullPath(Paths.Mods).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Unsafe path in the pack: {entryName}");
        // Never our own internals.
        if (parts[0].Equals(BackupName, StringComparison.OrdinalIgnoreCase)
            || rel.Equals(RecordName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Unsafe path in the pack: {entryName}");
        // Returned with forward slashes, which Path.Combine on Windows accepts.
        return string.Join('/', parts);
    }

    /// <summary> What Inspect and Install both need from the archive. </summary>
    public class Checked
    {
        public Manifest Info = new();
        public List<(ZipArchiveEntry Entry, string Rel)> Entries = [];
        public List<string> Warnings = [];
    }

    /// <summary> Reads and validates the pack: every entry inside mods\, manifest readable. </summary>
    public static Checked Check(ZipArchive zip)
    {
        var manifestEntry = zip.GetEntry("modpack.json")
            ?? throw new InvalidDataException("This is not a UFC 3 mod pack (modpack.json is missing).");
        var r = new Checked();
        try
        {
            using var s = manifestEntry.Open();
            r.Info = JsonSerializer.Deserialize<Manifest>(s, Json) ?? throw new InvalidDataException("empty");
        }
        catch (Exception e) when (e is JsonException or InvalidDataException)
        {
            throw new InvalidDataException("modpack.json is damaged or not valid.");
        }
        var man = r.Info;
        if (!man.Game.Equals("UFC3", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"This mod pack is for \"{(man.Game == "" ? "an unknown game" : man.Game)}\", not UFC 3.");
        if (string.IsNullOrWhiteSpace(man.Name))
            throw new InvalidDataException("modpack.json has no name.");
        foreach (var e in zip.Entries)
        {
            var rel = SafeRel(e.FullName);
            // Null (outside mods\) and "" (a folder) are left out.
            if (!string.IsNullOrEmpty(rel)) r.Entries.Add((e, rel));
        }
        if (r.Entries.Count == 0) throw new InvalidDataException("The pack has no files in mods\\.");
        // When a count is declared, it must match exactly.
        if (man.Files > 0 && man.Files != r.Entries.Count)
            throw new InvalidDataException(
                $"The pack should hold {man.Files} files but has {r.Entries.Count}: the download is incomplete or damaged.");
        // Only a warning. The install still goes ahead.
        if (man.RequiresLauncher is not "" and var required && AppVersion.Newer(required, AppVersion.Launcher))
            r.Warnings.Add($"This pack needs launcher {required} or newer (this is {AppVersion.Launcher}). Some of it may not work.");
        return r;
    }

    /// <summary> Pack details for display, or throws with the reason the pack is not installable. </summary>
    public static (Manifest Info, int Count, List<string> Warnings) Inspect(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var c = Check(zip);
        return (c.Info, c.Entries.Count, c.Warnings);
    }

    /// <summary>
    /// Installs the pack: refuses paths outside mods, backs up replaced files, extracts, writes
    /// the record. Returns a one-line summary. The record is written before the first file so
    /// even a cancelled install leaves something Uninstall can undo.
    /// </summary>
    public static string Install(string zipPath, Action<string, double> progress, CancellationToken ct)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var checkedPack = Check(zip);
        // Check runs first, so an invalid pack leaves the current install untouched.
        if (Installed() != null)
        {
            Uninstall(progress);   // the replaced install restores its backups and removes its files first
        }
        Directory.CreateDirectory(Paths.Mods);
        var record = new Record { Name = checkedPack.Info.Name, Version = checkedPack.Info.Version, Installed = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
        File.WriteAllText(RecordPath, JsonSerializer.Serialize(record, Json));   // written up front: even a cancelled install stays undoable

        var i = 0;
        try
        {
            foreach (var (entry, rel) in checkedPack.Entries)
            {
                ct.ThrowIfCancellationRequested();
                progress("Installing " + rel, checkedPack.Entries.Count == 0 ? 0 : (double)i++ / checkedPack.Entries.Count);
                var dest = Path.Combine(Paths.Mods, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (File.Exists(dest))   // an existing file is moved into the backup first
                {
                    var bak = Path.Combine(BackupDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(bak)!);
                    // The backup happens before extraction. If extraction then fails, rel is in
                    // Backed but not in Files, which Uninstall covers.
                    File.Move(dest, bak, overwrite: true);
                    record.Backed.Add(rel);
                }
                // Extracting under a temp name first keeps a half-written file from taking dest's
                // name.
                var tmp = dest + ".packtmp";
                entry.ExtractToFile(tmp, overwrite: true);
                File.Move(tmp, dest, overwrite: true);
                record.Files.Add(rel);
            }
        }
        finally
        {
            File.WriteAllText(RecordPath, JsonSerializer.Serialize(record, Json));   // the files that DID go in stay recorded
        }
        progress("Done", 1);
        return $"Installed \"{record.Name}\" {record.Version}: {record.Files.Count} files.";
    }

    /// <summary> Removes exactly what the record says, restores backups, drops the record. </summary>
    public static string Uninstall(Action<string, double> progress)
    {
        var rec = Installed() ?? throw new InvalidOperationException("No mod pack is installed.");
        int i = 0;
        var all = rec.Files.Union(rec.Backed).ToList();   // a backed-up file whose extraction failed is in Backed only
        foreach (var recorded in all)
        {
            progress("Removing " + recorded, all.Count == 0 ? 0 : (double)i++ / all.Count);
            // The record is JSON on disk, so its paths are checked again before anything is
            // deleted.
            var rel = SafeRel("mods/" + recorded) ?? throw new InvalidDataException("bad record");
            var target = Path.Combine(Paths.Mods, rel);
            if (File.Exists(target)) File.Delete(target);
            var bak = Path.Combine(BackupDir, recorded);
            // A backed-up file goes back in place. Otherwise the emptied folders are pruned.
            if (rec.Backed.Contains(recorded) && File.Exists(bak))
                File.Move(bak, target);
            else
                PruneEmptyDirs(Path.GetDirectoryName(target)!);
        }
        if (Directory.Exists(BackupDir))
            try { Directory.Delete(BackupDir, recursive: true); } catch { }
        // The record goes last, so an uninstall that fails midway can be run again.
        File.Delete(RecordPath);
        return $"Uninstalled \"{rec.Name}\": {rec.Files.Count} files removed.";
    }

    /// <summary> Removes now-empty directories upward, never reaching the mods root itself. </summary>
    private static void PruneEmptyDirs(string dir)
    {
        var root = Path.GetFullPath(Paths.Mods).TrimEnd('\\');
        // Stops at the mods root and at the first folder that still holds anything.
        while (Path.GetFullPath(dir).TrimEnd('\\').Length > root.Length
               && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
        {
            Directory.Delete(dir);
            dir = Path.GetDirectoryName(dir)!;
        }
    }

}
