using System.IO;
using System.Text.Json;

namespace UFC3Launcher;

/// <summary>
/// The launcher's own settings. Written to launcher.json next to ufc3.exe.
///
/// This is deliberately not ufc3.toml: the toml is the game's file, and the auto-updater can
/// replace it between versions. The launcher's preferences must survive that.
/// </summary>
public class Config
{
    public bool PlayWithDlss5 { get; set; }

    /// <summary>Passed to the game as --resolution_scale, clamped to 1..4.</summary>
    public int Dlss5Scale { get; set; } = 2;

    /// <summary>Show ReShade's fps counter. Off by default.</summary>
    public bool Dlss5ShowFps { get; set; }

    /// <summary>Position the game's own map window over ReShade's live preview.</summary>
    public bool Dlss5LivePanel { get; set; }

    public bool CheckForUpdates { get; set; } = true;

    /// <summary>
    /// One shared options instance lets the serializer reuse its cached metadata.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    public static Config Load()
    {
        try
        {
            // Properties absent from the file keep their initializers, such as Dlss5Scale 2 and
            // CheckForUpdates true; a file holding only null also yields defaults.
            return JsonSerializer.Deserialize<Config>(File.ReadAllText(Paths.Config)) ?? new();
        }
        catch
        {
            // A missing or corrupt file is not worth stopping a game start over.
            return new();
        }
    }

    public void Save()
    {
        // Unlike Load, write errors are not caught here and reach the caller.
        File.WriteAllText(Paths.Config, JsonSerializer.Serialize(this, Opts));
    }
}
