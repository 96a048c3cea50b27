using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using UFC3Launcher;
using UFC3Launcher.Tabs;

namespace UFC3Launcher.Tabs;

// Headless doc renderer: drives the GUI through every tab and a set of sample pop-ups and
// saves each state as a PNG.
static class Shots {
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT r, int size);
    [DllImport("user32.dll")] static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT r);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")] static extern bool RedrawWindow(IntPtr hwnd, IntPtr rc, IntPtr rgn, uint flags);
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }
    // All captures sit near (-32000, -32000), far away from every monitor.
    // ShowWindow is also needed: before a window is handed to Application.Run it has no
    // visibility state, and PrintWindow captures nothing for a window like that.
    static readonly Point Off = new(-32000, -32000);

    public static int Run(string dir, int pct) {
        Directory.CreateDirectory(dir);
        int rc = 0;
        var form = new MainForm(false, true);
        // Visible too early means a flash (and a taskbar button) on the user's screen.
        form.StartPosition = FormStartPosition.Manual;
        form.ShowInTaskbar = false;
        form.Location = Off;
        form.Shown += async (_, _) => {
            try { await Go(form, dir, pct); }
            catch (Exception ex) { File.WriteAllText(Path.Combine(dir, pct + "-error.txt"), ex.ToString()); rc = 1; }
            form.Close();
        };
        Application.Run(form);
        return rc;
    }

    // Pure UI time: enough for a timer tick or a second ticker frame to land.
    static async Task Settle(int ms = 1000) { Application.DoEvents(); await Task.Delay(ms); Application.DoEvents(); }

    static IEnumerable<Control> All(Control c) {
        foreach (Control k in c.Controls) { yield return k; foreach (var d in All(k)) yield return d; }
    }

    // A tab owns at most one scroller (its hero and a tab-wide mascot sit outside it);
    // Graphics' status list has a hidden mini one, so skip anything not shown.
    static ScrollableControl? Scroller(Control view) => new Control[] { view }.Concat(All(view))
        .OfType<ScrollableControl>().FirstOrDefault(s => s.AutoScroll && s.Visible && s.VerticalScroll.Visible);

    static int shotNumber;

    // The first window in a process is not composited that well by PrintWindow: it shows the top-
    // left badge (Music) a little brighter, even through this forced-non-minimised path. Every
    // window after the first comes out clean, so every shot is taken twice with a throwaway file
    // before the kept one, which puts the keeper into a warmed-up window. Saving a shot as a PNG
    // is what round-trips it off the GPU in the first place, so the same settle time is enough.
    static void Capture(Form f, string path) {
        CaptureOnce(f, Path.Combine(Path.GetTempPath(), "ufc3-shot-warmup.png"));
        Thread.Sleep(400);
        Application.DoEvents();
        CaptureOnce(f, path);
    }

    // Windows puts the last rasterised contents of a window that was never drawn, even though
    // the shot in between did paint.
    static void CaptureOnce(Form f, string path) {
        for (int i = 0; i < 3; i++) {
            f.Invalidate(true); f.Update(); f.Refresh();
            RedrawWindow(f.Handle, IntPtr.Zero, IntPtr.Zero, 0x0001 | 0x0004 | 0x0080 | 0x0100 | 0x0400);
            Application.DoEvents();
            Thread.Sleep(150);
            Application.DoEvents();
        }
        // Window rect: WinForms Width and the shadow margin that DWM inks around it do not agree.
        GetWindowRect(f.Handle, out var w);
        int pw = w.R - w.L, ph = w.B - w.T;
        const uint PW_RENDERFULLCONTENT = 2;
        const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        using var bmp = new Bitmap(pw, ph, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp)) {
            var hdc = g.GetHdc();
            try { PrintWindow(f.Handle, hdc, PW_RENDERFULLCONTENT); } finally { g.ReleaseHdc(hdc); }
        }
        // The shadow margin DWM keeps around the window is empty save for an ink halo.
        var crop = new Rectangle(0, 0, bmp.Width, bmp.Height);
        if (DwmGetWindowAttribute(f.Handle, DWMWA_EXTENDED_FRAME_BOUNDS, out var fb, Marshal.SizeOf<RECT>()) == 0) {
            var r = Rectangle.Intersect(crop, new Rectangle(fb.L - w.L, fb.T - w.T, fb.R - fb.L, fb.B - fb.T));
            if (r.Width > 0 && r.Height > 0) crop = r;
        }
        using var shot = bmp.Clone(crop, PixelFormat.Format32bppArgb);
        shot.Save(path, ImageFormat.Png);
    }

    static async Task Go(MainForm form, string dir, int pct) {
        int i = 0;

        var nav = form.Nav;
        await Settle(1000);
        await Settle(1000);

        // Warm-up pass: the very first captured window in a fresh process renders differently from
        // every later one (its top-left hero badge comes out a fraction brighter), so take one
        // throwaway capture of the first frame, discarded, before the real pass starts. The badge
        // stays pinned near the top, so this only changes which copy of a page we keep, not its
        // look. Done on the first tab only; one throwaway is enough for the whole run, not one per
        // tab.
        Capture(form, Path.Combine(Path.GetTempPath(), "ufc3-shot-warmup.png"));
        await Settle(1000);
        string ShotFile(string name) => Path.Combine(dir, $"{pct}-{++shotNumber:00}-{name}.png");

        // Each tab, then the same view again scrolled to its end: PageHero's badge takes
        // its colour from the scroll position, so that is a real extra state to document.
        while (i < form.Tabs.Count) {
            var t = form.Tabs[i];
            nav.SelectedIndex = i;
            if (t is MusicTab mt) mt.PreviewSample();
            await Settle(1000);
            await Settle(1000);
            var slug = t.Title.ToLowerInvariant().Replace(' ', '-');
            Capture(form, ShotFile(slug));
            var sc = Scroller(t.View);
            if (sc != null) {
                sc.AutoScrollPosition = new Point(0, sc.DisplayRectangle.Height);
                await Settle(1000);
                Capture(form, ShotFile(slug + "-bottom"));
                sc.AutoScrollPosition = Point.Empty;
            }
            // The same tab in its two longest states: a card that ticks now and then re-measures.
            // No ticker; the state is written then painted twice, so the timestamp cannot move.
            if (t is PlayTab pt) {
                pt.PreviewUpdate();
                await Settle(1000);
                Capture(form, ShotFile("play-update"));
            }
            if (t is SetupTab st) {
                st.PreviewBusy();
                await Settle(1000);
                Capture(form, ShotFile("setup-importing"));
            }
            i++;
        }

        // Informational pop-ups, built standalone so they capture the style the shipped launcher
        // uses for them without having to click-n-scroll through the app to talk it into popping.
        var plainBoxes = new[] {
            ("box-update", "Download v9.9 (212 MB) and replace the changed program files?\n\n" +
                "Your settings (ufc3.toml), saves, mods and game files are not touched. " +
                "Replaced files are kept in update-backups.", "Update", MessageBoxButtons.OKCancel, MessageBoxIcon.Question),
            ("box-cache-fallback", NativeRenderer.FallbackText("the shader cache could not be built."),
                "Undisputed Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning),
            ("box-replace-pack", "\"Sample pack\" is installed. It is removed first and replaced by this pack. Continue?",
                "Undisputed Launcher", MessageBoxButtons.YesNo, MessageBoxIcon.None),
            ("box-dlss-reset", "Put the DLSS 5 look, ReShade preset and F10 panel settings back to how they were after setup?",
                "Undisputed Launcher", MessageBoxButtons.OKCancel, MessageBoxIcon.None),
            ("box-updated", "Updated to v9.9. The replaced files are in the update-backups folder.",
                "Undisputed Launcher", MessageBoxButtons.OK, MessageBoxIcon.None),
            ("box-long", string.Join("\n\n", Enumerable.Range(1, 14).Select(k =>
                $"Line {k}: a long message to check the scrolling message box with many lines of text in it.")),
                "Undisputed Launcher", MessageBoxButtons.OK, MessageBoxIcon.Information)
        };
        foreach (var (name, text, cap, btns, icon) in plainBoxes) {
            using var f = DarkBox.Create(text, cap, btns, icon);
            ShowOff(f);   // off-screen
            await Settle(1000);
            Capture(f, ShotFile(name));
            f.Close();
        }
    }

    // The one exception to headless: a window that is off-screen reads like an idle one.
    static void ShowOff(Form d) { d.ShowInTaskbar = false; d.TopMost = false; d.StartPosition = FormStartPosition.Manual; d.Location = Off; ShowWindow(d.Handle, 4 /*SW_SHOWNOACTIVATE*/); }
}
