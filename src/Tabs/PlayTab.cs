/*
 * Builds the launcher's Play tab as one column of controls. OnShown restores the control state
 * from Config, and each checkbox writes its value back to Config when it changes. Launch picks one
 * of three start paths: Dlss5.PlayFrom, the NativeRenderer path (which first builds a shader cache
 * when ShaderCache.Current is false), or starting Paths.GameExe directly and exiting.
 * CheckForUpdates keeps the fetched release in latest and shows the update row, and RunUpdate
 * later downloads and applies that same release. The loading, updating and buildingCache flags
 * link these paths: they silence the checkbox handlers during a restore and keep Play disabled
 * while long work runs.
 */
using System.Diagnostics;

namespace UFC3Launcher.Tabs;

/// <summary>Play tab: play button, DLSS 5 checkbox, and inline self-updates.
/// Play swaps to the DLSS 5 flavor (same exe) when the box is checked and
/// DLSS 5 is set up. Update checks fire at startup (or manually) and run only on click.</summary>
public class PlayTab : ILauncherTab
{
    private readonly Panel root;
    private readonly Button play;
    private readonly CheckBox dlss;
    private readonly Label dlssHint, info, header;

    private readonly FlowLayoutPanel updRow;
    private readonly Label updText;
    private readonly Button updBtn;
    private readonly ProgressBar updBar;
    private readonly Label updInfo;
    private readonly CheckBox checkUpd;
    /// <summary>
    /// Holds the last release fetched, whether or not it is newer. It stays null until a check
    /// succeeds, and both the Update and "What's new" buttons read it.
    /// </summary>
    private Updater.Release? latest;
    /// <summary>
    /// loading is true only while OnShown assigns the checkboxes, so their handlers don't save the
    /// values back. updating and buildingCache keep OnShown from re-enabling Play during that work.
    /// </summary>
    private bool loading, updating, buildingCache;

    /// <summary>Raised on the UI thread when a release turns out to be newer.</summary>
    public event Action<Updater.Release>? UpdateFound;
    /// <summary>Raised after an update was applied; shell reloads dependent tabs.</summary>
    public event Action? Updated;

    public string Title => "Play";
    public Control View => root;

    public PlayTab()
    {
        root = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };

        header = Ui.Text("", wrapTo: 560);
        play = new FlatButton { Kind = BtnKind.Play, Text = "Play", Width = Theme.S(320), Height = Theme.S(82), Margin = new Padding(-Theme.S(7), Theme.S(6), 0, Theme.S(8)) };
        play.Click += (_, _) => Launch();
        dlss = new DarkCheck { Text = "Start with DLSS 5", AutoSize = true };
        dlss.CheckedChanged += (_, _) =>
        {
            // Each change loads a fresh Config, sets one field and saves it, so the other stored
            // settings keep their loaded values.
            if (loading) return;
            var cfg = Config.Load();
            cfg.PlayWithDlss5 = dlss.Checked;
            cfg.Save();
            UpdatePlayText();
        };
        dlssHint = Ui.Text("", wrapTo: 560);
        info = Ui.Text("", wrapTo: 560);

        // Hidden until CheckForUpdates finds a newer release, or until PreviewUpdate runs.
        updRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Theme.S(8), 0, 0), Visible = false };
        updText = Ui.Text("", bold: true, wrapTo: 330);
        updBtn = Ui.Primary(Ui.AutoBtn("Update", async (_, _) => await RunUpdate()));
        updText.ForeColor = Theme.AccentText;
        updText.Margin = new Padding(0, Theme.S(13), Theme.S(10), 0);
        updRow.Controls.AddRange(new Control[] {
            updText, updBtn,
            Ui.AutoBtn("What's new", (_, _) => OpenUrl(latest?.Page ?? "https://updates.example/ufc3rex/releases/latest")),
        });
        // A Maximum of 1000 lets RunUpdate map a download fraction to tenths of a percent, so 0.42
        // becomes 420.
        updBar = new AccentBar { Width = Theme.S(540), Height = Theme.S(14), Maximum = 1000, Visible = false };
        updInfo = Ui.Text("", wrapTo: 560);
        checkUpd = new DarkCheck { Text = "Check for updates when the launcher starts", AutoSize = true };

        var stack = Ui.Column();
        header.Text = $"Undisputed Ultimate Edition   v{AppVersion.Installed}  (launcher {AppVersion.Launcher})";
        stack.Controls.Add(header);
        stack.Controls.Add(play);
        stack.Controls.Add(dlss);
        stack.Controls.Add(dlssHint);
        stack.Controls.Add(info);
        stack.Controls.Add(updRow);
        stack.Controls.Add(updBar);
        stack.Controls.Add(updInfo);
        stack.Controls.Add(Ui.Head("Updates"));
        stack.Controls.Add(checkUpd);
        checkUpd.CheckedChanged += (_, _) =>
        {
            if (loading) return;
            var cfg = Config.Load();
            cfg.CheckForUpdates = checkUpd.Checked;
            cfg.Save();
        };
        stack.Controls.Add(Ui.AutoBtn("Check for updates now", async (_, _) => await CheckForUpdates(manual: true)));
        stack.Controls.Add(Ui.Text("Normal Play uses your settings in ufc3.toml (F4 in game). DLSS 5 runs use the same exe, settings and saves, with Vulkan and the DLSS 5 resolution scale for that run only.", wrapTo: 560));
        root.Controls.Add(stack);

        root.Controls.Add(new PlayBanner());
    }

    /// <summary>Shows the update box with a sample new version in progress.</summary>
    internal void PreviewUpdate()
    {
        // Fills the box with fixed sample text and a bar value and leaves latest alone, so the
        // Update button still acts on the real fetched release, if any.
        updText.Text = "Update available: v9.9 (you have v" + AppVersion.Installed + ")";
        updRow.Visible = true;
        updBar.Visible = true;
        updBar.Value = 420;
        updInfo.Text = "Downloading UFC3-Recomp-v9.9.zip...";
    }

    public void OnShown()
    {
        loading = true;
        var cfg = Config.Load();
        dlss.Checked = cfg.PlayWithDlss5;
        checkUpd.Checked = cfg.CheckForUpdates;
        loading = false;
        // The checkbox can stay ticked while disabled, but UseDlss5 also requires Dlss5.IsSetUp,
        // so Play then still takes the normal path.
        dlss.Enabled = Dlss5.IsSetUp;
        dlssHint.Text = Dlss5.IsSetUp
            ? "4K at 60 fps with NVIDIA DLSS 5. Its look is set in the DLSS 5 tab. In game: F9 = DLSS 5 on/off."
            : "DLSS 5 is not set up yet: see the DLSS 5 tab.";
        play.Enabled = Paths.IsInstalled && Paths.AssetsReady && !updating && !buildingCache;
        // While the shader cache builds, info keeps its progress message instead of being replaced
        // here.
        if (!buildingCache)
            info.Text = Paths.IsInstalled
                ? (Paths.AssetsReady ? "" : "The game files are not set up yet. Open the Setup tab and choose your UFC Undisputed 3 .iso.")
                : "ufc3.exe is not next to this launcher. Put the launcher in the play folder.";
        UpdatePlayText();
    }

    /// <summary>
    /// The label follows the stored setting through UseDlss5, not the checkbox directly, so an
    /// unusable DLSS 5 choice still reads "Play".
    /// </summary>
    private void UpdatePlayText() => play.Text = UseDlss5 ? "Play (DLSS 5)" : "Play";

    /// <summary>Normal Play unless the DLSS 5 checkbox is ticked.</summary>
    private static bool UseDlss5 => Config.Load().PlayWithDlss5 && Dlss5.IsSetUp;

    /// <summary>Manual checks show progress and results; the startup check stays quiet unless
    /// an update exists (then the tab shows the inline Update row). Notifies shell via UpdateFound.</summary>
    public async Task CheckForUpdates(bool manual)
    {
        // No check while an update runs, so the row and latest aren't rewritten mid-update.
        if (updating) return;
        if (manual) updInfo.Text = "Checking...";
        try
        {
            latest = await Updater.FetchLatest();
            if (latest.IsNewer)
            {
                updText.Text = $"Update available: v{latest.Version} (you have v{AppVersion.Installed})";
                updRow.Visible = true;
                updInfo.Text = latest.Game == null
                    ? "This release has no game zip; use \"What's new\"."
                    : "";
                // A newer release without a game zip still shows the row, but with Update disabled
                // and a pointer to "What's new".
                updBtn.Enabled = latest.Game != null;
                UpdateFound?.Invoke(latest);
            }
            else if (manual)
                updInfo.Text = $"Up to date (v{AppVersion.Installed}; latest release v{latest.Version}).";
        }
        catch (Exception ex)
        {
            // Startup check failures are swallowed with no message; only manual checks report the
            // error.
            if (manual) updInfo.Text = "Could not check for updates: " + ex.Message;
        }
    }

    private async Task RunUpdate()
    {
        // Copied into a local so that every later step, across the awaits, uses the same release
        // even if latest is reassigned.
        var rel = latest;
        if (rel?.Game == null) return;
        if (Updater.GameRunning())
        {
            updInfo.Text = "Close the game first.";
            return;
        }

        // The size is divided by 1048576 and printed with no decimals, so a Size of 52428800 shows
        // as "50 MB". Anything but OK leaves all state untouched.
        if (DarkBox.Show(
                $"Download v{rel.Version} ({rel.Game.Size / 1048576.0:0} MB) and replace the changed program files?\n\n" +
                "Your settings (ufc3.toml), saves, mods and game files are not touched. Replaced files are kept in update-backups.",
                "Update", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;

        updating = true;
        // Both buttons are disabled first, so neither a second update nor a launch can start while
        // files are replaced.
        updBtn.Enabled = play.Enabled = false;
        updBar.Visible = true;
        updBar.Value = 0;
        try
        {
            updInfo.Text = "Downloading " + rel.Game.Name + "...";
            // The Progress<double> is created on the UI thread, so its callback can set the bar.
            // The fraction is clamped, so 1.3 would still give 1000.
            string zip = await Updater.Download(rel.Game, new Progress<double>(f => updBar.Value = (int)Math.Clamp(f * 1000, 0, 1000)), CancellationToken.None);
            updInfo.Text = "SHA-256 ok. Replacing files...";
            // Apply runs on the thread pool so the window keeps painting during the file
            // replacement.
            var res = await Task.Run(() => Updater.Apply(zip, rel.Tag));
            Updater.CleanDownloads();
            updRow.Visible = false;

            // A non-null RestartExe means the launcher itself was replaced. The new build is
            // started with "--updated", and this process exits without running the lines below.
            if (res.RestartExe != null)
            {
                // This exe was a new build: start it, then close
                Process.Start(new ProcessStartInfo(res.RestartExe, "--updated") { WorkingDirectory = Paths.Root, UseShellExecute = false });
                Application.Exit();
                return;
            }
            // Shows the last line of the apply log if it has one, otherwise a generic "Updated to"
            // line.
            updInfo.Text = res.Log.LastOrDefault() ?? "Updated to v" + rel.Version + ".";
            // The header is rebuilt from AppVersion.Installed so it reflects the version after the
            // apply.
            header.Text = "Undisputed Ultimate Edition   v" + AppVersion.Installed + "  (launcher " + AppVersion.Launcher + ")";
            Updated?.Invoke();
        }
        catch (Exception ex)
        {
            updInfo.Text = "Update failed: " + ex.Message;
            // Re-enabling Update allows a retry with the same release still held in latest.
            updBtn.Enabled = true;
        }
        finally
        {
            updating = false;
            updBar.Visible = false;
            // Runs after both success and failure. It clears the update state and restores Play
            // from the install checks alone.
            play.Enabled = Paths.IsInstalled && Paths.AssetsReady;
        }
    }

    private static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Because this is async void, any exception is caught here, since no caller can observe it.
    /// </summary>
    private async void Launch()
    {
        try
        {
            if (Dlss5.GameRunning())
            {
                info.Text = "The game is already running.";
                return;
            }
            if (UseDlss5)
            {
                // The DLSS 5 path leaves the launcher open and hands off to Dlss5.PlayFrom with
                // the current config.
                Dlss5.PlayFrom(root, Config.Load());
                return;
            }
            if (NativeRenderer.Selected)
            {
                if (!ShaderCache.Current)
                {
                    // Setting buildingCache stops OnShown from re-enabling Play or overwriting the
                    // progress text while the build runs.
                    buildingCache = true;
                    play.Enabled = false;
                    info.Text = "Building the native renderer's shader cache from your game files. This only happens once...";
                    string? error;
                    // The finally block clears the flag even if PrepareCache throws. The exception
                    // then reaches the outer catch, which shows it in info.
                    try { error = await Task.Run(NativeRenderer.PrepareCache); }
                    finally { buildingCache = false; }
                    info.Text = "";
                    // A non-null error means the cache could not be built. The user is warned, the
                    // emulated renderer is started instead, and the launcher exits.
                    if (error != null)
                    {
                        DarkBox.Show(NativeRenderer.FallbackText(error), "Undisputed Launcher",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        NativeRenderer.LaunchEmulated();
                        Application.Exit();
                        return;
                    }
                }
                NativeRenderer.PlayFrom(root);
                return;
            }
            // The plain path starts the exe with Paths.Root as its working directory and then
            // closes the launcher.
            Process.Start(new ProcessStartInfo(Paths.GameExe) { WorkingDirectory = Paths.Root, UseShellExecute = false });
            Application.Exit();
        }
        catch (Exception ex)
        {
            info.Text = "Could not start the game: " + ex.Message;
            // Re-enables Play after a failed start, unless an update is still running.
            play.Enabled = Paths.IsInstalled && Paths.AssetsReady && !updating;
        }
    }
}
