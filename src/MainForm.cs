/*
 * Builds the launcher's main window: a NavHost whose pages are the tab views, kept in the same
 * order as the tabs list. The constructor wires the Play tab's update events to the window title.
 * When the window is first shown, it opens Play or Setup and then either reports a finished update
 * or starts an update check. In preview mode the Shown step does nothing and the window does not
 * take focus. Ctrl+Tab and Ctrl+Shift+Tab move between pages.
 */
using System.Drawing;
using System.Windows.Forms;
using UFC3Launcher.Tabs;

namespace UFC3Launcher;

class MainForm : Form
{
    readonly List<ILauncherTab> tabs = new();
    readonly NavHost nav = new();
    readonly bool preview;

    public MainForm(bool updated = false, bool preview = false)
    {
        this.preview = preview;
        Text = "Undisputed Ultimate Edition - Launcher " + AppVersion.Launcher;
        AutoScaleMode = AutoScaleMode.None;
        Theme.DarkWindow(this);
        ClientSize = new Size(Theme.S(940), Theme.S(680));
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = SizeFromClientSize(new Size(Theme.S(780), Theme.S(540)));

        var play = new PlayTab();
        var setup = new SetupTab();
        // The order here is the page order, because the handlers below use nav.SelectedIndex to
        // index straight into this list.
        tabs.AddRange(new ILauncherTab[] { play, setup, new SettingsTab(), new MusicTab(), new ModPackTab(), new Dlss5Tab() });
        play.UpdateFound += r => Text = "Undisputed Ultimate Edition - Launcher " + AppVersion.Launcher +
                                        "  (update available: v" + r.Version + ", see Play)";
        play.Updated += () => Text = "Undisputed Ultimate Edition - Launcher " + AppVersion.Launcher;
        foreach (var t in tabs) nav.Add(t.Title, Glyph(t.Title), t.View, t is not PlayTab);
        // This tab lookup is only valid while every tab is added to nav exactly once, in list
        // order.
        nav.SelectedIndexChanged += (_, _) => tabs[nav.SelectedIndex].OnShown();
        Controls.Add(nav);
        Theme.DarkScroll(this);

        Shown += (_, _) =>
        {
            if (preview) return;             // a render preview must not launch anything
            // Index 0 is Play; when the assets are not ready, Setup opens first instead.
            nav.SelectedIndex = Paths.AssetsReady ? 0 : tabs.IndexOf(setup);
            if (updated)
                DarkBox.Show("Updated to v" + AppVersion.Installed + ". The replaced files are in the update-backups folder.",
                    "Undisputed Launcher");
            else if (Paths.IsInstalled && Config.Load().CheckForUpdates)
                play.CheckForUpdates(false);
        };
    }

    /// <summary>the icon glyph for a tab</summary>
    static string Glyph(string title) => title switch
    {
        "Play" => "\uE768",
        "Setup" => "\uE896",
        "Settings" => "\uE713",
        "Music" => "\uE8D6",
        "Mod Pack" => "\uE7B8",
        "DLSS 5" => "\uE9D9",
        _ => "\uE8A5",
    };

    internal NavHost Nav => nav;
    internal IReadOnlyList<ILauncherTab> Tabs => tabs;

    /// <summary>
    /// A preview window shows without taking focus from the active window.
    /// </summary>
    protected override bool ShowWithoutActivation => preview;

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // ProcessCmdKey sees the keys before the focused child control does, and returning true
        // consumes them.
        if (keyData == (Keys.Control | Keys.Tab)) { nav.Next(+1); return true; }
        if (keyData == (Keys.Control | Keys.Shift | Keys.Tab)) { nav.Next(-1); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
