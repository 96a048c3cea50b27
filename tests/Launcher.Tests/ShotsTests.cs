/*
 * Runs --screenshot-all into a shots folder with the prefix 100, then checks that it writes one
 * PNG per tab, state and dialog box, in order, and that none is blank. Colours counts a capture's
 * distinct pixel values to tell a drawn window from an empty frame.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Launcher.Tests;

/// <summary>--screenshot-all, through the user32.dll and dwmapi.dll stand-ins (stubs/native).</summary>
public class ShotsTests
{
    [Fact]
    public void ScreenshotAllWritesEveryTabStateAndBoxNoneBlank()
    {
        using var play = new PlayFolder();
        Assert.Equal(0, play.Run(["--screenshot-all", play["shots"], "100"], null, 300_000));
        string[] names =
        [
            "play", "play-update", "setup", "setup-importing", "settings", "settings-bottom", "music", "mod-pack",
            "dlss-5", "dlss-5-bottom", "box-update", "box-cache-fallback", "box-replace-pack", "box-dlss-reset",
            "box-updated", "box-long",
        ];
        // Files are named 100-NN-name.png with NN counting from 01, so the ordinal sort matches
        // the capture order.
        Assert.Equal(names.Select((n, i) => $"100-{i + 1:00}-{n}.png"),
            Directory.GetFiles(play["shots"]).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        foreach (var f in Directory.GetFiles(play["shots"]))
            Assert.True(Colours(f) > 100, f);
    }

    /// <summary>How many colours a picture has: a capture that missed the window has one or two.</summary>
    static int Colours(string png)
    {
        using var bmp = new Bitmap(png);
        // 32bpp ARGB makes each pixel one int, so Distinct counts colours.
        var data = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var pixels = new int[bmp.Width * bmp.Height];
        Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        bmp.UnlockBits(data);
        return pixels.Distinct().Count();
    }
}
