// Stands in for Media Foundation's codecs (NAudio.Wasapi): runs ffmpeg from PATH for the reader and the encoder.
using System.Diagnostics;

namespace NAudio.Wave;

/// <summary>Runs ffmpeg once and fails with its own last error line (the verdict on the file) when it fails.</summary>
static class Ffmpeg
{
    /// <summary>Runs ffmpeg with these arguments; feed, when given, writes its standard input.</summary>
    public static void Run(string args, Action<Stream>? feed = null)
    {
        var psi = new ProcessStartInfo("ffmpeg", "-nostdin -hide_banner -loglevel error -y " + args)
        {
            UseShellExecute = false,
            RedirectStandardInput = feed != null,
            RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        // read while it runs: a full stderr pipe would stall ffmpeg
        var err = p.StandardError.ReadToEndAsync();
        if (feed != null)
        {
            try { feed(p.StandardInput.BaseStream); }
            catch (IOException) { } // ffmpeg gave up early: its exit code and message tell why
            finally { try { p.StandardInput.Close(); } catch (IOException) { } }
        }
        p.WaitForExit();
        if (p.ExitCode != 0)
        {
            var lines = err.Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            throw new InvalidDataException(lines.Length > 0 ? lines[^1].Trim() : "ffmpeg failed (" + p.ExitCode + ")");
        }
    }

    public static string Quote(string path) => "\"" + path.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
