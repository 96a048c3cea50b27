using UFC3Launcher.Tabs;

namespace Launcher.Tests;

public class RosterTests
{
    /// <summary>--music-slots: the game's numbers and the mods' grouped by name, split into the music slots.</summary>
    [Fact]
    public void MusicSlotsListsTheRoster()
    {
        using var play = new PlayFolder();
        // 50 has no name in fighters_EN.toml, so its row is "Fighter 50".
        foreach (var id in new[] { 12, 141, 312, 50 }) play.Write($"assets/data/PlayerParam{id}.bin", "");
        // Three numbers share one name. The expected rows tell them apart: 12 plain, 141
        // (Classic), 312 (PRIDE).
        play.Write("assets/data/fighters_EN.toml", "12 = \"Randy Couture\"\n141 = \"Randy Couture\"\n312 = \"Randy Couture\"\n");
        play.Write("mods/roster/PlayerParam700.bin", "");
        play.Write("mods/roster/fighters_EN.toml", "700 = \"Mod Guy\"\n");

        Assert.Equal(0, play.Run("--music-slots"));
        // Each line is the row's label, a tab, then the number, sorted by label.
        Assert.Equal(new[] { "Fighter 50\t50", "Mod Guy\t700", "Randy Couture\t12", "Randy Couture (Classic)\t141", "Randy Couture (PRIDE)\t312" },
            File.ReadAllLines(play["music-slots.txt"]));
    }
}

public class RosterWindowTests : WindowTest
{
    /// <summary>The Music tab's list: an installed DLC's number is a row of the disc fighter of its name, found by name or number.</summary>
    [Fact]
    public void MusicTabListsTheDlcOfTheDiscFighterAndFindsIt()
    {
        Write("assets/default.xex", "XEX2");
        Write("assets/data/PlayerParam12.bin", "");
        Write("assets/data/fighters_EN.toml", "12 = \"Randy Couture\"\n");
        // A DLC installs under userdata with numbers prefixed "DLC". 1005 shares its name with
        // disc fighter 12.
        const string dlc = "userdata/0000000000000000/5451087D/00000002/pack/";
        Write(dlc + "PlayerParamDLC1005.bin", "");
        Write(dlc + "fighters_EN.toml", "1005 = \"Randy Couture\"\n");

        var tab = Show<MusicTab>();
        var list = All(tab.View).OfType<DarkList>().Single();
        Assert.Equal(["Randy Couture", "Randy Couture (DLC)"], list.Items.Cast<object>().Select(r => r.ToString()));
        // Searching by number keeps only the DLC row.
        All(tab.View).OfType<TextBox>().First().Text = "1005";
        Assert.Equal(["Randy Couture (DLC)"], list.Items.Cast<object>().Select(r => r.ToString()));
    }
}
