/*
 * Presents the launcher's game options and keeps each control in step with ufc3.toml. The
 * constructor builds the controls and hooks each one to Write, which applies a single key edit to
 * a new Toml, saves it and reports the outcome in the status label. OnShown reads the values back
 * into every control with the loading flag raised, so those programmatic selections don't trigger
 * writes. Choosing the native renderer starts BuildCacheIfNeeded in the background, which may
 * switch the renderer back and then calls OnShown to redisplay the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace UFC3Launcher.Tabs;

/// <summary>
/// Settings UI for ufc3.toml next to the game. Edits rewrite only the changed keys;
/// every other value in the file survives. Options take effect on the next start,
/// and Write says so when the game is running.
/// </summary>
public class SettingsTab : ILauncherTab
{
    public string Title => "Settings";
    public Control View => col;

    private readonly FlowLayoutPanel col = Ui.Column();
    private readonly Label status = Ui.Text("", false, 560);
    private readonly DarkCombo scale = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(260) };
    private readonly DarkCombo backend = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(260) };
    private readonly DarkCombo renderer = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(260) };
    private readonly Label rendererHint = Ui.Text("", false, 560);
    private readonly DarkCombo gpu = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(260) };
    /// <summary>
    /// Parallel to gpu's items: entry i is the value written for item i, with an empty string for
    /// Automatic.
    /// </summary>
    private readonly List<string> gpuValues = new();
    /// <summary>
    /// Its 0 to 4096 range is the same range OnShown clamps the stored roster cap to before
    /// assigning Value.
    /// </summary>
    private readonly NumericUpDown cap = new() { Minimum = 0, Maximum = 4096, Width = Theme.S(80), BackColor = Theme.Surface, ForeColor = Theme.Ink };
    /// <summary>
    /// Filled by Check and keyed by TOML key; each box's Tag holds its default, which OnShown uses
    /// when the key is absent.
    /// </summary>
    private readonly Dictionary<string, DarkCheck> checks = new();
    /// <summary>
    /// Rows enabled only when ModPack.MarkerPresent reports the mod pack.
    /// </summary>
    private readonly List<Control> packOnly = new();
    private readonly Label packHint = Ui.Text("", false, 560);
    /// <summary>
    /// Filled by Choice: for each key, the combo, the value written for each item position, and the
    /// fallback value.
    /// </summary>
    private readonly Dictionary<string, (DarkCombo box, string[] values, string def)> choices = new();
    /// <summary>
    /// loading is true only while OnShown fills the controls, and every change handler returns
    /// early on it. buildingCache keeps the renderer combo disabled and its hint untouched while
    /// the cache build runs.
    /// </summary>
    private bool loading, buildingCache;
    /// <summary>
    /// Position i is scale i+1 in resolution_scale, as written by the scale handler and read back
    /// in OnShown.
    /// </summary>
    private static readonly string[] ScaleNames = ["1x (native 720p)", "2x (1440p)", "3x (4K)", "4x (5K+)"];

    /// <summary>
    /// Names and values pair by index, as do the bare knuckle pairs below; Choice writes
    /// values[index].
    /// </summary>
    private static readonly string[] GlovedNames = ["Stock", "Slightly more", "More", "Lots"];
    private static readonly string[] GlovedValues = ["1.0", "1.5", "2.0", "4.0"];
    private static readonly string[] BkNames = ["Stock", "Some", "More", "Lots", "Most"];
    private static readonly string[] BkValues = ["1.0", "1.5", "2.0", "3.0", "5.0"];

    public SettingsTab()
    {
        col.Controls.Add(Ui.Head("Game settings"));
        col.Controls.Add(Ui.Text("Saved to ufc3.toml next to the game. Other settings in that file are left alone. " +
            "Takes effect the next time you start the game.", false, 560));

        col.Controls.Add(Ui.Head("Graphics"));
        scale.Items.AddRange(ScaleNames);
        // Index to scale: picking "3x (4K)" (index 2) writes resolution_scale = 3.
        scale.SelectedIndexChanged += (_, _) => { if (!loading) Write(t => t.Set("resolution_scale", scale.SelectedIndex + 1)); };
        col.Controls.Add(Row("Render scale", scale));
        backend.Items.AddRange(["Direct3D 12", "Vulkan (default)"]);
        backend.SelectedIndexChanged += (_, _) => { if (!loading) Write(t => t.SetStr("gpu_backend", backend.SelectedIndex == 1 ? "vulkan" : "d3d12")); };
        col.Controls.Add(Row("Graphics backend", backend));
        renderer.Items.AddRange(["Emulated (fallback)", "Native (default)"]);
        renderer.SelectedIndexChanged += (_, _) =>
        {
            if (loading) return;
            Write(t => t.SetStr("ufc3_renderer", renderer.SelectedIndex == 1 ? "native" : "emulated"));
            // Started without awaiting so the handler returns at once. Its continuation resumes on
            // the UI thread, and it catches errors from the build itself.
            if (renderer.SelectedIndex == 1) _ = BuildCacheIfNeeded();
        };
        col.Controls.Add(Row("Renderer", renderer));
        rendererHint.ForeColor = Theme.Muted;
        col.Controls.Add(rendererHint);
        gpu.SelectedIndexChanged += (_, _) =>
        {
            // Skips an empty selection and any change made while OnShown is loading.
            if (loading || gpu.SelectedIndex < 0) return;
            string v = gpuValues[gpu.SelectedIndex];
            Write(t => t.SetStr(Gpu.TomlKey, v));
        };
        col.Controls.Add(Row("Graphics card", gpu));
        Label gHint = Ui.Text("Native renderer only. Automatic picks the dedicated (high-performance) graphics card on laptops that " +
            "also have built-in graphics. Pick a card by name to override it; Windows' own per-app graphics setting can " +
            "override Automatic too.", false, 560);
        gHint.ForeColor = Theme.Muted;
        col.Controls.Add(gHint);
        // The native upscaler: bilinear is the default, FSR 1 (AMD's upscaler) is opt-in.
        col.Controls.Add(Choice("ufc3_native_upscale", "Upscaling",
            ["Bilinear (default)", "AMD FSR 1"], ["bilinear", "auto"], "bilinear", false));
        var upHint = Ui.Text("Native renderer only. Bilinear is the plain scaling. AMD FSR 1 is optional: when " +
            "the render scale gives a picture smaller than the window (1x on a 1080p or bigger screen), it scales it up " +
            "sharper than bilinear. A picture as big as the window or bigger looks the same either way.", false, 560);
        upHint.ForeColor = Theme.Muted;
        col.Controls.Add(upHint);

        col.Controls.Add(Check("fullscreen", "Fullscreen (borderless)", true,
            "Also F11 in game. Alt-tab is instant: the picture stays while another window has focus."));
        col.Controls.Add(Check("pause_on_focus_loss", "Mute while in the background", false,
            "Sound stops while another window has focus. The game keeps running either way; the controller is ignored until you come back."));
        col.Controls.Add(Check("ufc3_no_bloom", "Bloom off", false, "Has no visible effect: fights in this game don't use bloom."));
        col.Controls.Add(Check("ufc3_no_dof", "Depth of field off", false, "Removes the background blur."));
        col.Controls.Add(Check("ufc3_cutscene_60", "60 fps walkouts, intros and replays", false,
            "The game runs these at 30 fps. Experimental."));
        col.Controls.Add(Check("ufc3_steady_skin_light", "Steady skin lighting", true,
            "Skin keeps its stand-up tone on clinch and ground cameras. Off = the original game's darker top-down look."));

        col.Controls.Add(Ui.Head("Gameplay"));
        col.Controls.Add(Ui.Text("These change how fights play out, not only how they look. Stock = the original game.", false, 560));
        packHint.ForeColor = Theme.Muted;
        col.Controls.Add(packHint);
        // raw is true for these rates, so Write goes through Set rather than SetStr. The values
        // 1.5 and 3.0 are what OnShown selects when a key is missing or holds a value outside the
        // list.
        packOnly.Add(Choice("ufc3_cut_rate", "Gloved cuts", GlovedNames, GlovedValues, "1.5", true));
        packOnly.Add(Choice("ufc3_bleed_rate", "Gloved bleeding", GlovedNames, GlovedValues, "1.5", true));
        packOnly.Add(Choice("ufc3_bk_cut_rate", "Bare knuckle cuts", BkNames, BkValues, "3.0", true));
        packOnly.Add(Choice("ufc3_bk_bleed_rate", "Bare knuckle bleeding", BkNames, BkValues, "1.5", true));
        foreach (var p in packOnly) col.Controls.Add(p);

        col.Controls.Add(Ui.Head("Unlocks"));
        col.Controls.Add(Check("ufc3_unlock_all", "Unlock everything", false,
            "Every fighter and unlock-shop item counts as unlocked. Your save is not changed."));
        col.Controls.Add(Check("ufc3_free_unlock_points", "Unlock shop items are free", false, "Buying does not spend unlock points."));
        col.Controls.Add(Check("ufc3_caf_max_points", "Max stats for created fighters", false,
            "Create-A-Fighter: raising attributes and skills costs no points, so every stat can go up to its limit for the weight class. Not in career mode. Your save stays valid."));

        col.Controls.Add(Ui.Head("Mods"));
        // Value is a decimal and is cast to int before it is stored.
        cap.ValueChanged += (_, _) => { if (!loading) Write(t => t.Set("ufc3_roster_cap", (int)cap.Value)); };
        col.Controls.Add(Row("Roster size (fighters)", cap));
        col.Controls.Add(Ui.Text("Room for added fighters. Default 1024; 0 = off (the game's own 600).", false, 560));
        col.Controls.Add(Check("ufc3_fighter_music", "Fighter walkout music", false,
            "Plays your own music files for fighters' walkouts. Put the files in the music folder and list them in " +
            "fighter_music.toml there (fighter number = file name)."));
        // MusicDir is called on each click, so a changed ufc3_fighter_music_dir is picked up
        // without reopening the tab.
        var music = Ui.AutoBtn("Open music folder", (_, _) => Ui.OpenFolder(MusicDir()));
        col.Controls.Add(music);
        col.Controls.Add(status);
    }

    /// <summary>
    /// Builds the native renderer's shader cache as soon as "Native" is chosen here.
    /// Failure sets the renderer back to Emulated and says so.
    /// </summary>
    private async Task BuildCacheIfNeeded()
    {
        // Nothing to do when the cache is already current; the earlier write of native stands.
        if (ShaderCache.Current) return;
        // Without the game files there is nothing to build from, so only the saved renderer choice
        // is reported.
        if (!Paths.AssetsReady)
        {
            status.Text = "Saved. The native renderer's shader cache gets built when you set up the game files (Setup tab).";
            return;
        }
        // Both flags stay set across the await. OnShown checks buildingCache, so a tab switch
        // during the build doesn't re-enable the combo or replace the hint.
        buildingCache = true;
        renderer.Enabled = false;
        rendererHint.Text = "Building the native renderer's shader cache from your game files. This only happens once...";
        ShaderCache.Result res;
        try
        {
            // Runs on a worker thread so the window keeps responding; an exception is turned into
            // a failed Result carrying its message.
            res = await Task.Run(() => ShaderCache.EnsurePresent(Paths.Assets));
        }
        catch (Exception e) { res = new(false, e.Message); }
        buildingCache = false;
        if (res.Ok) status.Text = "Saved. Shader cache built.";
        else
        {
            // On failure the renderer setting is changed through NativeRenderer and a warning is
            // shown before the controls are reloaded.
            NativeRenderer.UseEmulated();
            DarkBox.Show(NativeRenderer.FallbackText(res.Message), "Undisputed Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            status.Text = "Renderer set back to Emulated: the shader cache could not be built.";
        }
        // OnShown rewrites status based on whether the file exists, so the message is saved first
        // and put back after the reload. That reload also re-enables the renderer combo and shows
        // the stored renderer.
        string s = status.Text;
        OnShown();
        status.Text = s;
    }

    /// <summary>
    /// Rebuilds the GPU list from the current adapters. A stored name that no adapter matches is
    /// kept as an extra "(not found)" item, so the saved choice still shows and isn't overwritten.
    /// An empty stored value selects Automatic at index 0.
    /// </summary>
    private void LoadGpus(Toml t)
    {
        string sel = t.GetStr(Gpu.TomlKey, "");
        gpu.Items.Clear();
        gpuValues.Clear();
        gpu.Items.Add("Automatic (default)");
        gpuValues.Add("");
        foreach (string n in Gpu.AdapterNames())
        {
            gpu.Items.Add(n);
            gpuValues.Add(n);
        }
        if (sel.Length > 0 && !gpuValues.Contains(sel))
        {
            gpu.Items.Add(sel + " (not found)");
            gpuValues.Add(sel);
        }
        gpu.SelectedIndex = Math.Max(0, gpuValues.IndexOf(sel));
    }

    private static string MusicDir()
    {
        // A blank or whitespace setting counts as unset and falls back to the music folder under
        // Paths.Mods.
        string s = new Toml().Get("ufc3_fighter_music_dir");
        return !string.IsNullOrWhiteSpace(s) ? s : Path.Combine(Paths.Mods, "music");
    }

    /// <summary>Label beside a control.</summary>
    private static Control Row(string label, Control c)
    {
        var f = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            Margin = new Padding(0, Theme.S(2), 0, Theme.S(2)) };
        f.Controls.Add(new DimLabel { Text = label, AutoSize = false, Width = Theme.S(150), Height = Theme.S(24), ForeColor = Theme.Ink,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft });
        f.Controls.Add(c);
        return f;
    }

    /// <summary>
    /// Builds a checkbox with its hint below, indented to line up with the box text; the default is
    /// kept in Tag for OnShown.
    /// </summary>
    private Control Check(string key, string text, bool def, string hint)
    {
        var cb = new DarkCheck { Text = text, AutoSize = true, Tag = def };
        // key is captured per box, so each box writes only its own setting.
        cb.CheckedChanged += (_, _) => { if (!loading) Write(t => t.Set(key, cb.Checked)); };
        checks[key] = cb;
        var f = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Margin = new Padding(0, Theme.S(2), 0, Theme.S(4)) };
        f.Controls.Add(cb);
        var h = Ui.Text(hint, false, 560);
        h.ForeColor = Theme.Muted;
        h.Margin = new Padding(Theme.S(24), 0, 0, 0);
        f.Controls.Add(h);
        return f;
    }

    /// <summary>Labelled dropdown that writes one value from a fixed list.</summary>
    private Control Choice(string key, string label, string[] names, string[] values, string def, bool raw)
    {
        var box = new DarkCombo { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(260) };
        box.Items.AddRange(names);
        box.SelectedIndexChanged += (_, _) =>
        {
            if (loading) return;
            string v = values[box.SelectedIndex];
            // raw picks Set, otherwise SetStr, for the same string value.
            Write(t => { if (raw) t.Set(key, v); else t.SetStr(key, v); });
        };
        choices[key] = (box, values, def);
        return Row(label, box);
    }

    /// <summary>
    /// Every control's handler comes through here with a one-key edit. The running check is taken
    /// first and only changes the wording of the status. Any exception from creating, editing or
    /// saving the Toml is shown in status instead of being thrown.
    /// </summary>
    private void Write(Action<Toml> edit)
    {
        try
        {
            bool running = Dlss5.GameRunning();
            var t = new Toml();
            edit(t);
            t.Save();
            status.Text = running ? "The game is running: changes apply at the next start." : "Saved.";
        }
        catch (Exception e) { status.Text = "Could not save ufc3.toml: " + e.Message; }
    }

    public void OnShown()
    {
        loading = true;
        var t = new Toml();
        // Keys missing from the file get the default stored in each box's Tag.
        foreach (var (key, cb) in checks) cb.Checked = t.GetBool(key, (bool)cb.Tag);
        // Stored values outside 1..4 are clamped: 0 shows 1x and 7 shows 4x.
        scale.SelectedIndex = Math.Clamp(t.GetInt("resolution_scale", 1), 1, 4) - 1;
        // Only vulkan, in any letter case, selects index 1; any other stored value shows Direct3D
        // 12.
        backend.SelectedIndex = t.GetStr("gpu_backend", "vulkan").Equals("vulkan", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        bool native = NativeRenderer.Available;
        renderer.Enabled = native && !buildingCache;
        // When no native renderer is available, the combo shows Emulated whatever the file says,
        // and it stays disabled.
        renderer.SelectedIndex = native && t.GetStr("ufc3_renderer", "native").Equals("native", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        if (!buildingCache)
            rendererHint.Text = native
                ? "Native draws the game directly with Direct3D 12 (ignores Graphics backend). Picking it builds a shader cache from your game files once. If it can't start, the game restarts on Emulated. Not used in DLSS 5 runs."
                : "This build has no native renderer.";
        LoadGpus(t);
        foreach (var (key, (box, values, def)) in choices)
        {
            // A stored value not in the list falls back to the default. For example, ufc3_cut_rate
            // = 3.0 isn't a gloved value, so "Slightly more" (1.5) is shown.
            int idx = Array.IndexOf(values, t.GetStr(key, def));
            box.SelectedIndex = idx >= 0 ? idx : Array.IndexOf(values, def);
        }
        bool pack = ModPack.MarkerPresent;
        foreach (var c in packOnly) c.Enabled = pack;
        packHint.Text = pack
            ? "Mod pack installed: bare knuckle (R3 on Select Fighter), the attire picker (L3) and Blood and Guts are on."
            : "Needs the mod pack (Mod Pack tab): without it the game plays stock, with stock cuts and blood, and no bare knuckle or attire picker.";
        // Assigning a Value outside Minimum..Maximum would throw, so the stored cap is clamped to
        // the same 0..4096 range.
        cap.Value = Math.Clamp(t.GetInt("ufc3_roster_cap", 1024), 0, 4096);
        status.Text = File.Exists(Paths.Toml) ? "" : "ufc3.toml does not exist yet: it is created when you change something here.";
        // Cleared last, after every control holds its stored value, so changes the user makes from
        // here on are written.
        loading = false;
    }
}
