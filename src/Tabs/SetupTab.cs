/*
 * Drives the game-file import and the DLC import from the Setup tab. Each button opens a picker
 * and hands a work function to Run. Run executes it on a worker thread with a progress reporter
 * and a cancellation token, and shows the string it returns as the status. While work runs, all
 * three import buttons are off and Cancel is on; Run's finally block restores them and calls
 * OnShown to refresh the installed state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace UFC3Launcher.Tabs;

/// <summary>
/// Pick a UFC Undisputed 3 disc image; its game files are copied into the assets folder.
/// DLC is optional and can also be added later: Xbox 360 packages are unpacked into the
/// userdata folder.
/// </summary>
public class SetupTab : ILauncherTab
{
    public string Title => "Setup";
    public Control View => col;

    private readonly FlowLayoutPanel col = Ui.Column();
    private readonly Label state = Ui.Text("", true, 560);
    private readonly Label status = Ui.Text("", false, 560);
    /// <summary>
    /// Maximum is 1000, so progress fractions map to tenths of a percent.
    /// </summary>
    private readonly ProgressBar bar = new AccentBar { Width = Theme.S(540), Height = Theme.S(18), Maximum = 1000 };
    private readonly Label current = Ui.Text("", false, 560);
    private readonly Button isoBtn, dlcFolderBtn, dlcFileBtn, cancelBtn;
    /// <summary>
    /// Replaced by Run at each start; Cancel signals whichever source is current, or does nothing
    /// before the first run.
    /// </summary>
    private CancellationTokenSource? cts;

    public SetupTab()
    {
        col.Controls.Add(Ui.Head("Game files"));
        col.Controls.Add(state);
        col.Controls.Add(Ui.Text("Choose your own UFC Undisputed 3 (USA) disc image (.iso). The launcher checks that it is " +
            "the right game, then copies the game files (about 6.5 GB) into the assets folder next to this launcher. This takes " +
            "a few minutes. If you cancel, run it again to continue where it stopped.", false, 560));
        isoBtn = Ui.Primary(Ui.Btn("Choose game ISO...", async (_, _) => await RunIso(), 170));
        col.Controls.Add(isoBtn);

        col.Controls.Add(Ui.Head("DLC (optional)"));
        col.Controls.Add(Ui.Text("Choose a folder or a zip of your Xbox 360 DLC packages. They are unpacked into the userdata " +
            "folder, and the game then lists them as purchased.", false, 560));
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        dlcFolderBtn = Ui.Btn("Choose DLC folder...", async (_, _) => await RunDlcFolder(), 170);
        dlcFileBtn = Ui.Btn("Choose DLC zip/package...", async (_, _) => await RunDlcFile(), 190);
        row.Controls.AddRange([dlcFolderBtn, dlcFileBtn]);
        col.Controls.Add(row);

        cancelBtn = Ui.Btn("Cancel", (_, _) => cts?.Cancel(), 90);
        cancelBtn.Enabled = false;
        col.Controls.Add(bar);
        col.Controls.Add(current);
        col.Controls.Add(cancelBtn);
        col.Controls.Add(status);
    }

    /// <summary>Shows what a copy in progress looks like, without touching any file.</summary>
    internal void PreviewBusy()
    {
        // Mirrors the busy state Run sets, with 420 of 1000 showing as 42%.
        isoBtn.Enabled = dlcFolderBtn.Enabled = dlcFileBtn.Enabled = false;
        cancelBtn.Enabled = true;
        bar.Value = 420;
        current.Text = "42%  pac\\_startup_usa.pac";
        status.Text = "Copying game files...";
    }

    public void OnShown()
    {
        // Paths.AssetsReady decides the wording; Run calls this after each import so the label
        // follows the result.
        state.Text = Paths.AssetsReady
            ? "Installed: the game files are in " + Paths.Assets
            : "Not set up yet. Choose your ISO to begin; Play stays off until this is done.";
    }

    private async Task Run(Func<IProgress<(string msg, double frac)>, CancellationToken, string> work)
    {
        cts = new CancellationTokenSource();
        isoBtn.Enabled = dlcFolderBtn.Enabled = dlcFileBtn.Enabled = false;
        cancelBtn.Enabled = true;
        status.Text = "";
        // Created on the UI thread, so Progress posts each report back there and the callback can
        // touch the controls.
        var prog = new Progress<(string msg, double frac)>(p =>
        {
            // Fractions map onto the 0..1000 bar: 0.42 gives 420 and the text "42%  name". A
            // negative fraction shows the message alone with the bar at 0, and an empty message
            // clears the text.
            bar.Value = (int)Math.Clamp(p.frac * 1000, 0, 1000);
            current.Text = p.msg.Length == 0 ? "" : p.frac < 0 ? p.msg : $"{p.frac * 100:0}%  {p.msg}";
        });
        // The work's return string becomes the status. Cancellation gets its own message, since a
        // rerun continues where the import stopped.
        try { status.Text = await Task.Run(() => work(prog, cts.Token)); }
        catch (OperationCanceledException) { status.Text = "Cancelled. Choose the same file again to continue where it stopped."; }
        catch (Exception e) { status.Text = "Error: " + e.Message; }
        finally
        {
            // Runs on success, cancel or error, so the buttons never stay locked and the bar is
            // reset.
            isoBtn.Enabled = dlcFolderBtn.Enabled = dlcFileBtn.Enabled = true;
            cancelBtn.Enabled = false;
            bar.Value = 0;
            current.Text = "";
            OnShown();
        }
    }

    private Task RunIso()
    {
        using var ofd = new OpenFileDialog { Title = "UFC Undisputed 3 disc image", Filter = "Disc image (*.iso)|*.iso|All files|*.*" };
        // Closing the picker without a file returns at once, so nothing is locked.
        if (ofd.ShowDialog() != DialogResult.OK) return Task.CompletedTask;
        string iso = ofd.FileName;
        return Run((p, ct) =>
        {
            // Both steps share the reporter and token; FinishImport's result is what the status
            // shows.
            Setup.ImportIso(iso, Paths.Assets, p, ct);
            return Setup.FinishImport(Paths.Assets, p, ct);
        });
    }

    private Task RunDlcFolder()
    {
        using var fbd = new FolderBrowserDialog { Description = "Folder with your Xbox 360 DLC packages (or zips of them)" };
        return fbd.ShowDialog() == DialogResult.OK ? RunDlc(fbd.SelectedPath) : Task.CompletedTask;
    }

    private Task RunDlcFile()
    {
        using var ofd = new OpenFileDialog { Title = "DLC zip or package", Filter = "Zip or package|*.zip;*|All files|*.*" };
        return ofd.ShowDialog() == DialogResult.OK ? RunDlc(ofd.FileName) : Task.CompletedTask;
    }

    /// <summary>
    /// Each message from ImportDlc goes on its own line of the status.
    /// </summary>
    private Task RunDlc(string src) => Run((p, ct) => string.Join("\n", Setup.ImportDlc(src, Paths.UserData, p, ct)));
}
