/*
 * Reads the command-line flags and runs at most one mode. Each headless mode ends the process
 * through Environment.Exit with its own code. The DLSS 5 and native modes return without opening
 * any window. Only when none of these flags match does the main window run. The checks run in a
 * fixed order, so when several flags are given the earliest match wins. SetupCli and ModPackCli
 * each append a trace file under Paths.Root.
 */
using System.Diagnostics;
using UFC3Launcher.Tabs;

namespace UFC3Launcher;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        var shot = Array.IndexOf(args, "--screenshot-all");
        // The screenshot value is the argument two places after the flag; for "--screenshot-all
        // out 150" it is 150. It is null when that argument is missing or is not an integer, and
        // Shots.Run then gets 100.
        var shotSig = shot < 0 || shot + 2 >= args.Length || !int.TryParse(args[shot + 2], out var s) ? (int?)null : s;
        // Theme.Init runs on every start, with null in normal use.
        Theme.Init(shotSig);
        if (shot >= 0 && shot + 1 < args.Length)
            Environment.Exit(Shots.Run(args[shot + 1], shotSig ?? 100));

        // Any of these three flags sends the run to SetupCli, whatever the position of the flag.
        if (args.Contains("--setup-iso") || args.Contains("--setup-dlc") || args.Contains("--shader-cache"))
            Environment.Exit(SetupCli(args));

        if (args.Contains("--music-selftest")) Environment.Exit(Music.SelfTest());

        if (args.Contains("--music-slots"))
        {
            // every replaceable song bank in the roster, sorted by fighter
            var fighters = Roster.Load(Paths.Assets, Paths.Mods)
                .SelectMany(MusicTab.Slots)
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(f => f.Name + "\t" + string.Join(",", f.Ids));
            File.WriteAllLines(Path.Combine(Paths.Root, "music-slots.txt"), fighters);
            Environment.Exit(0);
        }

        // These modes match only when exactly two arguments are given, with the flag first.
        if (args.Length == 2 && args[0] == "--dlss5-setup")
            Environment.Exit(Dlss5.SetupCli(args[1]));

        if (args.Length == 2 && args[0] is "--modpack-install" or "--modpack-uninstall")
            Environment.Exit(ModPackCli(args[0], args[1]));

        if (args.Length > 0 && args[0] == "--update") Environment.Exit(Updater.Cli(args));

        if (args.Contains("--dlss5"))
        {
            try
            {
                // The timestamp passed on is two seconds before launch.
                var started = DateTime.Now.AddSeconds(-2);
                var cfg = Config.Load();
                Dlss5.WaitAndKeepSettings(Dlss5.Launch(cfg), started);
            }
            catch (Exception e) { DarkBox.Show("Could not start with DLSS 5: " + e.Message, "Undisputed Launcher"); }
            return;
        }

        // Play in the native renderer: no visible launcher window.
        if (args.Contains("--native"))
        {
            try
            {
                // A non-null result means the cache could not be made ready and ufc3.toml is
                // already set to emulated. The game then starts on Emulated without waiting, and
                // the message is not shown.
                var fallback = NativeRenderer.PrepareCache();
                if (fallback is not null) NativeRenderer.LaunchEmulated();
                else NativeRenderer.WaitAndFallBack(NativeRenderer.Launch());
            }
            catch (Exception e) { DarkBox.Show("Could not start the game: " + e.Message, "Undisputed Launcher"); }
            return;
        }

        // With "--updated" present, the form shows the update notice instead of checking for
        // updates.
        Application.Run(new MainForm(args.Contains("--updated")));
    }

    static string? Arg(string[] a, string name)
    {
        // Returns the argument that follows the flag. For {"--dest","D:\x"} and "--dest" it gives
        // "D:\x"; it gives null when the flag is missing or is the last argument.
        var i = Array.IndexOf(a, name);
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }

    // command-line ISO, shader cache and DLC import: same work and the same
    // summary as the Setup tab's import (Setup.ImportIso / Setup.FinishImport),
    // headless with a trace in setup-cli-log.txt.
    static int SetupCli(string[] args)
    {
        // The first log line is the start time and the full argument list.
        var log = new List<string> { DateTime.Now.ToString("s") + " " + string.Join(' ', args) };
        var code = 0;
        var sw = Stopwatch.StartNew();
        try
        {
            // The progress reports are dropped, since no window is open.
            var progress = new Progress<(string Status, double P)>(_ => { });
            var iso = Arg(args, "--setup-iso");
            if (iso != null)
            {
                var dest = Arg(args, "--dest") ?? Paths.Assets;
                Setup.ImportIso(iso, dest, progress, CancellationToken.None);
                log.Add($"iso extracted to {dest} in {sw.Elapsed.TotalSeconds:0}s");
                log.Add(Setup.FinishImport(dest, progress, CancellationToken.None));
            }
            else if (args.Contains("--shader-cache"))
                log.Add(Setup.FinishImport(Arg(args, "--dest") ?? Paths.Assets, progress, CancellationToken.None));

            // The DLC import runs after the ISO or shader-cache step, in the same call, and it
            // also runs on its own.
            var dlc = Arg(args, "--setup-dlc");
            if (dlc != null)
                log.AddRange(Setup.ImportDlc(dlc, Arg(args, "--userdata") ?? Paths.UserData, progress, CancellationToken.None));
            log.Add("OK");
        }
        catch (Exception e)
        {
            log.Add("FAILED: " + e.Message);
            code = 1;
        }
        // Written after the catch, so a failed run still records its "FAILED" line and returns
        // code 1.
        File.AppendAllLines(Path.Combine(Paths.Root, "setup-cli-log.txt"), log);
        return code;
    }

    // headless mod-pack install/uninstall; writes modpack-cli-log.txt
    static int ModPackCli(string cmd, string arg)
    {
        string result; int code = 0;
        try
        {
            // The argument is used only by install; uninstall ignores it.
            result = cmd == "--modpack-install"
                ? ModPack.Install(arg, (_, _) => { }, CancellationToken.None)
                : ModPack.Uninstall((_, _) => { });
        }
        catch (Exception e) { result = "FAILED: " + e.Message; code = 1; }
        File.AppendAllText(Path.Combine(Paths.Root, "modpack-cli-log.txt"),
            $"{DateTime.Now:s} {cmd} {result}{Environment.NewLine}");
        return code;
    }
}
