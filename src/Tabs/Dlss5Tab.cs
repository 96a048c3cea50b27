/*
 * Builds the DLSS 5 tab, which offers an add-on download or zip install, a one-time setup that
 * puts found files into the dlss5 folder, a Play button, and settings that are saved the moment
 * they change. The resolution scale, fps counter and live panel options are stored through Config.
 * The look controls read and write through Dlss5Look. The loading flag is raised whenever code
 * fills controls, so their change handlers do not write back the values just read. Refresh
 * recomputes the status text and which buttons are usable after each action that can add or remove
 * files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace UFC3Launcher.Tabs;

/// <summary>DLSS 5: one-time files setup plus the DLSS5 Play. The game files are never changed.</summary>
public class Dlss5Tab : ILauncherTab
{
    private readonly Panel root;
    private readonly Label status;
    private readonly Button setupBtn, playBtn, folderBtn;
    private readonly NumericUpDown scale;
    private readonly CheckBox fps, livePanel;
    private readonly DarkCombo style, preset;
    /// <summary>
    /// Each look setting paired with its input, so LoadLook can fill every input from the stored
    /// values.
    /// </summary>
    private readonly List<(Dlss5Look.Setting, NumericUpDown)> sliders = new();
    private readonly Label lookState;
    private readonly FlowLayoutPanel lookBox;
    private readonly TextBox output;
    private readonly FlowLayoutPanel addonRow;
    private readonly Button dlBtn, zipBtn;
    /// <summary>
    /// True while controls are being filled from stored values; every change handler checks it and
    /// skips saving.
    /// </summary>
    private bool loading;

    public string Title => "DLSS 5";
    public Control View => root;

    public Dlss5Tab()
    {
        root = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };

        status = Ui.Text("", bold: true, wrapTo: 560);
        scale = new NumericUpDown
        {
            Minimum = 1, Maximum = 4, Width = Theme.S(50),
            Margin = new Padding(0, Theme.S(6), Theme.S(8), Theme.S(4)),
            BackColor = Theme.Surface, ForeColor = Theme.Ink,
        };
        fps = new DarkCheck { Text = "Show ReShade's fps counter", AutoSize = true };
        livePanel = new DarkCheck
        {
            Text = "Advanced: live DLSS 5 panel on F10 in game (opens OptiScaler's own window over the game while it is open)",
            AutoSize = true,
            MaximumSize = new Size(Theme.S(560), 0),
        };

        style = new DarkCombo { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(130), Margin = new Padding(0, Theme.S(4), Theme.S(8), Theme.S(4)) };
        preset = new DarkCombo { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(130), Margin = new Padding(0, Theme.S(4), Theme.S(8), Theme.S(4)) };
        lookState = Ui.Text("", wrapTo: 560);
        lookBox = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
        output = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true,
            Width = Theme.S(560), Height = Theme.S(130), Font = Theme.Mono(9f),
            BackColor = Theme.Surface, ForeColor = Theme.Ink, BorderStyle = BorderStyle.FixedSingle,
            Visible = false,
        };

        addonRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        var c = Ui.Column();
        c.Controls.Add(Ui.Text("Optional: NVIDIA DLSS 5 (neural rendering), 4K at 60 fps. Needs an NVIDIA GeForce RTX card (RTX 40/50 recommended). Starts the same ufc3.exe with Vulkan and ReShade loaded for this game only; normal Play is not changed.", wrapTo: 560));
        c.Controls.Add(status);

        setupBtn = Ui.AutoBtn("Set up DLSS 5...", (_, _) => Setup());
        playBtn = Ui.AutoBtn("Play with DLSS 5", (_, _) => Play());
        folderBtn = Ui.AutoBtn("Open dlss5 folder", (_, _) => Ui.OpenFolder(Dlss5.Dir));
        var setupRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        setupRow.Controls.AddRange(new Control[] { setupBtn, playBtn, folderBtn });
        c.Controls.Add(setupRow);

        dlBtn = Ui.AutoBtn("Download add-on", async (_, _) => await DownloadAddon());
        zipBtn = Ui.AutoBtn("Install add-on from zip...", (_, _) => InstallZip());
        addonRow.Controls.AddRange(new Control[]
        {
            dlBtn,
            zipBtn,
            Ui.AutoBtn("Release page", (_, _) => Open("https://downloads.example/addon/releases/latest")),
        });
        c.Controls.Add(addonRow);

        c.Controls.Add(Ui.Head("Settings"));
        var scaleRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        scaleRow.Controls.Add(Ui.Text("Resolution scale for DLSS 5 runs:", wrapTo: 220));
        scaleRow.Controls.Add(scale);
        scaleRow.Controls.Add(Ui.Text("(2 = 2560x1440 rendered, 4K out; holds 60 fps)", wrapTo: 300));
        c.Controls.Add(scaleRow);
        c.Controls.Add(fps);
        // Each handler loads Config fresh and saves only its own field, so options saved elsewhere
        // since the tab opened are kept.
        scale.ValueChanged += (_, _) => { if (!loading) { var cfg = Config.Load(); cfg.Dlss5Scale = (int)scale.Value; cfg.Save(); } };
        fps.CheckedChanged += (_, _) => { if (!loading) { var cfg = Config.Load(); cfg.Dlss5ShowFps = fps.Checked; cfg.Save(); } };
        livePanel.CheckedChanged += (_, _) =>
        {
            if (!loading)
            {
                var cfg = Config.Load();
                cfg.Dlss5LivePanel = livePanel.Checked;
                cfg.Save();
            }
        };

        c.Controls.Add(Ui.Head("DLSS 5 look"));
        c.Controls.Add(Ui.Text("Set it here: saved as soon as you change it, used every time the game starts with DLSS 5. Nothing to save in game.", wrapTo: 560));
        style.Items.AddRange(Dlss5Look.Styles);
        preset.Items.AddRange(Dlss5Look.Presets);
        lookBox.Controls.Add(Row("Style:", style, "Standard is the safe pick; Cinematic is stronger."));
        lookBox.Controls.Add(Row("Model preset:", preset, ""));
        style.SelectedIndexChanged += (_, _) => { if (!loading) Save(() => Dlss5Look.SetStyle(style.SelectedIndex)); };
        preset.SelectedIndexChanged += (_, _) => { if (!loading) Save(() => Dlss5Look.SetPreset(preset.SelectedIndex)); };
        foreach (var s in Dlss5Look.Sliders)
        {
            var n = new NumericUpDown
            {
                Minimum = s.Min, Maximum = s.Max, Increment = s.Step, DecimalPlaces = s.Step >= 1 ? 0 : 2,
                Width = Theme.S(70),
                Margin = new Padding(0, Theme.S(4), Theme.S(8), Theme.S(4)),
                BackColor = Theme.Surface, ForeColor = Theme.Ink,
            };
            // s and n are fresh variables on each pass of the loop, so each handler writes the
            // setting of its own row.
            n.ValueChanged += (_, _) => { if (!loading) Save(() => Dlss5Look.Set(s, n.Value)); };
            sliders.Add((s, n));
            lookBox.Controls.Add(Row(s.Label + ":", n, s.Help));
        }
        c.Controls.Add(lookBox);
        var lookBtns = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        lookBtns.Controls.Add(Ui.AutoBtn("Reset DLSS 5 settings", (_, _) => Reset()));
        lookBtns.Controls.Add(lookState);
        c.Controls.Add(lookBtns);
        c.Controls.Add(livePanel);
        c.Controls.Add(output);
        c.Controls.Add(Ui.Text("In game: F9 = DLSS 5 on/off (F10 = live panel when switched on above). NVIDIA Smooth Motion must be off. To start with DLSS 5 from the Play tab, tick \"Start with DLSS 5\" there. Undo: delete the dlss5 folder.", wrapTo: 560));
        root.Controls.Add(c);
    }

    public void OnShown()
    {
        // Raised before filling the controls so the assignments below do not trigger saves, and
        // cleared before Refresh runs.
        loading = true;
        var cfg = Config.Load();
        // NumericUpDown throws on values outside its Minimum and Maximum, so a stored 0 is shown
        // as 1 and a stored 7 as 4.
        scale.Value = Math.Clamp(cfg.Dlss5Scale, 1, 4);
        fps.Checked = cfg.Dlss5ShowFps;
        livePanel.Checked = cfg.Dlss5LivePanel;
        LoadLook();
        loading = false;
        Refresh();
    }

    private static FlowLayoutPanel Row(string label, Control input, string help)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        row.Controls.Add(Ui.Text(label, wrapTo: 130));
        // The minimum width gives every label the same column width, so the inputs in the stacked
        // rows line up.
        row.Controls[0].MinimumSize = new Size(Theme.S(130), 0);
        row.Controls.Add(input);
        // Empty help adds nothing, which leaves the preset row with only its label and input.
        if (help != "") row.Controls.Add(Ui.Text(help, wrapTo: 330));
        return row;
    }

    private void LoadLook()
    {
        // Without the look files the inputs are disabled and left unfilled. Callers raise loading
        // around this call because filling the inputs fires their change handlers.
        bool has = Dlss5Look.Present;
        lookBox.Enabled = has;
        if (!has)
        {
            lookState.Text = "Set up DLSS 5 first.";
            return;
        }
        style.SelectedIndex = Dlss5Look.Style;
        preset.SelectedIndex = Dlss5Look.Preset;
        foreach (var (s, n) in sliders) n.Value = Dlss5Look.Get(s);
        lookState.Text = "";
    }

    private void Save(Action write)
    {
        try
        {
            write();
            // The wording depends on whether the game is running at the moment of saving, telling
            // the user the change applies at the next start.
            lookState.Text = Dlss5.GameRunning()
                ? "Saved (used the next time the game starts)."
                : "Saved.";
        }
        catch (Exception e) { lookState.Text = "Could not save: " + e.Message; }
    }

    private void Reset()
    {
        // Only OK goes ahead; Cancel or closing the box leaves the settings untouched.
        if (DarkBox.Show("Put the DLSS 5 look, ReShade preset and F10 panel settings back to how they were after setup?",
                "Undisputed Launcher", MessageBoxButtons.OKCancel) != DialogResult.OK)
            return;
        try
        {
            Dlss5.ResetSettings();
            // The reset values are loaded back into the inputs with saving suppressed, so they are
            // shown without being written again.
            loading = true;
            LoadLook();
            loading = false;
            lookState.Text = "Reset to the setup defaults.";
        }
        catch (Exception e) { lookState.Text = "Could not reset: " + e.Message; }
    }

    private void Refresh()
    {
        var missing = Dlss5.Missing();
        // The checks run in order: game missing, add-on scripts absent, setup files missing, then
        // ready, and only the first one that applies is shown. Each missing file is listed with
        // its source next to it.
        status.Text = !Paths.IsInstalled
            ? "ufc3.exe is not next to this launcher."
            : !Dlss5.ScriptsPresent
                ? "DLSS 5 add-on: not installed. Download it here, or install the add-on zip from the release page."
                : missing.Count > 0
                    ? "DLSS 5: not set up (" + missing.Count + " files missing). Press \"Set up DLSS 5...\" and pick the folder with your "
                      + "DLSS 5 downloads (or this dlss5 folder): files are found by name and put in place. Missing in dlss5\\:"
                      + Environment.NewLine + string.Join(Environment.NewLine, missing.Select(m => "  " + m + "  (" + Dlss5.Source(m) + ")"))
                    : "DLSS 5: set up and ready.";

        // The add-on row shows only until the scripts are present. Setup needs the game and the
        // scripts, and Play needs the game and no missing files.
        addonRow.Visible = !Dlss5.ScriptsPresent;
        setupBtn.Text = missing.Count == 0 ? "Set up again..." : "Set up DLSS 5...";
        setupBtn.Enabled = Paths.IsInstalled && Dlss5.ScriptsPresent;
        playBtn.Enabled = Paths.IsInstalled && missing.Count == 0;
    }

    /// <summary>
    /// The log box stays hidden until the first line is written.
    /// </summary>
    private void Append(string s) { output.Visible = true; output.AppendText(s + Environment.NewLine); }

    private async Task DownloadAddon()
    {
        output.Clear();
        // Both add-on buttons are off during the download so a zip install cannot run at the same
        // time. They are turned back on afterwards, even after an error.
        dlBtn.Enabled = zipBtn.Enabled = false;
        Append("Downloading the DLSS 5 add-on from the latest release...");
        try
        {
            foreach (var line in await Dlss5.DownloadAddon(null, CancellationToken.None))
                Append(line);
        }
        catch (Exception e) { Append("Error: " + e.Message); }
        dlBtn.Enabled = zipBtn.Enabled = true;
        // Refresh hides the add-on row once the scripts are present.
        Refresh();
    }

    private void InstallZip()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "DLSS 5 add-on zip (UFC3-DLSS5-Addon-....zip)",
            Filter = "DLSS 5 add-on|UFC3-DLSS5-Addon-*.zip|Zip files|*.zip",
        };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        output.Clear();
        try
        {
            foreach (var line in Dlss5.InstallAddon(dlg.FileName))
                Append(line);
        }
        catch (Exception e) { Append("Error: " + e.Message); }
        Refresh();
    }

    private static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    private void Setup()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Folder with your DLSS 5 downloads, unzipped, any layout (ReShade, DLSS5-Feeder, OptiScaler-NR, nvngx dlls, LumeniteFX, reshade-shaders), or this dlss5 folder, or a Rumble Roses dlss5 folder",
            SelectedPath = Directory.Exists(Dlss5.DefaultSource) ? Dlss5.DefaultSource : Paths.Root,
        };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        output.Clear();
        try
        {
            foreach (var line in Dlss5.Setup(dlg.SelectedPath))
                Append(line);
        }
        catch (Exception e) { Append("Error: " + e.Message); }
        // Runs even when setup reported an error, recording the look as it stands after setup.
        // Then the inputs are refilled with saving suppressed.
        Dlss5Look.BackupDefault();
        loading = true;
        LoadLook();
        loading = false;
        Refresh();
    }

    private void Play()
    {
        // A freshly loaded Config is passed so the latest scale, fps and panel choices apply to
        // this start.
        try { Dlss5.PlayFrom(root, Config.Load()); }
        catch (Exception e) { Append("Could not start: " + e.Message); }
    }
}
