using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace UFC3Launcher.Tabs;

// Dark replacement for MessageBox.Show.
public static class DarkBox {
    public static DialogResult Show(string text, string caption,
        MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None) {
        // The active form is used if it is visible, otherwise the first visible open form; with
        // neither, owner is null and Create makes a screen-centred, topmost window with its own
        // taskbar button.
        var owner = Form.ActiveForm is { Visible: true } active ? active : Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
        using var f = Create(text, caption, buttons, icon, owner != null);
        // The result is the DialogResult set on the clicked button, or on Cancel/AcceptButton when
        // Escape or Enter is pressed.
        return f.ShowDialog(owner);
    }

    // The real form, uninitialised. Show builds it on demand; the doc screenshot runs use it to
    // render each kind of pop-up without putting them on screen.
    public static Form Create(string text, string caption,
        MessageBoxButtons buttons, MessageBoxIcon icon, bool hasOwner = true) {
        var f = new Form {
            Text = caption, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
            MinimizeBox = false, ShowInTaskbar = !hasOwner,
            StartPosition = hasOwner ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
            KeyPreview = true, AutoScaleMode = AutoScaleMode.None, TopMost = !hasOwner
        };
        Theme.DarkWindow(f);

        // Only these four icons get a badge; any other value gives an empty glyph, which sets
        // iconSz and gx to 0 so the text starts right at pad.
        var (glyph, col) = icon switch {
            MessageBoxIcon.Question     => ("\uE9CE", Theme.Gold),
            MessageBoxIcon.Warning      => ("\uE7BA", Theme.AccentText),
            MessageBoxIcon.Error        => ("\uEA39", Theme.AccentText),
            MessageBoxIcon.Information  => ("\uE946", Theme.Gold),
            _                           => ("", Theme.Ink),
        };

        int pad = Theme.S(24), iconSz = glyph.Length > 0 ? Theme.S(44) : 0, gx = glyph.Length > 0 ? Theme.S(16) : 0;
        int maxW = Theme.S(560), maxTextH = Theme.S(420);

        // Long text (update notes) scrolls inside a panel instead of growing off-screen.
        var flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;
        var sz = TextRenderer.MeasureText(text, Theme.Body, new Size(maxW, int.MaxValue), flags);
        // Four scaled pixels of slack stop the label re-wrapping the measured text, and the S(240)
        // floor keeps short messages from giving a narrow box.
        int textW = Math.Max(sz.Width + Theme.S(4), Theme.S(240));
        int textH = sz.Height;
        // Text measured taller than S(420) is shown in a fixed-height scrolling view instead of
        // stretching the window.
        bool scroll = textH > maxTextH;

        var lbl = new Label {
            Text = text, AutoSize = false, UseMnemonic = false, ForeColor = Theme.Ink, Font = Theme.Body,
            Size = new Size(textW, textH)
        };
        Control textHost = lbl;
        if (scroll) {
            // The panel is widened by the scrollbar width so the bar does not cover the label,
            // which keeps its full measured height inside and scrolls.
            var view = new Panel { AutoScroll = true, Size = new Size(textW + SystemInformation.VerticalScrollBarWidth + Theme.S(4), maxTextH), BackColor = Theme.Bg };
            view.Controls.Add(lbl);
            Theme.DarkScroll(view);
            textHost = view;
            // From here the layout uses the clamped panel height, not the full text height.
            textH = maxTextH;
        }
        // The body is as tall as the taller of text and badge, plus pad above and below.
        int bodyH = Math.Max(textH, iconSz) + pad * 2;
        textHost.Location = new Point(pad + iconSz + gx, pad);
        f.Controls.Add(textHost);

        if (glyph.Length > 0) {
            f.Controls.Add(new GlyphBadge(glyph, col) { Location = new Point(pad, pad - Theme.S(2)), Size = new Size(iconSz, iconSz) });
        }

        var btnBar = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(62), BackColor = Theme.Side };
        var btns = new FlowLayoutPanel {
            Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            WrapContents = false, Padding = new Padding(0, Theme.S(13), Theme.S(16), 0), BackColor = Theme.Side
        };

        var defs = buttons switch {
            MessageBoxButtons.OKCancel    => new[] { ("OK", DialogResult.OK), ("Cancel", DialogResult.Cancel) },
            MessageBoxButtons.YesNo       => new[] { ("Yes", DialogResult.Yes), ("No", DialogResult.No) },
            MessageBoxButtons.YesNoCancel => new[] { ("Yes", DialogResult.Yes), ("No", DialogResult.No), ("Cancel", DialogResult.Cancel) },
            MessageBoxButtons.RetryCancel => new[] { ("Retry", DialogResult.Retry), ("Cancel", DialogResult.Cancel) },
            _                             => new[] { ("OK", DialogResult.OK) },
        };
        var made = new List<FlatButton>();
        foreach (var (t, dr) in defs) {
            // The first button in each set, such as OK or Yes, gets the accent style.
            var b = new FlatButton { Text = t, DialogResult = dr, Kind = made.Count == 0 ? BtnKind.Accent : BtnKind.Default };
            b.Size = new Size(Theme.S(96), Theme.S(36));
            b.Margin = new Padding(Theme.S(8), 0, 0, 0);
            made.Add(b);
        }
        // RightToLeft flow places the first control added at the far right, so adding in reverse
        // shows the buttons left to right in definition order.
        for (int i = made.Count - 1; i >= 0; i--) btns.Controls.Add(made[i]);
        btnBar.Controls.Add(btns);
        f.Controls.Add(btnBar);
        f.AcceptButton = made[0];
        // Escape maps to the last button (Cancel or No); with a single OK it maps to that same
        // button.
        f.CancelButton = made.Count > 1 ? made[^1] : made[0];
        f.ActiveControl = made[0];

        // Each button takes S(96) width plus an S(8) left margin, so S(104); for YesNoCancel that
        // gives 3 × S(104) + S(32).
        int buttonsW = made.Count * Theme.S(104) + Theme.S(32);
        f.ClientSize = new Size(Math.Max(pad + iconSz + gx + textHost.Width + pad, buttonsW), bodyH + btnBar.Height);
        // KeyPreview lets the form see Ctrl+C before the focused button; any clipboard failure is
        // ignored and the key is still marked handled.
        f.KeyDown += (_, e) => {
            if (e.Control && e.KeyCode == Keys.C) {
                try { Clipboard.SetText(caption + "\r\n\r\n" + text); } catch { }
                e.Handled = true;
            }
        };
        return f;
    }

    sealed class GlyphBadge : Control {
        readonly string glyph;
        readonly Color col;
        public GlyphBadge(string glyph, Color col) {
            this.glyph = glyph; this.col = col;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            // With UserPaint set, the control draws its whole area, so it first fills with the
            // dialog background.
            g.Clear(Theme.Bg);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The fill (alpha 40) and outline (alpha 120) are translucent tints of the glyph
            // colour.
            using var fill = new SolidBrush(Color.FromArgb(40, col));
            g.FillEllipse(fill, 0, 0, Width - 1, Height - 1);
            using var pen = new Pen(Color.FromArgb(120, col), Theme.S(1.2f));
            g.DrawEllipse(pen, 0.5f, 0.5f, Width - 2, Height - 2);
            TextRenderer.DrawText(g, glyph, Theme.Icon(16), new Rectangle(0, 0, Width, Height), col,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
