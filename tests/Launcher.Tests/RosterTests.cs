using UFC3Launcher;

namespace Launcher.Tests;

public class RosterTests
{
    /// <summary>--music-slots: the game's numbers and the mods' grouped by name, split into the music slots.</summary>
    [Fact]
    public void MusicSlotsListsTheRoster()
    {
        using var play = new PlayFolder();
        foreach (var id in new[] { 12, 141, 312, 50 }) play.Write($"assets/data/PlayerParam{id}.bin", "");
        play.Write("assets/data/fighters_EN.toml", "12 = \"Randy Couture\"\n141 = \"Randy Couture\"\n312 = \"Randy Couture\"\n");
        play.Write("mods/roster/PlayerParam700.bin", "");
        play.Write("mods/roster/fighters_EN.toml", "700 = \"Mod Guy\"\n");

        Assert.Equal(0, play.Run("--music-slots"));
        Assert.Equal(new[] { "Fighter 50\t50", "Mod Guy\t700", "Randy Couture\t12", "Randy Couture (Classic)\t141", "Randy Couture (PRIDE)\t312" },
            File.ReadAllLines(play["music-slots.txt"]));
    }

    /// <summary>An installed DLC's number joins the disc fighter of the same name, named from the table of the language asked.</summary>
    [Fact]
    public void DlcJoinsTheDiscFighterByName()
    {
        var root = Path.Combine(Path.GetTempPath(), "ufc3-roster-" + Guid.NewGuid().ToString("N")[..8]);
        var dlc = Path.Combine(root, "userdata", "0000000000000000", "5451087D", "00000002", "pack");
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "assets"));
            Directory.CreateDirectory(dlc);
            File.WriteAllText(Path.Combine(root, "assets", "PlayerParam12.bin"), "");
            File.WriteAllText(Path.Combine(root, "assets", "fighters_EN.toml"), "12 = \"Wrong\"\n");
            File.WriteAllText(Path.Combine(root, "assets", "fighters_FR.toml"), "12 = \"Randy Couture\"\n");
            File.WriteAllText(Path.Combine(dlc, "PlayerParamDLC1005.bin"), "");
            File.WriteAllText(Path.Combine(dlc, "fighters_FR.toml"), "1005 = \"Randy Couture\"\n");

            var f = Assert.Single(Roster.Load(Path.Combine(root, "assets"), Path.Combine(root, "mods"), "FR", Path.Combine(root, "userdata")));
            Assert.Equal("Randy Couture", f.Name);
            Assert.Equal(new[] { 12, 1005 }, f.Ids);
            Assert.Equal(new[] { 1005 }, f.DlcIds);
        }
        finally { Directory.Delete(root, true); }
    }
}
