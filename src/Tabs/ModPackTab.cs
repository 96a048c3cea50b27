/*
 * Lets the user choose a mod pack zip, by dialog or drag and drop, inspect it, and then install or
 * uninstall it. Pick keeps the zip path only when inspection succeeds. OnShown recomputes every
 * button from the installed record, the chosen zip and the busy flag. Install and Uninstall refuse
 * to start while the game runs and hand their work to Run, which executes it on a worker thread.
 * Progress carries the progress reports back to the UI thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace UFC3Launcher.Tabs;

/// <summary>Installs a mod pack zip, replacing the previous pack; Uninstall puts the game back.</summary>
public class ModPackTab : ILauncherTab
{
    public string Title => "Mod Pack";
    public Control View => col;

    private readonly FlowLayoutPanel col = Ui.Column();
    private readonly Button install;
    private readonly Button uninstall;
    private readonly Button choose;
    private readonly Label installed = Ui.Text("", wrapTo: 560);
    private readonly Label picked = Ui.Text("", wrapTo: 560);
    private readonly Label status = Ui.Text("", wrapTo: 560);
    private readonly ProgressBar bar = new AccentBar { Width = Theme.S(540), Height = Theme.S(16), Visible = false };

    private string? zip;
    /// <summary>
    /// True while an install or uninstall runs; OnShown disables all three buttons while it is set.
    /// </summary>
    private bool busy;

    public ModPackTab()
    {
        col.Controls.Add(Ui.Head("Mod pack"));
        col.Controls.Add(Ui.Text(
            "Download the mod pack (.zip) from the link you were given, then choose it here or drag the zip onto this window. " +
            "Don't unzip it. Installing adds its files to the game's mods folder; Uninstall removes exactly those files again.",
            wrapTo: 560));

        col.Controls.Add(Ui.Head("Installed"));
        col.Controls.Add(installed);
        uninstall = Ui.Btn("Uninstall", (_, _) => Uninstall(), width: 120);
        col.Controls.Add(uninstall);

        col.Controls.Add(Ui.Head("Install a pack"));
        choose = Ui.Btn("Choose mod pack zip...", (_, _) => Choose(), width: 200);
        col.Controls.Add(choose);
        col.Controls.Add(picked);
        install = Ui.Btn("Install", (_, _) => Install(), width: 120);
        col.Controls.Add(install);
        col.Controls.Add(bar);
        col.Controls.Add(status);
        col.Controls.Add(Ui.Btn("Open mods folder", (_, _) => Ui.OpenFolder(Paths.Mods), width: 150));

        col.AllowDrop = true;
        col.DragEnter += (_, e) =>
        {
            // Only file drops are accepted; any other data keeps the default effect, so no drop
            // takes place.
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy;
        };
        col.DragDrop += (_, e) =>
        {
            // When several files are dropped, only the first one is inspected.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0) Pick(files[0]);
        };
    }

    public void OnShown()
    {
        var rec = ModPack.Installed();
        installed.Text = rec == null
            ? "No mod pack installed."
            : $"{rec.Name}  {rec.Version}  ({rec.Files.Count} files, installed {rec.Installed})";
        uninstall.Enabled = rec != null && !busy;
        install.Enabled = zip != null && !busy;
        // The button reads reinstall only when a pack is already installed and a new zip has been
        // chosen.
        install.Text = rec != null && zip != null ? "Reinstall / update" : "Install";
        choose.Enabled = !busy;
    }

    private void Choose()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Choose the mod pack",
            Filter = "Mod pack (*.zip)|*.zip|All files|*.*",
        };
        if (dlg.ShowDialog() == DialogResult.OK) Pick(dlg.FileName);
    }

    private void Pick(string path)
    {
        // Cleared first so that a zip which fails inspection cannot be installed. Warnings from a
        // zip that was read are shown but do not block it.
        zip = null;
        status.Text = "";
        try
        {
            var (man, fileCount, problems) = ModPack.Inspect(path);
            zip = path;
            picked.Text = $"{man.Name}  {man.Version}  ({fileCount} files)\n{man.Description}";
            if (problems.Count > 0) status.Text = string.Join("\n", problems);
        }
        catch (Exception ex)
        {
            picked.Text = "";
            status.Text = ex.Message;
        }
        // Recomputes the button states for the new choice, enabling Install only if the zip was
        // kept.
        OnShown();
    }

    private bool GameOpen()
    {
        if (!Dlss5.GameRunning()) return false;
        status.Text = "The game is running: close it first.";
        return true;
    }

    private async void Install()
    {
        if (zip == null || busy || GameOpen()) return;
        var prev = ModPack.Installed();
        // Replacing an installed pack needs a Yes; any other answer stops before any work starts.
        if (prev != null && DarkBox.Show(
                $"\"{prev.Name}\" is installed. It is removed first and replaced by this pack. Continue?",
                "Undisputed Launcher", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        await Run(() => ModPack.Install(zip, Progress, CancellationToken.None));
    }

    private async void Uninstall()
    {
        if (busy || GameOpen()) return;
        await Run(() => ModPack.Uninstall(Progress));
    }

    private void Progress(string text, double frac)
    {
        // Reports arrive from the worker thread, and BeginInvoke needs the window handle, so
        // reports sent before the handle exists are dropped.
        if (!col.IsHandleCreated) return;
        col.BeginInvoke(new Action(() =>
        {
            // frac is a share of the whole, so 0.375 shows as 37, and values outside 0 to 1 are
            // clamped to the bar's range.
            bar.Value = (int)Math.Clamp(frac * 100, 0, 100);
            status.Text = text;
        }));
    }

    private async Task Run(Func<string> work)
    {
        // busy is set before OnShown so the buttons are disabled for as long as the work runs.
        busy = true;
        bar.Value = 0;
        bar.Visible = true;
        OnShown();
        try
        {
            var msg = await Task.Run(work);
            status.Text = msg;
        }
        catch (Exception ex)
        {
            // After a failure, the status tells the user that Uninstall removes any files already
            // written.
            status.Text = "Failed: " + ex.Message + "\nUninstall removes whatever was already written.";
        }
        // Cleared after either outcome, and then the buttons are recomputed.
        busy = false;
        bar.Visible = false;
        OnShown();
    }
}
