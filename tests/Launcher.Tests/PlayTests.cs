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

    /// <summary>
    /// The stand-in game's log lines, once it has logged this many runs and exited: a game the
    /// launcher left running would make the next test's launcher find it "already running".
    /// </summary>
    static string[] Runs(PlayFolder play, int count)
    {
        for (var i = 0; i < 100 && !(File.Exists(play["ufc3-stand-in.log"]) && File.ReadAllLines(play["ufc3-stand-in.log"]).Length >= count
            && System.Diagnostics.Process.GetProcessesByName("ufc3").Length == 0); i++)
            Thread.Sleep(100);
        return File.ReadAllLines(play["ufc3-stand-in.log"]);
    }

    [Fact]
    public void NativeBuildsTheCacheOnceThenStartsTheGame()
    {
        using var play = Installed();
        Assert.Equal(0, play.Run("--native"));
        Assert.Contains("  default.xex\n", File.ReadAllText(play["shader_cache.bin"]));
        Assert.Contains("  data/fighters.bin\n", File.ReadAllText(play["shader_cache.bin"]));
        Assert.Contains("args:  | VK_ADD_IMPLICIT_LAYER_PATH= | renderer=native", Runs(play, 1)[0]);

        Assert.Equal(0, play.Run("--native"));
        Assert.Equal(2, Runs(play, 2).Length);
        var log = File.ReadAllText(play["launcher-native.log"]);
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
        Assert.Contains("ufc3_renderer = \"emulated\"", File.ReadAllText(play["ufc3.toml"]));
        Assert.Contains("args: --ufc3_renderer=emulated |", Runs(play, 1)[0]);
        var log = File.ReadAllText(play["launcher-native.log"]);
        Assert.Contains("shader cache build FAILED: XenosRecomp.exe, which translates the shaders, is missing or failed.", log);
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
        Assert.Equal(65, File.ReadAllText(play["shader_cache_linked.bin"]).Length);
    }

    const string Creation = "[info] NR diagnostic creation: 3840x2160, preset=0, style={0}, intensity={1}, structure=1.00, tone=1.00, skin=1.00, autoMask=false";

    [Fact]
    public void Dlss5StartsTheGameWithTheLayerAndKeepsTheF10Changes()
    {
        using var play = Installed();
        foreach (var f in new[]
        {
            "ReShade64.dll", "ReShade64.json", "dlss5-feed-helper.addon64", "host64/dlss5-feed-host64.exe", "host64/dxgi.dll",
            "host64/winmm.dll", "host64/nvngx_dlss.dll", "host64/nvngx_dlssnr.dll", "shaders/Shaders/DLSS5_Feed.fx",
            "shaders/Shaders/lumenite_Kernel.fx", "shaders/Shaders/ReShade.fxh", "templates/ReShadePreset.ini", "align-dlss5-panel.ps1",
        })
            play.Write("dlss5/" + f, "x");
        play.Write("dlss5/templates/ReShade.template.ini", "[GENERAL]\nEffectSearchPaths=@DLSS5@/shaders/Shaders/**\n[OVERLAY]\nShowFPS=@SHOWFPS@\n");
        play.Write("dlss5/templates/dlss5-feed.template.cfg", "cast_mode=0\n");
        var ini = play.Write("dlss5/host64/OptiScaler.ini", "[DlssNr]\nStyle=0\nIntensity=1.0\n");
        File.SetLastWriteTime(ini, DateTime.Now.AddHours(-1));

        var f10 = string.Format(Creation, 0, "1.00") + "\n" + string.Format(Creation, 2, "1.05");
        Assert.Equal(0, play.Run(["--dlss5"], new() { ["UFC3_STANDIN_F10"] = f10 }));

        Assert.Contains("EffectSearchPaths=" + play["dlss5"] + "/shaders/Shaders/**", File.ReadAllText(play["ReShade.ini"]));
        Assert.Contains("cast_mode=1", File.ReadAllText(play["dlss5/dlss5-feed.cfg"]));
        Assert.Contains("args: --gpu_backend=vulkan --resolution_scale=2 --vulkan_shared_memory_hoist_uploads=true --ufc3_renderer=emulated"
            + " | VK_ADD_IMPLICIT_LAYER_PATH=" + play["dlss5/ReShade64.json"], Runs(play, 1)[0]);
        Assert.Equal("[DlssNr]\nStyle=2\nIntensity=1.05\n", File.ReadAllText(ini));
        Assert.Contains("kept from the F10 panel: Style=2, Intensity=1.05", File.ReadAllText(play["dlss5/launcher-dlss5.log"]));
    }
}
