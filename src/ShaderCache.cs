using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UFC3Launcher;

/// <summary>
/// Builds the shader cache and its linked copy by running
/// ufc3_shader_cache.exe from the game folder, and stamps the result
/// with the hashes of the tools that built it.
/// </summary>
public static class ShaderCache
{
    /// <summary>The tool that builds the cache, in the game folder.</summary>
    public const string ToolName = "ufc3_shader_cache.exe";

    /// <summary>
    /// The tool and the two programs it drives; their hashes make up
    /// the stamp, so a changed tool means a rebuild.
    /// </summary>
    private static readonly string[] Makers =
        { ToolName, "XenosRecomp.exe", "ufc3_prelink.exe" };

    /// <summary>Keeps a stalled run from holding the launcher.</summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMinutes(15);

    /// <summary>One build at a time (Present must not race the tool).</summary>
    private static readonly object gate = new();

    /// <summary>The running tool, killed when the launcher exits.</summary>
    private static Process? running;

    /// <summary>
    /// The exit handler stops a build still running when the launcher closes, so the tool does not
    /// outlive it.
    /// </summary>
    static ShaderCache() =>
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Kill throws once the process has exited or been disposed, and an exit handler has
            // nowhere to report that.
            try { running?.Kill(entireProcessTree: true); } catch { }
        };

    /// <summary>The tool's path.</summary>
    public static string Tool => Path.Combine(Paths.Root, ToolName);

    /// <summary>
    /// The settings file's ufc3_shader_cache value, relative to the
    /// game folder ("shader_cache.bin" when it is not set).
    /// </summary>
    public static string CacheFile
    {
        get
        {
            // The settings file is read on every access, so a changed value takes effect at the
            // next call. A rooted value replaces Paths.Root, because Path.Combine drops the first
            // part when the second is rooted.
            var p = new Toml().Get("ufc3_shader_cache");
            return Path.GetFullPath(Path.Combine(Paths.Root, string.IsNullOrWhiteSpace(p) ? "shader_cache.bin" : p));
        }
    }

    /// <summary>The linked copy next to the cache: <c>name_linked.ext</c>.</summary>
    public static string LinkedFile
    {
        get
        {
            var c = CacheFile;
            // For example, "cache/shader_cache.bin" gives "cache/shader_cache_linked.bin", in the
            // same folder as the cache.
            return Path.Combine(Path.GetDirectoryName(c)!,
                Path.GetFileNameWithoutExtension(c) + "_linked" + Path.GetExtension(c));
        }
    }

    /// <summary>Both files are there and not empty.</summary>
    public static bool Present
    {
        get
        {
            try
            {
                // FileInfo throws on a malformed path, which the catch below turns into "not
                // present".
                var cache = new FileInfo(CacheFile);
                var linked = new FileInfo(LinkedFile);
                return cache is { Exists: true, Length: > 0 }
                    && linked is { Exists: true, Length: > 0 };
            }
            catch { return false; } //a path that is no path (a folder, a nul byte)
        }
    }

    /// <summary>The cache's path with a .stamp extension: the tool hashes it was built with.</summary>
    public static string StampFile => Path.ChangeExtension(CacheFile, ".stamp");

    /// <summary>
    /// One line per tool: its name and the SHA-256 of its content, or
    /// "-" when it can't be read.
    /// </summary>
    private static string ToolStamp()
    {
        var s = new StringBuilder();
        foreach (var name in Makers)
        {
            var file = Path.Combine(Paths.Root, name);
            string hash;
            try
            {
                using var stream = File.OpenRead(file);
                // The stamp is compared as exact text, so any change to this format (hex case,
                // separator, tool order) makes every existing cache look stale once.
                hash = Convert.ToHexString(SHA256.HashData(stream));
            }
            catch { hash = "-"; }
            s.Append(name).Append(' ').Append(hash).Append('\n');
        }
        return s.ToString();
    }

    /// <summary>Present, and stamped with the tools that are here now.</summary>
    public static bool Current
    {
        get
        {
            if (!Present) return false;
            // A missing or unreadable stamp counts as not current, which leads to a rebuild.
            try { return File.ReadAllText(StampFile) == ToolStamp(); }
            catch { return false; }
        }
    }

    /// <summary>
    /// Builds the cache and the linked copy when they are missing or
    /// were built by other tools; does nothing when they are current.
    /// </summary>
    public static Result EnsurePresent(string gameData,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        lock (gate)
        {
            // The check and the build run under the same gate, so two callers cannot both decide
            // to start the tool. Build takes the gate again, which a Monitor lock allows on the
            // same thread.
            if (Current) return new(true, "The shader cache is already there.");
            if (Present)
                NativeRenderer.Log("shader cache: built by other tools than the ones here (update?), rebuilding");
            return Build(gameData, progress, ct);
        }
    }

    /// <summary>Builds the cache with the tool and logs the outcome.</summary>
    public static Result Build(string gameData,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        lock (gate)
        {
            NativeRenderer.Log($"shader cache build: \"{gameData}\" -> \"{CacheFile}\"");
            var r = Run(gameData, progress, ct);
            NativeRenderer.Log(r.Ok ? "shader cache build: done" : "shader cache build FAILED: " + r.Message);
            return r;
        }
    }

    private static Result Run(string gameData, IProgress<string>? progress, CancellationToken ct)
    {
        var tool = Tool;
        if (!File.Exists(tool))
            return new(false, "ufc3_shader_cache.exe is not in the game folder (" + Paths.Root + ").");

        var psi = new ProcessStartInfo(tool)
        {
            WorkingDirectory = Paths.Root,
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        psi.ArgumentList.Add(gameData);
        // The tool is given the folder, not the file names. The names it writes have to match
        // CacheFile and LinkedFile, or Present fails after a clean exit.
        psi.ArgumentList.Add(Path.GetDirectoryName(CacheFile)!);

        var err = new List<string>();
        using var p = new Process { StartInfo = psi };
        p.OutputDataReceived += (_, e) =>
        {
            if (string.IsNullOrEmpty(e.Data)) return;
            NativeRenderer.Log("  " + e.Data);
            progress?.Report(e.Data);
        };
        p.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrEmpty(e.Data)) return;
            // Error lines arrive on a pool thread while the main loop may read the list, hence the
            // lock. Output lines go straight to the log and to progress.
            lock (err) err.Add(e.Data);
        };
        try { p.Start(); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        { return new(false, "ufc3_shader_cache.exe could not start: " + e.Message); }
        // Set only after Start, so the exit handler only ever sees a started process.
        running = p;
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try
        {
            var sw = Stopwatch.StartNew();
            // Polls every 200 ms so cancellation and the time limit are checked while the tool
            // runs.
            while (!p.WaitForExit(200))
            {
                if (ct.IsCancellationRequested)
                {
                    Stop(p);
                    // Throws OperationCanceledException after the tool is stopped; the finally
                    // still clears running.
                    ct.ThrowIfCancellationRequested();
                }
                if (sw.Elapsed > Limit)
                {
                    Stop(p);
                    return new(false, $"{ToolName} was still running after {Limit.TotalMinutes:0} minutes and was stopped.");
                }
            }
            p.WaitForExit(); //the async reads have to drain the output
        }
        finally { running = null; }
        string[] stderr;
        lock (err) stderr = err.ToArray();
        foreach (var line in stderr.Where(l => l.Contains(": error: ", StringComparison.Ordinal)))
            NativeRenderer.Log("  " + line);
        // The exit code is checked before the files, because a failed run may leave older files
        // that Present would accept.
        if (p.ExitCode != 0)
            return new(false, Explain(p.ExitCode, stderr, gameData));
        if (!Present)
            return new(false,
                $"{ToolName} finished, but {Path.GetFileName(CacheFile)} and its linked file are not in {Path.GetDirectoryName(CacheFile)}.");
        // The stamp is written only after both files exist. If writing it fails, Current stays
        // false and the next EnsurePresent builds again.
        try { File.WriteAllText(StampFile, ToolStamp()); }
        catch (Exception e) { NativeRenderer.Log("shader cache: could not write " + StampFile + ": " + e.Message); }
        return new(true, "Shader cache built.");
    }

    private static void Stop(Process p)
    {
        // The 5-second wait lets the killed tree close its output pipes. Kill on an already exited
        // process throws, and that is ignored.
        try { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } catch { }
    }

    /// <summary>
    /// What the tool's exit code means, followed by the first error
    /// line it wrote, if any.
    /// </summary>
    private static string Explain(int code, string[] err, string gameData)
    {
        string what = code switch
        {
            1 => "ufc3_shader_cache.exe rejected the launcher's arguments (launcher bug).",
            2 => "The game files in " + gameData + " are missing or can't be used.",
            3 => "The shader cache folder can't be written, or another shader cache build is running there.",
            4 => "XenosRecomp.exe, which translates the shaders, is missing or failed.",
            5 => "ufc3_prelink.exe, which links the shaders, is missing or failed.",
            _ => $"{ToolName} stopped unexpectedly (exit code {code}).",
        };
        var error = err.FirstOrDefault(l => l.Contains(": error: ", StringComparison.Ordinal));
        // Keeps only the text after the marker, so "a.hlsl: error: bad register" is shown as "bad
        // register".
        return error is null ? what : what + "\n" + error[(error.IndexOf(": error: ", StringComparison.Ordinal) + ": error: ".Length)..];
    }

    public sealed record Result(bool Ok, string Message);
}
