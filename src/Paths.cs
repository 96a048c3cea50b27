using System;
using System.IO;

namespace UFC3Launcher;

/// <summary>
/// Everything in this build lives next to ufc3.exe, including the launcher itself. There is
/// exactly one install folder; nothing is looked up in AppData or the registry.
/// </summary>
public static class Paths
{
    /// <summary>The folder the launcher exe is in; ufc3.exe is expected there too.</summary>
    public static readonly string Root =
        Path.GetDirectoryName(typeof(Paths).Assembly.Location)
        ?? AppContext.BaseDirectory;

    public static string GameExe => Path.Combine(Root, "ufc3.exe");

    public static string Config => Path.Combine(Root, "launcher.json");

    /// <summary>The game's own settings file.</summary>
    public static string Toml => Path.Combine(Root, "ufc3.toml");

    public static bool IsInstalled => File.Exists(GameExe);

    // The game reads ufc3.toml and decides where everything else is. Reading it here is what
    // lets the folders move without the launcher losing track of them.
    private static string TomlPath(string key, string fallback)
    {
        try
        {
            // A relative value is taken from Root, an absolute one replaces Root under
            // Path.Combine, and GetFullPath resolves any "..".
            var v = new Toml().Get(key);
            if (!string.IsNullOrWhiteSpace(v)) return Path.GetFullPath(Path.Combine(Root, v));
        }
        catch { }
        // A blank value, a missing key or any error reading ufc3.toml gives the default folder
        // beside the exe.
        return fallback;
    }

    public static string Assets => TomlPath("game_data_root", Path.Combine(Root, "assets"));
    public static string UserData => TomlPath("user_data_root", Path.Combine(Root, "userdata"));

    /// <summary>
    /// ImportIso writes default.xex last, so its presence means the copy got through every other
    /// file.
    /// </summary>
    public static bool AssetsReady => File.Exists(Path.Combine(Assets, "default.xex"));

    public static string Mods
    {
        get
        {
            try
            {
                // Same rule as TomlPath: relative to Root, and the default mods folder on a blank
                // value or an error.
                var v = new Toml().Get("mods_root");
                if (!string.IsNullOrWhiteSpace(v)) return Path.GetFullPath(Path.Combine(Root, v));
            }
            catch { }
            return Path.Combine(Root, "mods");
        }
    }
}
