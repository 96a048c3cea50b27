/*
 * Checks the GitHub releases API for the latest release, downloads its game zip after SHA-256
 * verification, and copies changed program files from that zip into the game folder under
 * Paths.Root. Callers run FetchLatest, then Download, then Apply, and may finish with
 * CleanDownloads; Cli chains these steps for command-line use and can instead take a local zip
 * with a given tag and hash. Apply moves each file it replaces into a timestamped folder under
 * update-backups, and on failure moves them back in reverse order. After a successful Apply,
 * AppVersion.File holds the tag without its leading "v".
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace UFC3Launcher;

/// <summary>
/// Built-in updater: asks the GitHub releases API for the newest release,
/// downloads the game zip (verified against its SHA-256), and swaps the
/// program files inside the game folder — just like adding game.zip by
/// hand. User data (.ini / .log / cache, ppsspp/memstick/) is never part
/// of the release zip, so it can't be touched. Replaced files land in
/// update-backups\ first.
/// </summary>
public static class Updater
{
    public const string Repo = "melraren/UFC3ReX";
    public const string ReleasesPage = "https://github.com/" + Repo + "/releases/latest";
    /// <summary>
    /// The UFC3_RELEASES_API environment variable, when set, replaces the API URL, so the updater
    /// can be pointed at another endpoint; otherwise the repo's latest-release endpoint is used.
    /// </summary>
    static readonly string Api = Environment.GetEnvironmentVariable("UFC3_RELEASES_API") ?? "https://api.github.com/repos/" + Repo + "/releases/latest";

    /// <summary>A file that may be overwritten in the game folder: a program file only.</summary>
    public static bool IsProgramFile(string rel)
    {
        // Paths are zip-relative with forward slashes. "[^/]+" limits this rule, and the
        // md/html/txt rule below, to the folder's top level, so "bin/x.dll" is not a program file
        // while "x.dll" is.
        if (Regex.IsMatch(rel, @"^[^/]+\.(exe|dll|pdb)$", RegexOptions.IgnoreCase)) return true;
        if (rel.Equals(LauncherName, StringComparison.OrdinalIgnoreCase)) return true;
        if (rel.Equals("pipelines_seed.bin", StringComparison.OrdinalIgnoreCase)) return true;
        // version.txt is excluded here even though it matches the text pattern.
        if (Regex.IsMatch(rel, @"^[^/]+\.(md|html|txt)$", RegexOptions.IgnoreCase)
            && !rel.Equals("version.txt", StringComparison.OrdinalIgnoreCase)) return true;
        // Only files directly inside licenses/ qualify; deeper paths such as "licenses/a/b" fail
        // because of "[^/]+$".
        if (Regex.IsMatch(rel, @"^licenses/[^/]+$", RegexOptions.IgnoreCase)) return true;
        return false;
    }

    public const string LauncherName = "UFC3 Launcher.exe";

    /// <summary>
    /// Asset names are told apart by prefix, so a game zip and the DLSS5 add-on zip are never
    /// confused.
    /// </summary>
    static readonly Regex GameZip = new(@"^UFC3-Recomp-[\w.\-]+\.zip$", RegexOptions.IgnoreCase);
    static readonly Regex AddonZip = new(@"^UFC3-DLSS5-Addon-[\w.\-]+\.zip$", RegexOptions.IgnoreCase);

    public static string BackupRoot => Path.Combine(Paths.Root, "update-backups");
    static string DownloadDir => Path.Combine(Paths.Root, "update-download");

    static HttpClient Http(TimeSpan timeout)
    {
        var h = new HttpClient { Timeout = timeout };
        // The User-Agent carries the launcher version on every request this client makes.
        h.DefaultRequestHeaders.UserAgent.ParseAdd("UFC3-Launcher/" + AppVersion.Launcher);
        return h;
    }

    /// <param name="Url">Download URL — HttpClient follows redirects.</param>
    /// <param name="Sha256">From the release's asset "digest"; null when the release has none.</param>
    public record Asset(string Name, long Size, string Url, string? Sha256);

    public record Release(string Tag, string Name, string Page, Asset? Game, Asset? Dlss5Addon)
    {
        /// <summary>
        /// Tag "v1.4.0" gives Version "1.4.0"; a tag without a leading v is left as it is.
        /// </summary>
        public string Version => Tag.TrimStart('v', 'V');
        public bool IsNewer => AppVersion.Newer(Tag, AppVersion.Installed);
    }

    /// <summary>Latest release = newest non-draft, non-prerelease published release.</summary>
    public static async Task<Release> FetchLatest(CancellationToken ct = default)
    {
        using var h = Http(TimeSpan.FromSeconds(15));
        h.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        // GetProperty throws when a required key such as assets, name, size or tag_name is
        // missing, so a malformed response fails the whole fetch rather than returning a partial
        // release.
        var json = await h.GetStringAsync(Api, ct);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        Asset? game = null, addon = null;
        foreach (var a in root.GetProperty("assets").EnumerateArray())
        {
            var name = a.GetProperty("name").GetString() ?? "";
            var digest = a.TryGetProperty("digest", out var d) && d.ValueKind == JsonValueKind.String
                ? d.GetString() : null;                       // "sha256:<hex>"
            // Only "sha256:" digests are used, lowercased to match Sha256's output; any other
            // digest form leaves Sha256 null, and Download will then refuse the asset.
            var sha = digest != null && digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                ? digest["sha256:".Length..].ToLowerInvariant() : null;
            var asset = new Asset(name, a.GetProperty("size").GetInt64(),
                a.GetProperty("browser_download_url").GetString() ?? "", sha);
            // When several assets match the same pattern, the one listed last wins.
            if (GameZip.IsMatch(name)) game = asset;
            else if (AddonZip.IsMatch(name)) addon = asset;
        }
        return new Release(root.GetProperty("tag_name").GetString() ?? "",
                           root.GetProperty("name").GetString() ?? "",
                           root.GetProperty("html_url").GetString() ?? ReleasesPage, game, addon);
    }

    // ------------------------------------------------------------- download

    /// <summary>
    /// Download one asset to update-download\, streaming (never buffered),
    /// and verify its SHA-256 when GitHub published one. Resumes nothing —
    /// a partial file is simply deleted on a hash mismatch.
    /// </summary>
    public static async Task<string> Download(Asset a, IProgress<double>? progress, CancellationToken ct)
    {
        // An asset without a digest is refused before anything is written, so an unverified zip
        // never reaches Apply.
        if (a.Sha256 is null)
            throw new InvalidDataException(
                a.Name + ": the release lists no SHA-256 digest, so it can't be checked. " +
                "Download it from the release page instead.");
        Directory.CreateDirectory(DownloadDir);
        var path = Path.Combine(DownloadDir, a.Name);
        // A file left by an earlier run is reused only if its hash still matches, and progress
        // jumps straight to 100%.
        if (File.Exists(path) && Sha256(path) == a.Sha256) { progress?.Report(1); return path; }

        using var http = Http(TimeSpan.FromMinutes(30));
        using var resp = await http.GetAsync(a.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // The Content-Length header is preferred and the API's size is the fallback; when both are
        // 0, no progress is reported.
        var total = resp.Content.Headers.ContentLength ?? a.Size;
        using var src = await resp.Content.ReadAsStreamAsync(ct);
        // Bytes stream into a ".part" file, so the real name only appears once the transfer has
        // finished.
        using var dst = File.Create(path + ".part");
        var buf = new byte[65536];
        long done = 0;
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            done += n;
            if (total > 0) progress?.Report((double)done / total);
        }
        // The handle is closed before the move because the file cannot be renamed while this
        // stream still holds it open.
        dst.Close();
        File.Move(path + ".part", path, overwrite: true);

        // The hash is checked after the rename, so on a mismatch the renamed file is the one
        // deleted.
        var got = Sha256(path);
        if (got != a.Sha256) { File.Delete(path); throw new InvalidDataException(
            $"{a.Name}: SHA-256 mismatch (got {got}, want {a.Sha256}). File deleted."); }
        return path;
    }

    public static string Sha256(string path)
    {
        // Sharing with ReadWrite and Delete lets this hash files other handles already have open,
        // such as the running launcher exe.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    static string Sha256(ZipArchiveEntry e)
    {
        using var stream = e.Open();
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    // ----------------------------------------------------------------- apply

    public class Result
    {
        public List<string> Log { get; } = new();
        public string? BackupDir { get; set; }
        /// <summary>Set when the zip carried a new launcher exe; the caller starts it next.</summary>
        public string? RestartExe { get; set; }
        public int Replaced { get; set; }
    }

    /// <summary>
    /// Returns the argument that follows flag k, or null when the flag is absent or is the last
    /// argument. Given ["--zip","a.zip"] and "--zip" it returns "a.zip".
    /// </summary>
    static string? Arg(string[] a, string k)
    {
        int i = Array.IndexOf(a, k);
        return i < 0 || i + 1 >= a.Length ? null : a[i + 1];
    }

    public static bool GameRunning() => Dlss5.GameRunning();

    static Version FileVer(string exe)
    {
        var v = FileVersionInfo.GetVersionInfo(exe);
        // The four file-version parts form a System.Version, so the comparison in Apply orders
        // versions part by part, from major to private.
        return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart);
    }

    /// <summary>
    /// Replace every outdated program file in the game folder with the zip's
    /// copy; old exes/dlls go to BackupDir. Data files, saves and the whole
    /// ppsspp\memstick\ tree are never in a release zip, so they're untouched.
    /// On a mid-flight failure the already-replaced files are restored from
    /// BackupDir before the error propagates.
    /// </summary>
    public static Result Apply(string zipPath, string tag)
    {
        // The game has to be closed first, since the files it has loaded are the ones this method
        // moves and replaces.
        if (GameRunning()) throw new InvalidOperationException("Close the game first.");
        var res = new Result();

        using var zip = ZipFile.OpenRead(zipPath);
        // The zip wraps everything in one folder (UFC3-Recomp-vX/…); find it
        // from the main binary, then strip that prefix off everything else.
        string prefix = zip.Entries
            .FirstOrDefault(e => e.FullName.Replace('\\', '/').EndsWith("ufc3.exe", StringComparison.OrdinalIgnoreCase))
            ?.FullName.Replace('\\', '/')[..^"ufc3.exe".Length]
            ?? throw new InvalidDataException("Not a game zip (no ufc3.exe).");
        var launcherExe = typeof(Updater).Assembly.Location;

        // 1. Work out which files actually change (size+hash) and whether the
        //    launcher exe itself is among them (it's where we're running from).
        var update = new List<(ZipArchiveEntry zEntry, string rel, string dst)>();
        foreach (var e in zip.Entries)
        {
            var name = e.FullName.Replace('\\', '/');
            if (name.EndsWith('/') || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var rel = name[prefix.Length..];
            // Any entry containing ".." is dropped, so nothing is written outside Paths.Root. The
            // entry must also pass the IsProgramFile allow-list.
            if (rel.Contains("..") || !IsProgramFile(rel)) continue;
            var dst = Path.Combine(Paths.Root, rel.Replace('/', Path.DirectorySeparatorChar));
            // A file is rewritten only when its content hash differs from the zip entry's hash.
            if (File.Exists(dst) && Sha256(dst) == Sha256(e)) continue;   // unchanged
            if (rel.Equals(LauncherName, StringComparison.OrdinalIgnoreCase) && File.Exists(dst))
            {
                // The new launcher is extracted to a per-process temp file just to read its file
                // version. If the release's launcher is older than the installed one, it is
                // skipped and the newer exe stays in place.
                var tmp = Path.Combine(Path.GetTempPath(), $"ufc3-launcher-probe-{Environment.ProcessId}.exe");
                e.ExtractToFile(tmp, overwrite: true);
                Version newVer = FileVer(tmp), curVer = FileVer(dst);
                File.Delete(tmp);
                if (newVer < curVer)
                { res.Log.Add($"kept {rel} {curVer} (release has {newVer})"); continue; }
            }
            update.Add((e, rel, dst));
        }
        if (update.Count == 0)
        {
            res.Log.Add("All program files are already up to date.");
            // Even with nothing to copy, the version file is written, so the installed version
            // matches the tag.
            File.WriteAllText(AppVersion.File, tag.TrimStart('v', 'V') + Environment.NewLine);
            return res;
        }

        // 2. Back up the replaced ones into update-backups\<time>-to-v<ver>.
        var backup = Path.Combine(BackupRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-to-v" + tag.TrimStart('v', 'V'));
        Directory.CreateDirectory(backup);
        res.BackupDir = backup;

        // Each entry in done pairs a destination with its backup path (null for newly added
        // files). The catch block below uses this list to undo the files already handled.
        var done = new List<(string dst, string? bak)>();
        try
        {
            foreach (var (zEntry, rel, dst) in update)
            {
                string? bak = null;
                if (File.Exists(dst))
                {
                    bak = Path.Combine(backup, rel.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(bak)!);
                    // The current file is moved aside, not copied, so the path is free. It is
                    // recorded in done before any new bytes are written, which means a failure
                    // during extraction is still undone.
                    File.Move(dst, bak);
                }
                done.Add((dst, bak));

                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                using (var src = zEntry.Open())
                using (var df = File.Create(dst + ".new")) src.CopyTo(df);
                File.Move(dst + ".new", dst);
                res.Log.Add((bak == null ? "added    " : "replaced ") + rel);

                // RestartExe is set only when the replaced file is the exe this code is running
                // from, and not merely any file with the launcher's name.
                if (rel.Equals(LauncherName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetFullPath(dst), Path.GetFullPath(launcherExe), StringComparison.OrdinalIgnoreCase))
                    res.RestartExe = dst;
            }
        }
        catch (Exception ex)
        {
            var restored = true;
            res.Log.Add("ERROR: " + ex.Message + " - restoring the old files");
            // Restore in reverse order: remove anything that landed, put the old file back.
            for (int i = done.Count - 1; i >= 0; i--)
            {
                var (dst, bak) = done[i];
                // Every cleanup step has its own try, so one failure does not stop the rest of the
                // rollback. Only a failure to move a backup back marks the restore as incomplete.
                try { if (File.Exists(dst + ".new")) File.Delete(dst + ".new"); } catch { }
                try { if (File.Exists(dst)) File.Delete(dst); } catch { }
                try { if (bak != null && File.Exists(bak)) File.Move(bak, dst); }
                catch (Exception rex) { restored = false; res.Log.Add("NOT RESTORED: " + dst + " (" + rex.Message + "), the old file is " + bak); }
            }
            // After a rollback, nothing should be restarted.
            res.RestartExe = null;
            // The log is saved inside the backup folder so the NOT RESTORED lines can be found
            // again; the exception message points to that folder.
            File.WriteAllLines(Path.Combine(backup, "update-log.txt"), res.Log);
            throw new IOException(ex.Message + (restored ? " (old files restored)" : " (some old files could not be restored: see update-log.txt in " + backup + ")"), ex);
        }

        res.Replaced = update.Count;
        // The version file is updated only after every file has been copied, so a failed update
        // leaves the old version recorded.
        File.WriteAllText(AppVersion.File, tag.TrimStart('v', 'V') + Environment.NewLine);
        res.Log.Add($"Updated to v{tag.TrimStart('v', 'V')}: {update.Count} files, old ones in update-backups\\{Path.GetFileName(backup)}");
        File.WriteAllLines(Path.Combine(backup, "update-log.txt"), res.Log);
        return res;
    }

    public static void CleanDownloads()
    {
        // Errors are swallowed so that cleanup, for example of a file still locked, never fails an
        // update that has already succeeded.
        try { if (Directory.Exists(DownloadDir)) Directory.Delete(DownloadDir, true); }
        catch { /* ignore */ }
    }

    // ------------------------------------------------------------------ CLI

    /** `UFC3 Launcher.exe --update [--check-only|--force|--zip Z --tag T --sha S] [--keep-download]` */
    public static int Cli(string[] args)
    {
        // The first log line records the arguments and the installed and launcher versions, so
        // each run in cli-log.txt can be traced.
        var log = new List<string> { $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {string.Join(' ', args)} (installed v{AppVersion.Installed}, launcher v{AppVersion.Launcher})" };
        int ec = 0;
        try
        {
            string? localZip = Arg(args, "--zip");
            string? tag = null;
            string? zipPath = null;
            if (localZip != null)
            {
                tag = Arg(args, "--tag") ?? throw new ArgumentException("--tag missing");
                // A local zip must come with both a tag and an expected hash. The hash is
                // lowercased so it compares with Sha256's lowercase hex.
                var wantSha = (Arg(args, "--sha") ?? throw new ArgumentException("--sha missing")).ToLowerInvariant();
                if (Sha256(localZip) != wantSha) throw new InvalidDataException("SHA-256 mismatch");
                zipPath = localZip;
            }
            else
            {
                var release = FetchLatest().GetAwaiter().GetResult();
                log.Add($"latest {release.Tag} '{release.Name}', game zip {release.Game?.Name} {release.Game?.Sha256}, add-on {release.Dlss5Addon?.Name}");
                log.Add(release.IsNewer ? "Update available v" + release.Version : "Up to date");
                // --check-only only logs the result. Otherwise the download happens when the
                // release is newer, or always when --force is given.
                if (!args.Contains("--check-only") && (release.IsNewer || args.Contains("--force")))
                {
                    // The async calls are blocked on with GetResult because this entry point is
                    // synchronous.
                    zipPath = Download(release.Game ?? throw new InvalidDataException("release has no game zip"), null, CancellationToken.None)
                        .GetAwaiter().GetResult();
                    log.Add("downloaded + SHA-256 ok: " + zipPath);
                    tag = release.Tag;
                }
            }
            // Apply runs only when a zip and a tag were both set by one of the branches above; a
            // check that finds no update skips it.
            if (zipPath != null && tag != null)
            {
                var res = Apply(zipPath, tag);
                log.AddRange(res.Log);
                if (res.RestartExe != null) log.Add("launcher replaced: restart needed");
                if (!args.Contains("--keep-download")) CleanDownloads();
            }
        }
        catch (Exception ex)
        {
            log.Add("ERROR: " + ex.Message);
            // Any failure gives exit code 1, and the error is still written to the log file.
            ec = 1;
        }
        log.Add(ec == 0 ? "OK" : "FAILED");
        // The backup root is created here because the log is appended there even when no backup
        // was ever made.
        Directory.CreateDirectory(BackupRoot);
        File.AppendAllLines(Path.Combine(BackupRoot, "cli-log.txt"), log);
        return ec;
    }
}
