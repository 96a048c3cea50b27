using System.Text;
using System.Windows.Forms;

namespace UFC3Launcher;

/// <summary>
/// The native renderer. The game only has it when the exe carries the
/// "native: renderer on" marker, and it only works once the shader cache is built.
/// </summary>
public static class NativeRenderer
{
    /// <summary>
    /// Exit code ufc3.exe ends with when the native device could not be created; WaitAndFallBack
    /// restarts the game only on this value.
    /// </summary>
    public const int DeviceFailedExitCode = 3;

    const string LogName = "launcher-native.log";

    /// <summary>
    /// Matched as raw ASCII bytes anywhere in the exe; the text is a prefix, so whatever follows it
    /// in the exe does not change the result.
    /// </summary>
    static readonly byte[] Marker = Encoding.ASCII.GetBytes("native: renderer on (experimental");
    /// <summary>
    /// Length and write time of the exe at the last scan; available holds that scan's result.
    /// </summary>
    static string? stamp;
    static bool available;

    /// <summary>the install carries a native build (looked up again only when the exe changes)</summary>
    public static bool Available
    {
        get
        {
            try
            {
                var exe = new FileInfo(Paths.GameExe);
                if (!exe.Exists) return false;
                var key = $"{exe.Length}:{exe.LastWriteTimeUtc.Ticks}";
                // A rescan happens only when the size or write time differ, so a replaced exe is
                // seen without scanning on every read.
                if (key != stamp) { available = ExeHasMarker(exe.FullName); stamp = key; }
                return available;
            }
            catch { return false; }
        }
    }

    /// <summary>scan for the marker without reading the multi-hundred-MB exe whole</summary>
    static bool ExeHasMarker(string exe)
    {
        using var fs = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
        // a tail the size of the marker keeps a match that straddles a chunk
        var buf = new byte[1 << 22];
        int carry = 0;
        int n;
        // Carried bytes from the previous chunk sit at the start of the buffer, and each read
        // fills in after them.
        while ((n = fs.Read(buf, carry, buf.Length - carry)) > 0)
        {
            var end = carry + n;
            if (buf.AsSpan(0, end).IndexOf(Marker) >= 0) return true;
            // A partial match spans at most Marker.Length - 1 bytes, e.g. 32 for this 33-byte
            // marker; Min covers a first read shorter than that.
            carry = Math.Min(Marker.Length - 1, end);
            Array.Copy(buf, end - carry, buf, 0, carry);
        }
        return false;
    }

    /// <summary>it is live (available and selected in ufc3.toml)</summary>
    public static bool Selected =>
        new Toml().GetStr("ufc3_renderer", "native").Equals("native", StringComparison.OrdinalIgnoreCase) && Available;

    /// <summary>
    /// Native cannot run without the shader cache, so this makes sure one is
    /// present in Assets. Returns null when the cache is there once it is done,
    /// otherwise sets the renderer back to emulated and returns the message
    /// behind the failure.
    /// </summary>
    public static string? PrepareCache()
    {
        var r = ShaderCache.EnsurePresent(Paths.Assets);
        if (r.Ok) return null;
        // Writing ufc3.toml here makes Selected false from then on, so native is not picked again
        // while the cache is missing.
        UseEmulated();
        return r.Message;
    }

    /// <summary>set the renderer back to emulated in ufc3.toml</summary>
    public static void UseEmulated()
    {
        try
        {
            var toml = new Toml();
            toml.SetStr("ufc3_renderer", "emulated");
            toml.Save();
            Log("renderer set back to emulated in ufc3.toml");
        }
        catch (Exception e) { Log("ERROR: could not write ufc3.toml: " + e.Message); }
    }

    /// <summary>
    /// User-facing text built around the message PrepareCache returned.
    /// </summary>
    public static string FallbackText(string reason) =>
        "The native renderer's shader cache could not be built, so the renderer is set back to " +
        "Emulated.\n\n" + reason + "\n\nThe game still runs normally on Emulated. Details: " + LogName;

    public static System.Diagnostics.Process LaunchEmulated()
    {
        var psi = new System.Diagnostics.ProcessStartInfo(Paths.GameExe)
        {
            WorkingDirectory = Paths.Root,
            UseShellExecute = false,
        };
        // The renderer choice goes on the command line as well, so this start asks for emulated
        // even when ufc3.toml could not be written.
        psi.ArgumentList.Add("--ufc3_renderer=emulated");
        return System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("ufc3.exe did not start");
    }

    /// <summary>
    /// Hides the launcher, waits for the game, and restarts it on the emulated
    /// renderer when the device could not be created.
    /// </summary>
    public static void PlayFrom(Control from)
    {
        // The game starts before the window hides, so a start failure throws while the launcher is
        // still visible.
        var game = Launch();
        var form = from.FindForm();
        form?.Hide();
        // A foreground thread keeps the process alive after the window is gone, until the wait and
        // any restart are done.
        new Thread(() =>
        {
            WaitAndFallBack(game);
            // Application.Exit goes through BeginInvoke onto the UI thread while the form has a
            // handle; without one it is called here.
            if (form is not null && form.IsHandleCreated) form.BeginInvoke(new MethodInvoker(Application.Exit));
            else Application.Exit();
        })
        { IsBackground = false, Name = "native-wait" }.Start();
    }

    public static System.Diagnostics.Process Launch()
    {
        var psi = new System.Diagnostics.ProcessStartInfo(Paths.GameExe)
        {
            WorkingDirectory = Paths.Root,
            UseShellExecute = false,
        };
        return System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("ufc3.exe did not start");
    }

    public static void WaitAndFallBack(System.Diagnostics.Process game)
    {
        try
        {
            game.WaitForExit();
            // Any other exit code, a normal quit included, ends the wait with no restart.
            if (game.ExitCode != DeviceFailedExitCode) return;
            Log("native device failed (exit code " + DeviceFailedExitCode + "): restarted on the emulated renderer");
            // Only one restart: the emulated process is started but not waited on.
            LaunchEmulated();
        }
        catch (Exception e) { Log("ERROR: " + e.Message); }
    }

    /// <summary>
    /// Write failures are swallowed, so logging never breaks a launch.
    /// </summary>
    internal static void Log(string line)
    {
        try
        {
            File.AppendAllText(Path.Combine(Paths.Root, LogName),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch { }
    }
}
