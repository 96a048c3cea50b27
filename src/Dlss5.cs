using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace UFC3Launcher;

/// <summary>
/// Sets up and launches the game with the DLSS 5 stack (ReShade, DLSS5-Feeder, OptiScaler)
/// installed in dlss5\ next to the game.
/// </summary>
public static class Dlss5
{
    // Binaries copied into dlss5\ are hard-linked where possible instead of copied.
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string newFile, string existingFile, nint sa);

    /// <summary>
    /// Everything the stack needs lives under the game root's dlss5 folder. ReShade.ini itself sits
    /// in the root.
    /// </summary>
    public static string Dir => Path.Combine(Paths.Root, "dlss5");

    // Templates the launcher copies from when a settings file is missing or reset.
    private static string Templates => Path.Combine(Dir, "templates");
    private static string Host64 => Path.Combine(Dir, "host64");

    /// <summary>
    /// Installs the dlss5/ folder of the add-on zip, wherever in the zip it sits. Entries outside
    /// dlss5/ are skipped. Returns the log lines.
    /// </summary>
    public static List<string> InstallAddon(string zipPath)
    {
        var log = new List<string>();
        using var zip = ZipFile.OpenRead(zipPath);
        // The script is the anchor: its path shows where dlss5/ sits inside the zip, so a zip
        // wrapped in an extra top folder still installs.
        var anchor = zip.Entries.FirstOrDefault(e =>
                e.FullName.Replace('\\', '/').EndsWith("dlss5/align-dlss5-panel.ps1", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("Not the DLSS 5 add-on zip (no dlss5/align-dlss5-panel.ps1).");
        // The prefix is everything before the anchor's dlss5/. For
        // "pkg/dlss5/align-dlss5-panel.ps1" it is "pkg/", and it is "" when dlss5/ is at the top
        // of the zip.
        var prefix = anchor.FullName.Replace('\\', '/')[..^"dlss5/align-dlss5-panel.ps1".Length];

        foreach (var e in zip.Entries)
        {
            var name = e.FullName.Replace('\\', '/');
            // Folder entries and entries outside the prefix are dropped without a log line.
            if (name.EndsWith('/') || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var rel = name[prefix.Length..];
            // A ".." segment could climb out of the game root, so such entries are refused like
            // any file outside dlss5/.
            if (rel.Split('/').Contains("..") || !rel.StartsWith("dlss5/", StringComparison.OrdinalIgnoreCase))
            {
                log.Add("skipped " + rel);
                continue;
            }
            var dest = Path.Combine(Paths.Root, rel.Replace('/', Path.DirectorySeparatorChar));

            // A fresh OptiScaler.ini, feed config or preset would drop this machine's tweaks.
            if (File.Exists(dest) && (rel.EndsWith("OptiScaler.ini", StringComparison.OrdinalIgnoreCase)
                || rel.EndsWith("dlss5-feed.cfg", StringComparison.OrdinalIgnoreCase)
                || rel.EndsWith("ReShadePreset.ini", StringComparison.OrdinalIgnoreCase) && !rel.Contains("/templates/")))
            {
                // && binds tighter than ||, so the templates exclusion applies to
                // ReShadePreset.ini only. OptiScaler.ini and dlss5-feed.cfg are kept wherever they
                // sit.
                log.Add("kept yours: " + rel);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            e.ExtractToFile(dest, true);
            log.Add(rel);
        }
        // The count covers every log line so far, skipped and kept entries included.
        log.Add($"DLSS 5 add-on installed ({log.Count} entries).");
        return log;
    }

    /// <summary>Downloads the add-on from the latest release, installs it, then empties the download folder.</summary>
    public static async Task<List<string>> DownloadAddon(
        IProgress<double>? progress, CancellationToken ct)
    {
        var release = await Updater.FetchLatest(ct);
        var asset = release.Dlss5Addon
            ?? throw new InvalidDataException($"Release {release.Tag} has no DLSS 5 add-on zip. Use the release page.");
        var zip = await Updater.Download(asset, progress, ct);
        var log = InstallAddon(zip);
        // Reached only when the install succeeded. A throwing install leaves the download in
        // place.
        Updater.CleanDownloads();
        log.Insert(0, $"{asset.Name} from {release.Tag}, SHA-256 ok");
        return log;
    }

    /// <summary>Every file Play needs, relative to dlss5\. Empty list = set up.</summary>
    public static List<string> Missing() =>
        Needed.Concat(Scripts).Where(f => !File.Exists(Path.Combine(Dir, f))).ToList();

    /// <summary>True when the add-on's scripts and templates are in place.</summary>
    public static bool ScriptsPresent => Scripts.All(f => File.Exists(Path.Combine(Dir, f)));

    /// <summary>True when nothing in <see cref="Missing"/> is missing.</summary>
    public static bool IsSetUp =>
        Missing().Count == 0;

    public static bool GameRunning() =>
        Process.GetProcessesByName("ufc3").Length > 0;

    /// <summary>Starts ufc3.exe with the DLSS 5 stack attached. Throws if the game is missing,
    /// DLSS 5 is not set up, or the game is already running.</summary>
    public static Process Launch(Config c)
    {
        // Checked in this order so the message names the first blocker. Only the first four
        // missing files are listed.
        if (!Paths.IsInstalled)
            throw new InvalidOperationException("ufc3.exe is not next to the launcher.");
        if (!IsSetUp)
            throw new InvalidOperationException(
                "DLSS 5 is not set up yet (DLSS 5 tab). Missing: " + string.Join(", ", Missing().Take(4)));
        if (GameRunning())
            throw new InvalidOperationException("The game is already running.");

        // The copies below only fill gaps and never overwrite the user's edited files.
        WriteReShadeIni(c);
        CopyIfMissing("ReShadePreset.ini", "ReShadePreset.ini");
        CopyIfMissing("dlss5-feed.template.cfg", "dlss5-feed.cfg");

        // These three keys are rewritten on every launch, so hand edits to them in dlss5-feed.cfg
        // do not last. Two of them follow the live-panel switch.
        var cfg = Ini.Load(Path.Combine(Dir, "dlss5-feed.cfg"));
        cfg.Set("", "cast_mode", "1");
        cfg.Set("", "cast_key", c.Dlss5LivePanel ? "121" : "135");
        cfg.Set("", "host_window", c.Dlss5LivePanel ? "0" : "2");
        cfg.Save();

        Dlss5Look.BackupDefault();

        // With the live panel on, a script aligns the panel over ReShade's preview.
        if (c.Dlss5LivePanel)
            StartAlign();

        // The environment changes below go to the child process only. The launcher's own
        // environment is unchanged.
        var psi = new ProcessStartInfo(Paths.GameExe)
        {
            WorkingDirectory = Paths.Root,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add("--gpu_backend=vulkan");
        // The scale is held to 1..4: 0 becomes 1 and 6 becomes 4.
        psi.ArgumentList.Add($"--resolution_scale={Math.Clamp(c.Dlss5Scale, 1, 4)}");
        psi.ArgumentList.Add("--vulkan_shared_memory_hoist_uploads=true");

        if (NativeRenderer.Available)
            psi.ArgumentList.Add("--ufc3_renderer=emulated");

        // Loads ReShade as a Vulkan implicit layer.
        psi.Environment["VK_ADD_IMPLICIT_LAYER_PATH"] = Path.Combine(Dir, "ReShade64.json");

        return Process.Start(psi) ?? throw new InvalidOperationException("ufc3.exe did not start");
    }

    // Runs align-dlss5-panel.ps1 hidden; best-effort, a failure to start it is ignored.
    private static void StartAlign()
    {
        // ExecutionPolicy Bypass applies to this PowerShell process only, so the machine policy is
        // untouched.
        var psi = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Dir,
        };
        foreach (var a in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass",
            "-WindowStyle", "Hidden", "-File", Path.Combine(Dir, "align-dlss5-panel.ps1") })
            psi.ArgumentList.Add(a);
        // A missing PowerShell must not stop the game from launching.
        try { Process.Start(psi); } catch { }
    }

    // Writes ReShade.ini from its template the first time; afterwards only the paths and the fps
    // switch are updated, so ReShade's own settings stay.
    private static void WriteReShadeIni(Config c)
    {
        var dst = Path.Combine(Paths.Root, "ReShade.ini");
        if (!File.Exists(dst))
        {
            // @DLSS5@ becomes the absolute dlss5 path and @SHOWFPS@ becomes 1 or 0. No other
            // placeholder is filled.
            var tpl = File.ReadAllText(Path.Combine(Templates, "ReShade.template.ini"))
                .Replace("@DLSS5@", Dir)
                .Replace("@SHOWFPS@", c.Dlss5ShowFps ? "1" : "0");
            // UTF-8 without a byte-order mark.
            File.WriteAllText(dst, tpl, new System.Text.UTF8Encoding(false));
            return;
        }
        var ini = Ini.Load(dst);
        // The paths are refreshed on every launch, so a moved game folder still finds its shaders,
        // preset and add-ons.
        ini.Set("GENERAL", "EffectSearchPaths", Dir + @"\shaders\Shaders\**");
        ini.Set("GENERAL", "TextureSearchPaths", Dir + @"\shaders\Textures\**");
        ini.Set("GENERAL", "PresetPath", Dir + @"\ReShadePreset.ini");
        ini.Set("ADDON", "AddonPath", Dir);
        ini.Set("OVERLAY", "ShowFPS", c.Dlss5ShowFps ? "1" : "0");
        ini.Save();
    }

    private static void CopyIfMissing(string template, string name)
    {
        var dst = Path.Combine(Dir, name);
        // Never overwrites. ResetSettings is the path that does.
        if (!File.Exists(dst)) File.Copy(Path.Combine(Templates, template), dst);
    }

    /// <summary>Restores the default preset and feed settings and removes ReShade.ini.</summary>
    public static void ResetSettings()
    {
        if (GameRunning()) throw new InvalidOperationException("Close the game first.");
        File.Copy(Path.Combine(Templates, "ReShadePreset.ini"), Path.Combine(Dir, "ReShadePreset.ini"), true);
        File.Copy(Path.Combine(Templates, "dlss5-feed.template.cfg"), Path.Combine(Dir, "dlss5-feed.cfg"), true);

        var reshade = Path.Combine(Paths.Root, "ReShade.ini");
        // Deleting ReShade.ini makes the next Launch rebuild it from the template instead of
        // patching it.
        if (File.Exists(reshade)) File.Delete(reshade);
        Dlss5Look.ResetToDefault();
    }

    // Hides the launcher while the game runs, keeps the in-game look changes when it exits,
    // then closes the launcher.
    public static void PlayFrom(Control from, Config c)
    {
        var start = DateTime.Now.AddSeconds(-2);
        var game = Launch(c);
        var form = from.FindForm();
        form?.Hide();

        // A foreground thread keeps the process alive after the form hides, until the wait and the
        // log are done.
        new Thread(() =>
        {
            WaitAndKeepSettings(game, start);
            // Exit is marshalled to the UI thread while the form still has a handle. Otherwise it
            // is called from this thread.
            if (form != null && form.IsHandleCreated)
                form.BeginInvoke(new MethodInvoker(Application.Exit));
            else
                Application.Exit();
        })
        { IsBackground = false, Name = "dlss5-wait" }.Start();
    }

    /// <summary>Waits for the game and the feeder host to exit, keeps the in-game changes and
    /// logs the run.</summary>
    public static void WaitAndKeepSettings(Process game, DateTime start)
    {
        string note;
        try
        {
            // Blocks with no timeout, which is why PlayFrom calls this on its own thread.
            game.WaitForExit();

            // Give the feeder host up to 10 seconds to exit after the game.
            foreach (var h in Process.GetProcessesByName("dlss5-feed-host64"))
            {
                // Each host gets its own 10 seconds. A host still running after that is left
                // running, and the changes are kept anyway.
                try { h.WaitForExit(10_000); } catch { }
            }

            note = Dlss5Look.KeepInGameChanges(start);
        }
        catch (Exception ex)
        {
            // Any failure becomes the log note, so no exception leaves this method.
            note = "ERROR: " + ex.Message;
        }
        try
        {
            File.AppendAllText(Path.Combine(Dir, "launcher-dlss5.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} run from {start:HH:mm:ss}: {note}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>Finds a prebuilt stack folder (ReShade64.dll plus host64\dlss5-feed-host64.exe)
    /// in src, src\vk or src\dlss5.</summary>
    public static string? FindStack(string src)
    {
        // The first candidate holding both files wins, so src itself beats src\vk and src\dlss5.
        foreach (var cand in new[] { src, Path.Combine(src, "vk"), Path.Combine(src, "dlss5") })
        {
            if (File.Exists(Path.Combine(cand, "ReShade64.dll"))
                && File.Exists(Path.Combine(cand, @"host64\dlss5-feed-host64.exe")))
                return cand;
        }
        return null;
    }

    private static readonly string[] StackFiles =
    {
        "ReShade64.dll", "ReShade64.json", "dlss5-feed-helper.addon64",
        @"host64\dlss5-feed-host64.exe", @"host64\dxgi.dll", @"host64\winmm.dll",
        @"host64\OptiScaler.ini", @"host64\nvngx_dlss.dll", @"host64\nvngx_dlssnr.dll",
    };
    private static readonly string[] StackDirs = { @"host64\OptiScaler", @"shaders", @"licenses" };

    // Replaces the target; binaries are hard-linked where possible, everything else is copied.
    private static void Put(string from, string to)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        // Deleting first is needed because CreateHardLink fails on an existing file and File.Copy
        // here does not overwrite. The from and to paths must differ, since deleting the target
        // would otherwise remove the source.
        if (File.Exists(to)) File.Delete(to);
        var ext = Path.GetExtension(from).ToLowerInvariant();
        // A hard link needs both paths on one volume, and the file is copied when linking fails. A
        // linked binary shares its content with the source file.
        if ((ext is ".dll" or ".exe" or ".addon64") && CreateHardLink(to, from, 0))
            return;
        File.Copy(from, to);
    }

    /// <summary>
    /// Lays out dlss5\ from a local folder: a release zip, a built checkout, or a prebuilt stack.
    /// The stack ships its own OptiScaler.ini; the user's tweaks in the one already here are kept,
    /// and the new one is saved as the default.
    /// </summary>
    public static List<string> Setup(string src)
    {
        var log = new List<string>();
        if (GameRunning()) throw new InvalidOperationException("Close the game first.");

        var stack = FindStack(src);
        if (stack == null) return SetupLoose(src);
        // A stack that already is dlss5\ would have Put delete its own sources. It goes through
        // the loose path instead, which skips files already in place.
        if (Path.GetFullPath(stack).TrimEnd('\\').Equals(Path.GetFullPath(Dir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return SetupLoose(stack);

        log.Add("Stack: " + stack);
        foreach (var f in StackFiles)
        {
            var from = Path.Combine(stack, f);
            if (!File.Exists(from)) throw new FileNotFoundException("missing in the stack folder: " + f);
            var dst = Path.Combine(Dir, f);
            // Keep the user's OptiScaler.ini; the new one is saved as the default.
            if (f == @"host64\OptiScaler.ini" && File.Exists(dst))
            {
                // The user's host64\OptiScaler.ini stays. The shipped one only replaces the
                // default copy.
                Put(from, Dlss5Look.DefaultIniPath);
                log.Add("  " + f + " (yours kept; new default saved)");
                continue;
            }
            Put(from, dst);
            log.Add("  " + f);
        }
        foreach (var d in StackDirs)
        {
            var from = Path.Combine(stack, d);
            // Shaders may sit beside the stack folder: for a stack in src\vk, src\shaders is
            // tried.
            if (!Directory.Exists(from) && d == "shaders") from = Path.Combine(Path.GetDirectoryName(stack)!, d);
            if (!Directory.Exists(from))
            {
                // Only licenses is optional. A missing shaders or host64\OptiScaler folder aborts
                // midway, after earlier files were already replaced.
                if (d == "licenses") continue;
                throw new DirectoryNotFoundException("missing in the stack folder: " + d);
            }
            int n = 0;
            foreach (var f in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                if (f.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) continue;
                Put(f, Path.Combine(Dir, d, Path.GetRelativePath(from, f)));
                n++;
            }
            log.Add($"  {d}\\ ({n} files)");
        }
        // Reports what is still missing without throwing.
        var miss = Missing();
        log.Add(miss.Count == 0 ? "DLSS 5 is set up." : "Still missing: " + string.Join(", ", miss));
        return log;
    }

    // Where each dlss5\ file comes from, for reporting only.
    public static string Source(string f) => f switch
    {
        "ReShade64.dll" or "ReShade64.json" => "ReShade 6.8.0 with add-on support (reshade.me)",
        @"host64\dxgi.dll" => "a copy of ReShade64.dll, renamed",
        "dlss5-feed-helper.addon64" or @"host64\dlss5-feed-host64.exe" => "DLSS5-Feeder 1.19.0",
        @"host64\winmm.dll" => "OptiScaler-NR 0.8.92's OptiScaler.dll, renamed",
        @"host64\OptiScaler.ini" => "OptiScaler-NR 0.8.92",
        @"host64\nvngx_dlss.dll" => "NVIDIA DLSS 310.9.16",
        @"host64\nvngx_dlssnr.dll" => "the DLSS 5 neural rendering runtime 310.9.16 (RTX 20/30/40: the compatibility build)",
        @"shaders\Shaders\DLSS5_Feed.fx" => "DLSS5-Feeder, reshade-shaders\\Shaders",
        @"shaders\Shaders\lumenite_Kernel.fx" => "LumeniteFX (github.com/umar-afzaal/LumeniteFX)",
        @"shaders\Shaders\ReShade.fxh" => "crosire/reshade-shaders, slim branch",
        _ => "the UFC3 Recomp zip / DLSS 5 add-on zip",
    };

    // Lays out dlss5\ from loose files anywhere under src, matched by name; the shallowest copy
    // of each name wins. An existing host64\OptiScaler.ini is kept and the new one is saved as
    // the default.
    public static List<string> SetupLoose(string src)
    {
        var log = new List<string> { "Loose files in " + src };
        // Sorted by backslash count so pick returns the shallowest match. OrderBy is stable, so
        // equal depths keep enumeration order. The add-on's templates folder is excluded.
        var files = Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories)
            .Where(f => !f.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
                        && !f.StartsWith(Path.Combine(Dir, "templates") + "\\", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.Count(c => c == '\\')).ToList();

        // Depth decides, not the order of names: of winmm.dll and OptiScaler.dll, the shallower
        // one wins.
        string? pick(string[] names) => files.FirstOrDefault(f => names.Any(n =>
            Path.GetFileName(f).Equals(n, StringComparison.OrdinalIgnoreCase)));
        bool same(string a, string b) =>
            Path.GetFullPath(a).TrimEnd('\\').Equals(Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

        void place(string? from, string rel)
        {
            if (from == null) return;
            var to = Path.Combine(Dir, rel);
            // Placing a file onto itself would delete it in Put, so that case is only logged.
            if (same(from, to)) { log.Add($"  {rel} (already in place)"); return; }
            Put(from, to);
            log.Add($"  {rel}  <- {Path.GetRelativePath(src, from)}");
        }

        place(pick(new[] { "ReShade64.dll" }), @"ReShade64.dll");
        // The same ReShade64.dll also goes into host64 as dxgi.dll.
        place(pick(new[] { "ReShade64.dll" }), @"host64\dxgi.dll");
        place(pick(new[] { "ReShade64.json" }), @"ReShade64.json");
        place(pick(new[] { "dlss5-feed-helper.addon64" }), @"dlss5-feed-helper.addon64");
        place(pick(new[] { "dlss5-feed-host64.exe" }), @"host64\dlss5-feed-host64.exe");
        place(pick(new[] { "winmm.dll", "OptiScaler.dll" }), @"host64\winmm.dll");
        place(pick(new[] { "nvngx_dlss.dll" }), @"host64\nvngx_dlss.dll");
        place(pick(new[] { "nvngx_dlssnr.dll" }), @"host64\nvngx_dlssnr.dll");

        var ini = pick(new[] { "OptiScaler.ini" });
        var iniDst = Path.Combine(Dir, @"host64\OptiScaler.ini");
        if (ini != null)
        {
            // An existing ini elsewhere is kept, and the picked one is saved as the default. When
            // the picked ini is the installed one, it falls through and may be set up below.
            if (!same(ini, iniDst) && File.Exists(iniDst))
            {
                Put(ini, Dlss5Look.DefaultIniPath);
                log.Add(@"  host64\OptiScaler.ini (yours kept; new default saved)");
            }
            else
            {
                place(ini, @"host64\OptiScaler.ini");
                // Set the ini up for DLSS 5 unless it already sets a working scale.
                var dst = Ini.Load(iniDst);
                var wscale = dst.Get("DlssNr", "WorkingScale");
                // Only an ini with no WorkingScale or with "auto" is rewritten. Any explicit scale
                // counts as already configured.
                if (wscale == null || wscale == "auto")
                {
                    dst.Set("Upscalers", "Dx12Upscaler", "dlss");
                    dst.Set("Menu", "Scale", "1.0");
                    foreach (var (key, val) in new[]
                    {
                        ("Enabled", "true"),
                        ("RunBeforeSR", "true"),
                        ("Passes", "1"),
                        ("TransferStrength", "1.5"),
                        ("WorkingScale", "0.5"),
                    })
                        dst.Set("DlssNr", key, val);
                    dst.Save();
                    log.Add("    set for DLSS 5: Dx12Upscaler=dlss, neural pass on, working scale 0.5");
                }
            }
        }

        // Listed up front, because copying into dlss5\ can create folders under src while this
        // loop runs.
        foreach (var dir in Directory.EnumerateDirectories(src, "*", SearchOption.AllDirectories).ToList())
        {
            // Skip folders that already are, or lie inside, dlss5\shaders or dlss5\host64\OptiScaler.
            if (new[] { "shaders", @"host64\OptiScaler" }.Any(d =>
                    same(dir, Path.Combine(Dir, d)) || Path.GetFullPath(dir)
                        .StartsWith(Path.GetFullPath(Path.Combine(Dir, d)) + "\\",
                            StringComparison.OrdinalIgnoreCase)))
                continue;
            var name = Path.GetFileName(dir.TrimEnd('\\'));
            // A folder counts as OptiScaler by its name or by holding one of the two loader DLLs.
            // Folders that match nothing are skipped.
            var relDir = name.Equals("OptiScaler", StringComparison.OrdinalIgnoreCase)
                     || File.Exists(Path.Combine(dir, "amd_fidelityfx_loader_dx12.dll"))
                     || File.Exists(Path.Combine(dir, "libxess.dll"))
                ? @"host64\OptiScaler"
                : name.Equals("Shaders", StringComparison.OrdinalIgnoreCase)
                    ? @"shaders\Shaders"
                    : name.Equals("Textures", StringComparison.OrdinalIgnoreCase) ? @"shaders\Textures" : null;
            if (relDir == null) continue;
            var dstDir = Path.Combine(Dir, relDir);
            if (same(dir, dstDir)) continue;
            int n = 0;
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                if (f.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) continue;
                // Of the .fx files only DLSS5_Feed.fx and lumenite_Kernel.fx are installed.
                if (relDir == @"shaders\Shaders" && f.EndsWith(".fx", StringComparison.OrdinalIgnoreCase)
                    && !new[] { "DLSS5_Feed.fx", "lumenite_Kernel.fx" }.Contains(Path.GetFileName(f),
                        StringComparer.OrdinalIgnoreCase))
                    continue;
                var dst = Path.Combine(dstDir, Path.GetRelativePath(dir, f));
                // A file already at its destination is neither copied nor counted.
                if (same(f, dst)) continue;
                Put(f, dst);
                n++;
            }
            if (n > 0) log.Add($"  {relDir}\\ ({n} files)  <- {Path.GetRelativePath(src, dir)}");
        }

        // Shader files that were not in a Shaders folder are picked up by name.
        foreach (var f in new[] { "DLSS5_Feed.fx", "lumenite_Kernel.fx", "ReShade.fxh", "ReShadeUI.fxh", "DrawText.fxh" })
        {
            var dst = Path.Combine(Dir, @"shaders\Shaders", f);
            // Only fills gaps: a shader already installed from a Shaders folder is not replaced.
            if (!File.Exists(dst)) place(pick(new[] { f }), @"shaders\Shaders\" + f);
        }

        var miss = Missing();
        log.Add(miss.Count == 0 ? "DLSS 5 is set up." : "Still missing:");
        foreach (var f in miss) log.Add($"  {f}  ({Source(f)})");
        return log;
    }

    /// <summary>
    /// Console path: runs Setup, appends the log to dlss5-cli-log.txt and returns 0 when DLSS 5
    /// is set up, 1 otherwise.
    /// </summary>
    public static int SetupCli(string src)
    {
        var log = new System.Text.StringBuilder(
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} --dlss5-setup {src}{Environment.NewLine}");
        int code;
        try
        {
            foreach (var line in Setup(src)) log.AppendLine(line);
            // The exit code rests on IsSetUp, not on the log text. It is 0 when set up, and 1
            // otherwise or on any error.
            code = IsSetUp ? 0 : 1;
        }
        catch (Exception ex)
        {
            log.AppendLine("ERROR: " + ex.Message);
            code = 1;
        }
        // Written even when Setup threw. A failure to write the log itself propagates.
        File.AppendAllText(Path.Combine(Paths.Root, "dlss5-cli-log.txt"), log.ToString());
        return code;
    }

    /// <summary>
    /// Must stay declared after StackFiles. Static fields initialise in text order, so StackFiles
    /// would otherwise still be null here.
    /// </summary>
    private static readonly string[] Needed =
        StackFiles.Concat(new[] { @"shaders\Shaders\DLSS5_Feed.fx", @"shaders\Shaders\lumenite_Kernel.fx",
            @"shaders\Shaders\ReShade.fxh" }).ToArray();

    // The add-on's scripts and templates.
    private static readonly string[] Scripts =
    {
        @"templates\ReShade.template.ini", @"templates\ReShadePreset.ini",
        @"templates\dlss5-feed.template.cfg", @"align-dlss5-panel.ps1",
    };

    /// <summary>
    /// Runs show-dlss5-settings.ps1 from dlss5\, when it is there.
    /// </summary>
    public static void ShowSettingsWindow()
    {
        var script = Path.Combine(Dir, "show-dlss5-settings.ps1");
        if (!File.Exists(script)) return;
        var psi = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script })
            psi.ArgumentList.Add(a);
        // Unlike StartAlign, a failure to start PowerShell propagates to the caller.
        Process.Start(psi);
    }

    /// <summary>
    /// Source folder from the UFC3_DLSS5_SOURCE environment variable, or empty.
    /// </summary>
    public static readonly string DefaultSource =
        Environment.GetEnvironmentVariable("UFC3_DLSS5_SOURCE") ?? "";
}
