/*
 * Drives the launcher's main window in this process and checks the results: the six tab titles,
 * which tab it opens on, Ctrl+Tab cycling, and settings toggles being written to ufc3.toml. Each
 * test starts from the clean play folder the base class prepares, so any files a test writes exist
 * only for that test.
 */
using System.Reflection;
using UFC3Launcher;
using UFC3Launcher.Tabs;

namespace Launcher.Tests;

public class WindowTests : WindowTest
{
    [Fact]
    public void OpensOnSetupWithSixTabsAndCtrlTabMovesOn()
    {
        var form = Open();
        Assert.Equal(["Play", "Setup", "Settings", "Music", "Mod Pack", "DLSS 5"], form.Tabs.Select(t => t.Title));
        Assert.Equal(1, form.Nav.SelectedIndex);                      // no game files yet: Setup first
        for (var i = 0; i < form.Tabs.Count; i++)
        {
            form.Nav.SelectedIndex = i;                               // each page's OnShown reads its files
            Pump(100);
        }
        // ProcessCmdKey is not public, so reflection calls it directly with an empty Message,
        // trying the shortcut without a real keystroke.
        var key = typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var msg = new Message();
        key.Invoke(form, [msg, Keys.Control | Keys.Tab]);
        Assert.Equal(0, form.Nav.SelectedIndex);                      // round the end
        // Shift reverses the direction, so from tab 0 it wraps back to the last tab, 5.
        key.Invoke(form, [msg, Keys.Control | Keys.Shift | Keys.Tab]);
        Assert.Equal(5, form.Nav.SelectedIndex);
    }

    [Fact]
    public void OpensOnPlayOnceTheGameFilesAreIn()
    {
        Write("assets/default.xex", "XEX2");
        Assert.Equal(0, Open().Nav.SelectedIndex);
    }

    [Fact]
    public void SettingsChangeLandsInTheTomlAndKeepsTheRest()
    {
        Write("ufc3.toml", "# my notes\nfullscreen = true\nsomething_else = \"kept\"\n");
        var tab = Show<SettingsTab>();
        var box = Find<DarkCheck>(tab.View, "Fullscreen (borderless)");
        Assert.True(box.Checked);
        box.Checked = false;
        Find<DarkCheck>(tab.View, "Depth of field off").Checked = true;
        var lines = File.ReadAllLines(Path.Combine(Root, "ufc3.toml"));
        // The comment and the unknown key stay in place, fullscreen is changed where it already
        // stood, and the new ufc3_no_dof key is added at the end.
        Assert.Equal(["# my notes", "fullscreen = false", "something_else = \"kept\"", "ufc3_no_dof = true"], lines);
    }
}
