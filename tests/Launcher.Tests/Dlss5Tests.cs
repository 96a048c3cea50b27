/*
 * Checks DLSS 5 setup two ways: first the launcher's --dlss5-setup, run in a PlayFolder on loose
 * downloads; then the add-on zip, installed in this process, after which the tab's edits and reset
 * are worked on that install. Each file the tests make holds its own relative name, so a file's
 * text shows which source landed where.
 */
using System.IO.Compression;
using UFC3Launcher;
using UFC3Launcher.Tabs;

namespace Launcher.Tests;

public class Dlss5Tests : WindowTest
{
    static readonly string[] AddonFiles =
        ["templates/ReShade.template.ini", "templates/ReShadePreset.ini", "templates/dlss5-feed.template.cfg", "align-dlss5-panel.ps1"];

    /// <summary>
    /// Shaders/Other.fx is here only so the test can see setup leave it out.
    /// </summary>
    static readonly string[] LooseFiles =
    [
        "ReShade64.dll", "ReShade64.json", "feeder/dlss5-feed-helper.addon64", "feeder/dlss5-feed-host64.exe",
        "opti/OptiScaler.dll", "nvngx_dlss.dll", "nvngx_dlssnr.dll", "Shaders/DLSS5_Feed.fx", "LumeniteFX/lumenite_Kernel.fx",
        "Shaders/ReShade.fxh", "Shaders/Other.fx",
    ];

    [Fact]
    public void SetupFromLooseFilesPutsEachInPlaceAndKeepsTheUsersIni()
    {
        using var play = new PlayFolder();
        foreach (var f in AddonFiles) play.Write("dlss5/" + f, f);
        foreach (var f in LooseFiles) play.Write("downloads/" + f, f);
        // The downloaded ini says WorkingScale=auto, yet the set-up ini must hold
        // WorkingScale=0.5, so setup does not copy it as it stands; the second run finds it again
        // as the .default.
        play.Write("downloads/opti/OptiScaler.ini", "[DlssNr]\nWorkingScale=auto\n");

        Assert.Equal(0, play.Run("--dlss5-setup", play["downloads"]));
        // winmm.dll holding the text "opti/OptiScaler.dll" shows that OptiScaler.dll was put in
        // under that name.
        Assert.Equal("opti/OptiScaler.dll", File.ReadAllText(play["dlss5/host64/winmm.dll"]));
        Assert.Equal("ReShade64.dll", File.ReadAllText(play["dlss5/host64/dxgi.dll"]));
        Assert.False(File.Exists(play["dlss5/shaders/Shaders/Other.fx"]));    // only the shaders DLSS 5 uses
        var ini = File.ReadAllText(play["dlss5/host64/OptiScaler.ini"]);
        Assert.Contains("WorkingScale=0.5", ini);
        Assert.Contains("Dx12Upscaler=dlss", ini);

        // set up again: the user's ini stays, the new one becomes the default
        File.WriteAllText(play["dlss5/host64/OptiScaler.ini"], "[DlssNr]\nIntensity=1.3\n");
        Assert.Equal(0, play.Run("--dlss5-setup", play["downloads"]));
        Assert.Equal("[DlssNr]\nIntensity=1.3\n", File.ReadAllText(play["dlss5/host64/OptiScaler.ini"]));
        Assert.Contains("WorkingScale=auto", File.ReadAllText(play["dlss5/host64/OptiScaler.ini.default"]));
        Assert.Contains("DLSS 5 is set up.", File.ReadAllText(play["dlss5-cli-log.txt"]));
    }

    [Fact]
    public void AddonFromItsZipThenTheLookIsWrittenAndReset()
    {
        var zip = Path.Combine(Root, "UFC3-DLSS5-Addon-1.0.zip");
        // Entries sit under a top folder, UFC3-DLSS5-Addon-1.0/dlss5/, with one entry reaching out
        // of dlss5 by "../" and a dlss5-feed.cfg that the user already has.
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var f in AddonFiles.Append("dlss5-feed.cfg").Prepend("../README.txt"))
                using (var w = new StreamWriter(z.CreateEntry("UFC3-DLSS5-Addon-1.0/dlss5/" + f).Open())) w.Write("add-on " + f);
        Write("dlss5/dlss5-feed.cfg", "mine");
        var log = Dlss5.InstallAddon(zip);
        File.Delete(zip);
        Assert.Contains("kept yours: dlss5/dlss5-feed.cfg", log);
        Assert.Equal("add-on align-dlss5-panel.ps1", Read("dlss5/align-dlss5-panel.ps1"));
        Assert.True(Dlss5.ScriptsPresent);

        // The ini and its default start equal, so the reset's expected result is this exact text.
        const string setUp = "[DlssNr]\nStyle=0\nIntensity=1.0\n";
        Write("dlss5/host64/OptiScaler.ini", setUp);
        Write("dlss5/host64/OptiScaler.ini.default", setUp);
        Write("dlss5/ReShadePreset.ini", "changed");
        var tab = Show<Dlss5Tab>();
        All(tab.View).OfType<DarkCombo>().First().SelectedIndex = 2;           // Style: Cinematic
        // Each control change is written to the ini at once; no save is clicked before the check.
        All(tab.View).OfType<NumericUpDown>().ElementAt(1).Value = 1.5m;       // Intensity (after the scale)
        Assert.Equal("[DlssNr]\nStyle=2\nIntensity=1.5\n", Read("dlss5/host64/OptiScaler.ini"));

        Answer(DialogResult.OK);
        Find<FlatButton>(tab.View, "Reset DLSS 5 settings").PerformClick();
        Assert.Equal(setUp, Read("dlss5/host64/OptiScaler.ini"));
        // Reset also brings back the preset from the add-on's template, over the "changed" text.
        Assert.Equal("add-on templates/ReShadePreset.ini", Read("dlss5/ReShadePreset.ini"));
        Assert.Equal(0, All(tab.View).OfType<DarkCombo>().First().SelectedIndex);
    }
}
