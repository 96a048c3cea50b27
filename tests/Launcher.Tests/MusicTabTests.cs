using NAudio.Wave;
using UFC3Launcher.Tabs;

namespace Launcher.Tests;

/// <summary>The Music tab on a roster of one fighter the test makes, with a song it makes.</summary>
public class MusicTabTests : WindowTest
{
    const string Toml = "mods/music/fighter_music.toml";

    /// <summary>The tab with the fighter selected and this song chosen through the file dialog.</summary>
    MusicTab Open(string song)
    {
        // A roster of one fighter, number 7. The entry for 5 is written by hand, with a comment,
        // and must survive Remove.
        Write("assets/default.xex", "XEX2");
        Write("assets/data/PlayerParam7.bin", "");
        Write("assets/data/fighters_EN.toml", "7 = \"Test Fighter\"\n");
        Write(Toml, "[fighters]\n5 = \"hand.mp3\"  # by hand\n");
        var tab = Show<MusicTab>();
        All(tab.View).OfType<DarkList>().Single().SelectedIndex = 0;
        // Armed before the click. The click opens a modal dialog and returns only once that is
        // closed, so the timer answers from inside the dialog's loop.
        PickFile(song);
        Find<FlatButton>(tab.View, "Choose song...").PerformClick();
        Pump();
        return tab;
    }

    /// <summary>Answers the next file dialog with this file.</summary>
    static void PickFile(string path)
    {
        // Mono's dialog opens in the folder it used last; when that is gone it falls back to the
        // desktop folder, and when that is missing too it stops on a message box of its own
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        // It polls every 100 ms and is disposed once it finds the dialog, so it answers one dialog
        // only.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            if (box == null) return;
            timer.Dispose();
            // In the dialog, the file name box is the only editable combo.
            All(box).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path; // the file name
            // The "&" mnemonic marker is stripped before comparing.
            All(box).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
        };
        timer.Start();
    }

    /// <summary>Save: the .m4a, its entry and walkout music on; Remove: both gone, the hand-made entry kept.</summary>
    [Fact]
    public void SaveMakesTheWalkoutAndRemoveTakesItBack()
    {
        var song = Path.Combine(Root, "userdata/My Music/song.wav");                // userdata: cleaned after the test
        Directory.CreateDirectory(Path.GetDirectoryName(song)!);
        using (var w = new WaveFileWriter(song, new WaveFormat(44100, 16, 2)))
        {
            // 40 s of interleaved stereo at 44.1 kHz is 3,528,000 samples. A step of 0.03 per
            // sample is about 104.7 frames per cycle, near 421 Hz, at 0.3 amplitude.
            var buf = new float[44100 * 2 * 40];
            for (var i = 0; i < buf.Length; i++) buf[i] = (float)(0.3 * Math.Sin(i * 0.03));
            w.WriteSamples(buf, 0, buf.Length);
        }
        var tab = Open(song);
        var wave = All(tab.View).OfType<WaveformBar>().Single();
        // Decoding finishes after Open returns, so this polls. On failure the bar's message says
        // why.
        Assert.True(Until(() => wave.Duration > 0), wave.Message);

        Find<FlatButton>(tab.View, "Save").PerformClick();
        var m4a = Path.Combine(Root, "mods/music/Test_Fighter.m4a");
        // Save completes later, so the toml is polled for the new entry.
        Assert.True(Until(() => Read(Toml).Contains("Test_Fighter.m4a")), Read(Toml));
        Assert.True(File.Exists(m4a));
        Assert.Contains("fighters = [7]", Read(Toml));
        Assert.Contains("ufc3_fighter_music = true", Read("ufc3.toml"));

        Answer(DialogResult.OK);
        Find<FlatButton>(tab.View, "Remove song").PerformClick();
        Pump();
        Assert.False(File.Exists(m4a));
        Assert.DoesNotContain("Test_Fighter", Read(Toml));
        Assert.Contains("5 = \"hand.mp3\"  # by hand", Read(Toml));
    }

    /// <summary>A song that does not decode gets the tab's message, not a waveform.</summary>
    [Fact]
    public void AFileThatIsNoAudioIsSaidSo()
    {
        // Only the extension says mp3; the content is text.
        var notes = Write("userdata/My Music/notes.mp3", "not a song");
        var wave = All(Open(notes).View).OfType<WaveformBar>().Single();
        Assert.True(Until(() => wave.Message == "Could not read this file."), wave.Message);
    }
}
