using System.Runtime.InteropServices;

namespace UFC3Launcher.Tabs;

/// <summary>The launcher's dark palette, its fonts, and the scale every size goes through.</summary>
public static class Theme
{
    public static readonly Color Bg = Color.FromArgb(22, 22, 26);
    public static readonly Color Surface = Color.FromArgb(38, 38, 44);
    public static readonly Color Side = Color.FromArgb(15, 15, 18);
    public static readonly Color Ink = Color.FromArgb(234, 234, 238);
    public static readonly Color Muted = Color.FromArgb(150, 150, 160);
    public static readonly Color Gold = Color.FromArgb(214, 176, 72);
    public static readonly Color AccentText = Color.FromArgb(232, 64, 56);

    static float scale = 1;
    static Font? body;

    /// <summary>
    /// The scale of every size: the percentage the doc screenshots ask for, else the screen's DPI
    /// (the window scales itself: AutoScaleMode is off).
    /// </summary>
    public static void Init(int? percent)
    {
        if (percent is { } p) scale = p / 100f;
        else using (var g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f;
        body = null;
    }

    public static int S(int v) => (int)Math.Round(v * scale);
    public static float S(float v) => v * scale;

    /// <summary>Fonts are sized in pixels so that they follow the same scale as the layout.</summary>
    public static Font Font(float size, bool bold = false) =>
        new("Segoe UI", S(size * 96f / 72f), bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);

    public static Font Body => body ??= Font(9.5f);

    /// <summary>The icon font the glyphs of the navigation and the boxes are in (Windows 10 and 11 have it).</summary>
    public static Font Icon(float size) => new("Segoe MDL2 Assets", S(size * 96f / 72f), FontStyle.Regular, GraphicsUnit.Pixel);

    public static Font Mono(float size) => new("Consolas", S(size * 96f / 72f), FontStyle.Regular, GraphicsUnit.Pixel);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    static extern int SetWindowTheme(IntPtr hwnd, string app, string? idList);

    static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>Dark colours, and on Windows a dark title bar (DWMWA_USE_IMMERSIVE_DARK_MODE).</summary>
    public static void DarkWindow(Form f)
    {
        f.BackColor = Bg;
        f.ForeColor = Ink;
        f.Font = Body;
        if (!Windows) return;
        f.HandleCreated += (_, _) =>
        {
            var on = 1;
            DwmSetWindowAttribute(f.Handle, 20, ref on, sizeof(int));
        };
    }

    /// <summary>Dark scroll bars on Windows for the control and everything put in it later.</summary>
    public static void DarkScroll(Control c)
    {
        if (!Windows) return;
        void Dark(Control k)
        {
            if (k.IsHandleCreated) SetWindowTheme(k.Handle, "DarkMode_Explorer", null);
            else k.HandleCreated += (_, _) => SetWindowTheme(k.Handle, "DarkMode_Explorer", null);
            k.ControlAdded += (_, e) => Dark(e.Control);
            foreach (Control child in k.Controls) Dark(child);
        }
        Dark(c);
    }
}
