using System.Diagnostics;

namespace Launcher.Tests;

/// <summary>
/// A play folder of its own for one test: the launcher's build output (with the stand-ins of
/// stubs/) copied into a new temporary folder, run there under mono as its users start it. The
/// folder's name is not all ASCII, as a user's may not be.
/// </summary>
public sealed class PlayFolder : IDisposable
{
    /// <summary>The launcher's build output: src/bin/CONFIG beside this test build's CONFIG.</summary>
    public static readonly string Build = FindBuild();

    /// <summary>
    /// The "ë" keeps a non-ASCII path in every run. Eight hex digits of a new GUID give each test
    /// its own folder.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "ufc3-tëst-" + Guid.NewGuid().ToString("N")[..8]);

    public PlayFolder()
    {
        foreach (var f in Directory.EnumerateFiles(Build, "*", SearchOption.AllDirectories))
        {
            // The path relative to Build, cut past Build and its separator.
            var to = Path.Combine(Root, f[(Build.Length + 1)..]);
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
    }

    static string FindBuild()
    {
        var here = AppContext.BaseDirectory.TrimEnd('/');
        // For bin/Debug the config is this folder's name. For bin/Debug/net8.0 it is the parent's
        // name, Debug.
        var config = Path.GetFileName(Path.GetDirectoryName(here)!) is "bin" ? Path.GetFileName(here) : Path.GetFileName(Path.GetDirectoryName(here)!);
        var dir = here;
        while (!File.Exists(Path.Combine(dir, "src", "UFC3Launcher.csproj"))) dir = Path.GetDirectoryName(dir)!;
        return Path.Combine(dir, "src", "bin", config);
    }

    /// <summary>A path inside the play folder.</summary>
    public string this[string rel] => Path.Combine(Root, rel);

    /// <summary>Writes a file of the play folder, making its folders.</summary>
    public string Write(string rel, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(this[rel])!);
        File.WriteAllText(this[rel], text);
        return this[rel];
    }

    /// <summary>
    /// Runs "UFC3 Launcher.exe" with these arguments and waits for it (at most a minute); returns
    /// its exit code. env adds variables (the stand-ins' settings).
    /// </summary>
    public int Run(string[] args, Dictionary<string, string>? env = null, int timeoutMs = 60_000)
    {
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = Root, UseShellExecute = false };
        // Every argument is quoted, with inner quotes backslash-escaped, so the space in "UFC3
        // Launcher.exe" and in paths survives.
        psi.Arguments = string.Join(" ", new[] { this["UFC3 Launcher.exe"] }.Concat(args).Select(Quote));
        // Makes mono resolve paths without regard to case or slash direction.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        foreach (var (k, v) in env ?? new()) psi.EnvironmentVariables[k] = v;
        using var p = Process.Start(psi)!;
        // A launcher that hangs is killed and fails the test rather than stalling the run.
        if (!p.WaitForExit(timeoutMs)) { p.Kill(); throw new TimeoutException("the launcher did not exit: " + psi.Arguments); }
        return p.ExitCode;
    }

    public int Run(params string[] args) => Run(args, null);

    static string Quote(string a) => "\"" + a.Replace("\"", "\\\"") + "\"";

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch { }
    }
}
