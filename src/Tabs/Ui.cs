using System.Diagnostics;

namespace UFC3Launcher.Tabs;

/// <summary>The pieces every tab is built from, so that the tabs look alike.</summary>
public static class Ui
{
    /// <summary>A label that wraps at wrapTo (unscaled pixels).</summary>
    public static Label Text(string text, bool bold = false, int wrapTo = 560) => new()
    {
        Text = text, AutoSize = true, UseMnemonic = false, ForeColor = Theme.Ink,
        Font = bold ? Theme.Font(9.5f, true) : Theme.Body,
        MaximumSize = new Size(Theme.S(wrapTo), 0),
        Margin = new Padding(0, Theme.S(3), 0, Theme.S(5)),
    };

    public static Label Head(string text) => new()
    {
        Text = text, AutoSize = true, UseMnemonic = false, ForeColor = Theme.Gold, Font = Theme.Font(12, true),
        Margin = new Padding(0, Theme.S(16), 0, Theme.S(4)),
    };

    /// <summary>The scrolling column a tab is built in.</summary>
    public static FlowLayoutPanel Column() => new()
    {
        Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
        BackColor = Theme.Bg, Padding = new Padding(Theme.S(28), Theme.S(4), Theme.S(28), Theme.S(16)),
    };

    /// <summary>A button of a fixed width (unscaled pixels).</summary>
    public static FlatButton Btn(string text, EventHandler onClick, int width)
    {
        var b = new FlatButton { Text = text, Width = Theme.S(width), Height = Theme.S(34) };
        b.Click += onClick;
        return b;
    }

    /// <summary>A button as wide as its text.</summary>
    public static FlatButton AutoBtn(string text, EventHandler onClick)
    {
        var b = Btn(text, onClick, 0);
        b.AutoSize = true;
        b.MinimumSize = new Size(Theme.S(90), Theme.S(34));
        b.Padding = new Padding(Theme.S(8), 0, Theme.S(8), 0);
        return b;
    }

    /// <summary>The one button of a page the user is most likely to want.</summary>
    public static FlatButton Primary(FlatButton b)
    {
        b.Kind = BtnKind.Accent;
        return b;
    }

    /// <summary>Opens a folder of the play folder in the file manager, making it first so that it opens.</summary>
    public static void OpenFolder(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch { }   // no file manager: nothing to show, nothing lost
    }
}
