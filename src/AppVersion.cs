using System;
using System.IO;

namespace UFC3Launcher;

/// <summary>
/// Versions of the things this launcher installs.
/// </summary>
public static class AppVersion
{
    public const string Launcher = "1.1.10";

    public static string File => Path.Combine(Paths.Root, "version.txt");

    /// <summary>The installed game build from version.txt. When the file is missing or does not
    /// hold a version, the launcher's own version is returned.</summary>
    public static string Installed
    {
        get
        {
            try
            {
                var v = System.IO.File.ReadAllText(File).Trim();
                if (Parse(v) != null) return v.TrimStart('v', 'V');
            }
            catch { }
            return Launcher;
        }
    }

    public static Version? Parse(string? s)
    {
        s = s?.Trim().TrimStart('v', 'V');
        if (string.IsNullOrEmpty(s)) return null;
        // Version.TryParse needs at least two parts, so a bare "5" becomes "5.0" instead of
        // failing.
        if (!s.Contains('.')) s += ".0";
        return Version.TryParse(s, out var v) ? v : null;
    }

    /// <summary>True when a is newer than b.</summary>
    public static bool Newer(string? a, string? b)
    {
        // Unset Build and Revision are -1, so 1.2 would rank below 1.2.0; mapping them to 0 makes
        // the two equal.
        static Version N(Version v) =>
            new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        var va = Parse(a);
        var vb = Parse(b);
        // An unreadable version on either side never counts as newer.
        if (va == null || vb == null) return false;
        return N(va) > N(vb);
    }
}
