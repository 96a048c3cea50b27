namespace Launcher.Tests;

/// <summary>The Music jobs as their users start them.</summary>
public class MusicTests
{
    /// <summary>--music-selftest decodes, cuts, encodes the m4a and edits fighter_music.toml in the play folder.</summary>
    [Fact]
    public void SelfTestPasses()
    {
        using var play = new PlayFolder();
        // under Mono its 80 s test tone alone takes over a minute to write (a flush per byte)
        int code = play.Run(new[] { "--music-selftest" }, null, 240_000);
        var log = File.Exists(play["music-selftest-log.txt"]) ? File.ReadAllText(play["music-selftest-log.txt"]) : "(no log)";
        Assert.True(code == 0 && log.TrimEnd().EndsWith("ALL PASS"), $"exit {code}\n{log}");
    }
}
