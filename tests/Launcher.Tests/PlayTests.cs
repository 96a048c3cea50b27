using UFC3Launcher.Tabs;

namespace Launcher.Tests;

/// <summary>Playing: the native renderer with its shader cache and fallbacks, and DLSS 5 runs.</summary>
public class PlayTests
{
    /// <summary>A play folder whose game files are in (assets/default.xex).</summary>
    static PlayFolder Installed()
    {
        var play = new PlayFolder();
        play.Write("assets/default.xex", "xex");
        play.Write("assets/data/fighters.bin", "fighters");
        return play;
    }

    /// <summary>The stand-in game's log lines, once it has logged this many runs and no game is left.</summary>
    static string[] Runs(PlayFolder play, int count)
    {
        // Waits at most 100 × 100 ms = 10 s, then returns what is there, so the caller's assert
        // reports a short count.
        for (var i = 0; i < 100 && !(File.Exists(play["ufc3-stand-in.log"]) && File.ReadAllLines(play["ufc3-stand-in.log"]).Length >= count); i++)
            Thread.Sleep(100);
        NoGameLeft();
        return File.ReadAllLines(play["ufc3-stand-in.log"]);
    }

    /// <summary>
    /// Waits until no game runs. A game the launcher left running (restarted on Emulated) would
    /// make the next launcher find it "already running", and so would its zombie: mono names one
    /// by its process name, and this machine's init reaps orphans only every second or two.
    /// </summary>
    internal static void NoGameLeft()
    {
        // Also gives up after 10 s.
        for (var i = 0; i < 100 && System.Diagnostics.Process.GetProcessesByName("ufc3").Length > 0; i++)
            Thread.Sleep(100);
    }

    [Fact]
    public void NativeBuildsTheCacheOnceThenStartsTheGame()
    {
        using var play = Installed();
        Assert.Equal(0, play.Run("--native"));
        // Each line is a hash, two spaces, then the path relative to assets/.
        Assert.Contains("  default.xex\n", File.ReadAllText(play["shader_cache.bin"]));
        Assert.Contains("  data/fighters.bin\n", File.ReadAllText(play["shader_cache.bin"]));
        // Two spaces after "args:" mean no arguments, and the layer variable is empty.
        Assert.Contains("args:  | VK_ADD_IMPLICIT_LAYER_PATH= | renderer=native", Runs(play, 1)[0]);

        Assert.Equal(0, play.Run("--native"));
        Assert.Equal(2, Runs(play, 2).Length);
        var log = File.ReadAllText(play["launcher-native.log"]);
        // The second start reuses the cache. launcher-native.log keeps both runs, yet only one
        // build is logged.
        Assert.Single(log.Split('\n'), l => l.Contains("shader cache build: done"));
    }

    [Fact]
    public void NativeRestartsTheGameOnEmulatedWhenTheDeviceFails()
    {
        using var play = Installed();
        Assert.Equal(0, play.Run(["--native"], new() { ["UFC3_STANDIN_DEVICE_FAILS"] = "1", ["UFC3_STANDIN_SECONDS"] = "0" }));
        var runs = Runs(play, 2);
        Assert.Contains("args:  |", runs[0]);
        Assert.Contains("args: --ufc3_renderer=emulated |", runs[1]);
        Assert.Contains("native device failed (exit code 3)", File.ReadAllText(play["launcher-native.log"]));
    }

    [Fact]
    public void NativeFallsBackToEmulatedWhenTheCacheCannotBeBuilt()
    {
        using var play = Installed();
        Assert.Equal(0, play.Run(["--native"], new() { ["UFC3_STANDIN_CACHE_FAIL"] = "4", ["UFC3_STANDIN_SECONDS"] = "0" }));
        // The fallback is saved to ufc3.toml, not only used for this run.
        Assert.Contains("ufc3_renderer = \"emulated\"", File.ReadAllText(play["ufc3.toml"]));
        Assert.Contains("args: --ufc3_renderer=emulated |", Runs(play, 1)[0]);
        var log = File.ReadAllText(play["launcher-native.log"]);
        Assert.Contains("shader cache build FAILED: XenosRecomp.exe, which translates the shaders, is missing or failed.", log);
        // The tool's stderr line is copied into the launcher's log.
        Assert.Contains("ufc3_shader_cache: error: failing as UFC3_STANDIN_CACHE_FAIL asks", log);
        Assert.False(File.Exists(play["shader_cache.bin"]));
    }

    [Fact]
    public void ShaderCacheIsBuiltFromTheGameFiles()
    {
        using var play = Installed();
        Assert.Equal(0, play.Run("--shader-cache"));
        Assert.Contains("Shader cache built.", File.ReadAllText(play["setup-cli-log.txt"]));
        Assert.Contains("  data/fighters.bin\n", File.ReadAllText(play["shader_cache.bin"]));
        // 64 hex digits of a SHA-256 plus "\n".
        Assert.Equal(65, File.ReadAllText(play["shader_cache_linked.bin"]).Length);
    }

    /// <summary>
    /// Lays out dlss5/ as set up (every file Dlss5.Missing() asks for, dummies but the templates)
    /// with an OptiScaler.ini from before the run; returns the ini's path.
    /// </summary>
    internal static string LayOutDlss5(Func<string, string, string> write)
    {
        foreach (var f in new[]
        {
            "ReShade64.dll", "ReShade64.json", "dlss5-feed-helper.addon64", "host64/dlss5-feed-host64.exe", "host64/dxgi.dll",
            "host64/winmm.dll", "host64/nvngx_dlss.dll", "host64/nvngx_dlssnr.dll", "shaders/Shaders/DLSS5_Feed.fx",
            "shaders/Shaders/lumenite_Kernel.fx", "shaders/Shaders/ReShade.fxh", "templates/ReShadePreset.ini", "align-dlss5-panel.ps1",
        })
            write("dlss5/" + f, "x");
        // The templates' @DLSS5@ and @SHOWFPS@ are for the launcher to fill. The run must replace
        // @DLSS5@ with this folder's dlss5 path.
        write("dlss5/templates/ReShade.template.ini", "[GENERAL]\nEffectSearchPaths=@DLSS5@/shaders/Shaders/**\n[OVERLAY]\nShowFPS=@SHOWFPS@\n");
        // The run must write cast_mode=1 into dlss5-feed.cfg.
        write("dlss5/templates/dlss5-feed.template.cfg", "cast_mode=0\n");
        var ini = write("dlss5/host64/OptiScaler.ini", "[DlssNr]\nStyle=0\nIntensity=1.0\n");
        // Backdated an hour, so a rewrite during the run gets a later time.
        File.SetLastWriteTime(ini, DateTime.Now.AddHours(-1));
        return ini;
    }

    internal const string Creation = "[info] NR diagnostic creation: 3840x2160, preset=0, style={0}, intensity={1}, structure=1.00, tone=1.00, skin=1.00, autoMask=false";

    /// <summary>What the F10 panel leaves in OptiScaler.log: the model made as asked, then as changed.</summary>
    internal static string F10(int style, string intensity) =>
        string.Format(Creation, 0, "1.00") + "\n" + string.Format(Creation, style, intensity);

    [Fact]
    public void Dlss5StartsTheGameWithTheLayerAndKeepsTheF10Changes()
    {
        using var play = Installed();
        var ini = LayOutDlss5(play.Write);
        Assert.Equal(0, play.Run(["--dlss5"], new() { ["UFC3_STANDIN_F10"] = F10(2, "1.05") }));

        Assert.Contains("EffectSearchPaths=" + play["dlss5"] + "/shaders/Shaders/**", File.ReadAllText(play["ReShade.ini"]));
        Assert.Contains("cast_mode=1", File.ReadAllText(play["dlss5/dlss5-feed.cfg"]));
        Assert.Contains("args: --gpu_backend=vulkan --resolution_scale=2 --vulkan_shared_memory_hoist_uploads=true --ufc3_renderer=emulated"
            + " | VK_ADD_IMPLICIT_LAYER_PATH=" + play["dlss5/ReShade64.json"], Runs(play, 1)[0]);
        Assert.Equal("[DlssNr]\nStyle=2\nIntensity=1.05\n", File.ReadAllText(ini));
        Assert.Contains("kept from the F10 panel: Style=2, Intensity=1.05", File.ReadAllText(play["dlss5/launcher-dlss5.log"]));
    }
}

/// <summary>The Play tab's button and the Settings tab's renderer, in the launcher's window.</summary>
public class PlayWindowTests : WindowTest, IDisposable
{
    static string GameLog => Path.Combine(Root, "ufc3-stand-in.log");

    /// <summary>
    /// Installed, with a game that exits at once.
    /// </summary>
    public PlayWindowTests()
    {
        Write("assets/default.xex", "XEX2");
        Environment.SetEnvironmentVariable("UFC3_STANDIN_SECONDS", "0");
    }

    /// <summary>
    /// Environment variables are process-wide, so those these tests set are cleared for later
    /// tests.
    /// </summary>
    void IDisposable.Dispose()
    {
        foreach (var v in new[] { "UFC3_STANDIN_SECONDS", "UFC3_STANDIN_CACHE_FAIL", "UFC3_STANDIN_F10" })
            Environment.SetEnvironmentVariable(v, null);
        PlayTests.NoGameLeft();
        Dispose();
    }

    /// <summary>Clicks Play and waits for the launcher to close, the game having logged its run.</summary>
    void Play(string text = "Play")
    {
        Find<Button>(Show<PlayTab>().View, text).PerformClick();
        // the log is there a moment before its line is: wait for the line
        Assert.True(Until(() => Form!.IsDisposed && new FileInfo(GameLog) is { Exists: true, Length: > 0 }));
    }

    [Fact]
    public void PlayStartsTheGameAndCloses()
    {
        Write("ufc3.toml", "ufc3_renderer = \"emulated\"\n");
        Play();
        Assert.Contains("args:  | VK_ADD_IMPLICIT_LAYER_PATH= | renderer=emulated", Read("ufc3-stand-in.log"));
    }

    [Fact]
    public void PlayIsRefusedWhileTheGameRuns()
    {
        // Started by another process, as a game from an earlier launch is: mono never names a
        // child of its own "ufc3" (it keeps the name of the binary it started).
        Environment.SetEnvironmentVariable("UFC3_STANDIN_SECONDS", "30");
        // Started through sh with "&", so the game is not a child of this process.
        System.Diagnostics.Process.Start("sh", $"-c \"mono '{Path.Combine(Root, "ufc3.exe")}' &\"")!.WaitForExit();
        try
        {
            Assert.True(Until(() => System.Diagnostics.Process.GetProcessesByName("ufc3").Length > 0, 10_000));
            var tab = Show<PlayTab>();
            Find<Button>(tab.View, "Play").PerformClick();
            Assert.Contains(All(tab.View), c => c.Text == "The game is already running.");
            // Only the game started above logged a run. Play started none.
            Assert.Single(File.ReadAllLines(GameLog));
        }
        finally
        {
            // The game runs 30 s, so it is killed rather than left to outlast the test.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("ufc3")) p.Kill();
        }
    }

    [Fact]
    public void PlayOnNativeBuildsTheCacheAndWaitsForTheGame()
    {
        // With no ufc3.toml the renderer is native.
        Play();
        Assert.Contains("renderer=native", Read("ufc3-stand-in.log"));
        Assert.Contains("  default.xex\n", Read("shader_cache.bin"));
    }

    [Fact]
    public void PlayOnNativeWithoutACacheWarnsAndStartsEmulated()
    {
        Environment.SetEnvironmentVariable("UFC3_STANDIN_CACHE_FAIL", "2");
        // Answers the warning that the cache could not be built.
        Answer(DialogResult.OK);
        Play();
        Assert.Contains("args: --ufc3_renderer=emulated |", Read("ufc3-stand-in.log"));
        Assert.Contains("ufc3_renderer = \"emulated\"", Read("ufc3.toml"));
    }

    [Fact]
    public void PlayWithDlss5KeepsTheF10Changes()
    {
        var ini = PlayTests.LayOutDlss5(Write);
        Environment.SetEnvironmentVariable("UFC3_STANDIN_F10", PlayTests.F10(1, "1.00"));
        Find<CheckBox>(Show<PlayTab>().View, "Start with DLSS 5").Checked = true;
        Play("Play (DLSS 5)");
        Assert.Contains("VK_ADD_IMPLICIT_LAYER_PATH=" + Path.Combine(Root, "dlss5/ReShade64.json"), Read("ufc3-stand-in.log"));
        Assert.True(Until(() => File.Exists(Path.Combine(Root, "dlss5/launcher-dlss5.log"))));
        Assert.Contains("Style=1", File.ReadAllText(ini));
    }

    [Fact]
    public void RendererNativeBuildsTheCacheOrFallsBackWithTheBox()
    {
        Write("ufc3.toml", "ufc3_renderer = \"emulated\"\n");
        // The combo is found by its item text. Index 0 is emulated and index 1 is native.
        var renderer = Find<ComboBox>(Show<SettingsTab>().View, "Emulated (fallback)");
        Environment.SetEnvironmentVariable("UFC3_STANDIN_CACHE_FAIL", "5");
        Answer(DialogResult.OK);
        renderer.SelectedIndex = 1;
        // After the failed build the choice returns to emulated and the box is enabled again.
        Assert.True(Until(() => renderer.SelectedIndex == 0 && renderer.Enabled));
        Assert.Contains("ufc3_renderer = \"emulated\"", Read("ufc3.toml"));
        Assert.Contains("ufc3_prelink.exe, which links the shaders, is missing or failed.", Read("launcher-native.log"));

        Environment.SetEnvironmentVariable("UFC3_STANDIN_CACHE_FAIL", null);
        renderer.SelectedIndex = 1;
        Assert.True(Until(() => File.Exists(Path.Combine(Root, "shader_cache_linked.bin")) && renderer.Enabled));
        Assert.Contains("ufc3_renderer = \"native\"", Read("ufc3.toml"));
    }
}
