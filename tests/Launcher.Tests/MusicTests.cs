namespace Launcher.Tests;

/// <summary>The Music jobs as their users start them.</summary>
public class MusicTests
{
    /// <summary>
    /// --music-selftest decodes, cuts, encodes the m4a and edits a fighter_music.toml of its own: the
    /// user's stays as it is, and the walkout music already on is a pass.
    /// </summary>
    [Fact]
    public void SelfTestPasses()
    {
        using var play = new PlayFolder();
        var mine = play.Write("mods/music/fighter_music.toml", "[fighters]\n7 = \"mine.m4a\"\n");
        play.Write("ufc3.toml", "ufc3_fighter_music = true\n");
        // under Mono its 80 s test tone alone takes over a minute to write (a flush per byte)
        int code = play.Run(new[] { "--music-selftest" }, null, 240_000);
        var log = File.Exists(play["music-selftest-log.txt"]) ? File.ReadAllText(play["music-selftest-log.txt"]) : "(no log)";
        Assert.True(code == 0 && log.TrimEnd().EndsWith("ALL PASS"), $"exit {code}\n{log}");
        // The user's fighter_music.toml must be left byte for byte as it was.
        Assert.Equal("[fighters]\n7 = \"mine.m4a\"\n", File.ReadAllText(mine));
    }
}
