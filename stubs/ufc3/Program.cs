// Stands in for ufc3.exe, the game (recompiled UFC Undisputed 3), which these machines can't run.
// It does what the launcher relies on: runs a moment under the process name "ufc3", takes its
// renderer from --ufc3_renderer or ufc3.toml, carries the native renderer's marker, and under the
// DLSS 5 layer writes the OptiScaler.log the F10 panel would leave. Each run is logged beside it.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

// NativeRenderer scans the exe for these ASCII bytes; attribute strings are stored as UTF-8 in the
// file (a string literal would be UTF-16).
[assembly: AssemblyMetadata("renderer", "native: renderer on (experimental)")]

namespace Ufc3StandIn;

/// <summary>The stand-in game.</summary>
static class Program
{
    [DllImport("libc")]
    static extern int execv(string path, string?[] argv);

    static int Main(string[] args)
    {
        RunAsUfc3(args);
        var here = AppDomain.CurrentDomain.BaseDirectory;
        var layer = Environment.GetEnvironmentVariable("VK_ADD_IMPLICIT_LAYER_PATH");
        var renderer = Renderer(args, Path.Combine(here, "ufc3.toml"));
        File.AppendAllText(Path.Combine(here, "ufc3-stand-in.log"),
            $"{DateTime.Now:s} args: {string.Join(" ", args)} | VK_ADD_IMPLICIT_LAYER_PATH={layer} | renderer={renderer}{Environment.NewLine}");

        if (renderer == "native" && Environment.GetEnvironmentVariable("UFC3_STANDIN_DEVICE_FAILS") == "1")
            return 3;

        // OptiScaler starts its log anew each run; the F10 panel's saves add creation lines to it.
        if (!string.IsNullOrEmpty(layer))
            File.WriteAllText(Path.Combine(here, "dlss5", "host64", "OptiScaler.log"),
                (Environment.GetEnvironmentVariable("UFC3_STANDIN_F10") ?? "").Replace("\r", ""));

        var seconds = Environment.GetEnvironmentVariable("UFC3_STANDIN_SECONDS");
        Thread.Sleep(TimeSpan.FromSeconds(seconds is null ? 1 : double.Parse(seconds, CultureInfo.InvariantCulture)));
        return 0;
    }

    /// <summary>
    /// Mono names a process after the binary it runs (/proc/PID/exe: "mono-sgen"; a PR_SET_NAME
    /// rename is not looked at), and the launcher finds the game by the name "ufc3". So the
    /// stand-in starts over, in the same process, under a copy of mono named ufc3. Other
    /// processes then see "ufc3"; the mono process that started it keeps the name it started.
    /// </summary>
    static void RunAsUfc3(string[] args)
    {
        var mono = Process.GetCurrentProcess().MainModule.FileName;
        if (Path.GetFileName(mono) == "ufc3") return;
        // keyed by the mono build, so a mono update gets a fresh copy
        var named = Path.Combine(Path.GetTempPath(), "ufc3-stand-in-" + File.GetLastWriteTimeUtc(mono).Ticks, "ufc3");
        if (!File.Exists(named))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(named)!);
            var part = named + "." + Process.GetCurrentProcess().Id;
            File.Copy(mono, part);
            try { File.Move(part, named); }
            catch (IOException) { File.Delete(part); } // another start put it there first
        }
        execv(named, new[] { named, Assembly.GetEntryAssembly()!.Location }.Concat(args).Append(null).ToArray());
    }

    /// <summary>The game's renderer: the command line's --ufc3_renderer, else ufc3.toml's, else native.</summary>
    static string Renderer(string[] args, string toml)
    {
        var arg = args.LastOrDefault(a => a.StartsWith("--ufc3_renderer=", StringComparison.Ordinal));
        if (arg is not null) return arg.Substring("--ufc3_renderer=".Length);
        var line = File.Exists(toml)
            ? File.ReadAllLines(toml).Select(l => l.Split('=')).LastOrDefault(p => p.Length == 2 && p[0].Trim() == "ufc3_renderer")
            : null;
        return line is null ? "native" : line[1].Trim().Trim('"');
    }
}
