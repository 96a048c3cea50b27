namespace UFC3Launcher;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// The look settings of the DLSS 5 relighting plugin, kept in the [DlssNr] section of the
/// game's <c>host64\OptiScaler.ini</c>.
/// </summary>
public static class Dlss5Look
{
    public record Setting(string Key, string Label, decimal Min, decimal Max, decimal Step, decimal Default, string Help);

    public static readonly string[] Styles = ["Standard", "Natural", "Cinematic"];
    public static readonly string[] Presets = ["Default", "Preset 1", "Preset 2", "Preset 3"];
    public static readonly Setting[] Sliders =
    [
        new("Intensity", "Intensity", 0, 2, 0.05m, 1, "Overall strength of the relighting (1.00-1.05 is the usual pick)."),
        new("TransferStrength", "Detail strength", 0, 3, 0.05m, 1, "How far the picture moves toward the model's (0 = off, 1 = the model's picture)."),
        new("LocalStructure", "Local structure", 0, 2, 0.05m, 1, "Fine shape/contrast the model adds."),
        new("LocalTone", "Local tone", 0, 2, 0.05m, 1, "Local light and shadow the model adds."),
       new("Passes", "Passes", 1, 3, 1, 1, "Model layers per frame: 2 and 3 are stronger and cost 2x/3x the model time. Passes 2 hung the GPU once on the RTX 40 runtime; 1 is the safe pick."),
       new("WorkingScale", "Working scale", 0.25m, 1, 0.05m, 1, "Fraction of the frame the model works at: lower is faster, 0.5 holds 60 fps at 4K."),
    ];

    private const string Sec = "DlssNr";

    public static string IniPath => Path.Combine(Dlss5.Dir, "host64", "OptiScaler.ini");
    public static string DefaultIniPath => IniPath + ".default";
    private static string LogPath => Path.Combine(Dlss5.Dir, "host64", "OptiScaler.log");
    private static Ini Load() => Ini.Load(IniPath);
    public static bool Present => File.Exists(IniPath);

    /// <summary>
    /// Invariant culture makes "1.05" read the same under any system locale; null or bad text gives
    /// def.
    /// </summary>
    private static int Int(string? v, int def) => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : def;
    private static decimal Dec(string? v, decimal def) => decimal.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : def;
    /// <summary>
    /// One to three decimals: 1 becomes "1.0", 0.05 stays "0.05", 0.1234 becomes "0.123".
    /// </summary>
    private static string Str(decimal d) => d.ToString("0.0##", CultureInfo.InvariantCulture);

    /// <summary>
    /// An out-of-range index is clamped into Styles, not rejected.
    /// </summary>
    public static int Style => Math.Clamp(Int(Load().Get(Sec, "Style"), 0), 0, Styles.Length - 1);
    public static int Preset => Math.Clamp(Int(Load().Get(Sec, "Preset"), 0), 0, Presets.Length - 1);
    /// <summary>
    /// A missing or unparsable value gives the default; any value read is clamped into the slider's
    /// range.
    /// </summary>
    public static decimal Get(Setting s) => Math.Clamp(Dec(Load().Get(Sec, s.Key), s.Default), s.Min, s.Max);

    /// <summary>
    /// Each call reloads and rewrites the whole file, so every change is its own save.
    /// </summary>
    private static void Write(string key, string value) { var i = Load(); i.Set(Sec, key, value); i.Save(); }
    public static void SetStyle(int v) => Write("Style", v.ToString(CultureInfo.InvariantCulture));
    public static void SetPreset(int v) => Write("Preset", v.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// Sliders with a whole step (Passes) are stored as integers; the cast truncates, so 2.9 is
    /// written as 2.
    /// </summary>
    public static void Set(Setting s, decimal v) => Write(s.Key, s.Step >= 1 ? ((int)v).ToString(CultureInfo.InvariantCulture) : Str(v));

    /// <summary>
    /// Keeps what was changed in the game's F10 panel during a run. The log records a
    /// "NR diagnostic creation" line each time the model is created: the first one of the run is
    /// what was asked, the last one is what the panel left. Every value that differs between
    /// them is written into the ini.
    /// </summary>
    private static readonly Regex Creation = new(
        @"NR diagnostic creation: \d+x\d+, preset=(?<Preset>-?\d+), style=(?<Style>-?\d+), " +
        @"intensity=(?<Intensity>[-\d.]+), structure=(?<LocalStructure>[-\d.]+), " +
        @"tone=(?<LocalTone>[-\d.]+), skin=(?<SkinStructure>[-\d.]+), autoMask=(?<AutoMask>true|false)",
        RegexOptions.Compiled);
    public static string KeepInGameChanges(DateTime runStart)
    {
        // Every outcome is reported as a string; missing files end the check without an error.
        if (!Present || !File.Exists(LogPath)) return "no OptiScaler.ini/log";
        // An ini saved during the run is left as it is; a log not written during the run says nothing.
        if (File.GetLastWriteTime(IniPath) > runStart) return "OptiScaler.ini was saved in game; left as saved";
        if (File.GetLastWriteTime(LogPath) < runStart) return "OptiScaler.log is from an older run";
        string log;
        using (var fs = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var sr = new StreamReader(fs))                          // OptiScaler keeps the file open
            log = sr.ReadToEnd();
        var creates = Creation.Matches(log);
        if (creates.Count < 2) return "no model change in game";       // 0-1 creations: nothing follows a menu save
        var before = creates[0]; var after = creates[^1];              // asked (start) / made by the menu save
        var ini = Load();
        var kept = new List<string>();
        foreach (var (key, asked) in new[]
        {
            ("Preset", before.Groups["Preset"].Value),
            ("Style", before.Groups["Style"].Value),
            ("Intensity", before.Groups["Intensity"].Value),
            ("LocalStructure", before.Groups["LocalStructure"].Value),
            ("LocalTone", before.Groups["LocalTone"].Value),
            ("SkinStructure", before.Groups["SkinStructure"].Value),
            ("AutoMask", before.Groups["AutoMask"].Value),
        })
        {
            var saved = after.Groups[key].Value;
            // Compared as text, so "1.0" and "1.00" count as different.
            if (asked == saved) continue;
            // The log's own text is written as it stands, not reformatted through Str.
            ini.Set(Sec, key, saved);
            kept.Add(key + "=" + saved);
        }
        // When nothing differs the ini is not saved, so its write time stays as it was.
        if (kept.Count == 0) return "no model change in game";
        ini.Save();
        return "kept from the F10 panel: " + string.Join(", ", kept);
    }

    public static void BackupDefault()
    {
        // Only the first ini seen is copied; later calls never overwrite the backup.
        if (Present && !File.Exists(DefaultIniPath))
            File.Copy(IniPath, DefaultIniPath);
    }

    public static void ResetToDefault()
    {
        if (File.Exists(DefaultIniPath))
            File.Copy(DefaultIniPath, IniPath, overwrite: true);
    }
}
