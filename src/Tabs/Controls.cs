namespace UFC3Launcher.Tabs;

/// <summary>How a FlatButton stands out: a plain one, the page's main action, or the big Play.</summary>
public enum BtnKind
{
    Default,
    Accent,
    Play,
}

/// <summary>A flat button in the dark palette.</summary>
public class FlatButton : Button
{
    BtnKind kind;

    public FlatButton()
    {
        FlatStyle = FlatStyle.Flat;
        // With mnemonics off, an "&" in the text shows as itself instead of underlining a letter.
        UseMnemonic = false;
        Cursor = Cursors.Hand;
        Margin = new Padding(0, Theme.S(4), Theme.S(8), Theme.S(4));
        // Set through Kind so the colours, border and font are applied from construction on.
        Kind = BtnKind.Default;
    }

    public BtnKind Kind
    {
        get => kind;
        set
        {
            kind = value;
            Colour();
            FlatAppearance.BorderColor = Color.FromArgb(70, 70, 80);
            Font = value == BtnKind.Play ? Theme.Font(20, true) : value == BtnKind.Accent ? Theme.Font(9.5f, true) : Theme.Body;
        }
    }

    /// <summary>Only an enabled button wears the accent: a red one that can't be pressed looks pressable.</summary>
    void Colour()
    {
        // A disabled Accent or Play button is drawn like a Default one.
        var plain = kind == BtnKind.Default || !Enabled;
        BackColor = plain ? Theme.Surface : Theme.AccentText;
        ForeColor = plain ? Theme.Ink : Color.White;
        FlatAppearance.BorderSize = plain ? 1 : 0;
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        // Colour runs before base, so Enabled-changed handlers already see the new colours.
        Colour();
        base.OnEnabledChanged(e);
    }
}

/// <summary>A check box in the dark palette.</summary>
public class DarkCheck : CheckBox
{
    public DarkCheck()
    {
        FlatStyle = FlatStyle.Flat;
        ForeColor = Theme.Ink;
        Font = Theme.Body;
        UseMnemonic = false;
        Margin = new Padding(0, Theme.S(4), 0, Theme.S(4));
    }
}

/// <summary>A drop-down list in the dark palette.</summary>
public class DarkCombo : ComboBox
{
    public DarkCombo()
    {
        FlatStyle = FlatStyle.Flat;
        BackColor = Theme.Surface;
        ForeColor = Theme.Ink;
        Font = Theme.Body;
    }
}

/// <summary>A list box in the dark palette.</summary>
public class DarkList : ListBox
{
    public DarkList()
    {
        BackColor = Theme.Surface;
        ForeColor = Theme.Ink;
        BorderStyle = BorderStyle.None;
        Font = Theme.Body;
        IntegralHeight = false;
    }
}

/// <summary>
/// A label that stays readable when disabled: the system grey is unreadable on the dark
/// background, so a disabled one is drawn in the muted colour instead.
/// </summary>
public class DimLabel : Label
{
    public DimLabel()
    {
        UseMnemonic = false;
        Font = Theme.Body;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Enabled)
        {
            base.OnPaint(e);
            return;
        }
        var flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
        // The ContentAlignment name is mapped to flags: MiddleCenter adds VerticalCenter and
        // HorizontalCenter, and TopLeft adds none, which is the default.
        var a = TextAlign.ToString();
        if (a.StartsWith("Middle")) flags |= TextFormatFlags.VerticalCenter;
        if (a.StartsWith("Bottom")) flags |= TextFormatFlags.Bottom;
        if (a.EndsWith("Center")) flags |= TextFormatFlags.HorizontalCenter;
        if (a.EndsWith("Right")) flags |= TextFormatFlags.Right;
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Theme.Muted, flags);
    }
}

/// <summary>A progress bar drawn in the accent colour (the system one ignores the palette).</summary>
public class AccentBar : ProgressBar
{
    public AccentBar()
    {
        // Without UserPaint a ProgressBar never calls OnPaint, and the system bar is drawn
        // instead.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Margin = new Padding(0, Theme.S(6), 0, Theme.S(4));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Theme.Surface);
        var span = Maximum - Minimum;
        // The product is taken as long so a large width and value cannot overflow int. An empty
        // range draws no fill; width 300 at 25 of 0-100 fills 75 pixels.
        var w = span <= 0 ? 0 : (int)((long)Width * (Value - Minimum) / span);
        using var fill = new SolidBrush(Theme.AccentText);
        e.Graphics.FillRectangle(fill, 0, 0, w, Height);
    }
}
