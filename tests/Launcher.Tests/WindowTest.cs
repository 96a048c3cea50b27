using UFC3Launcher;
using UFC3Launcher.Tabs;

namespace Launcher.Tests;

/// <summary>
/// The launcher's own window, run in this process. Its play folder is this test build's folder
/// (it holds the launcher's build output), so each test starts from a clean one and leaves it so.
/// </summary>
[Collection("window")]
public abstract class WindowTest : IDisposable
{
    protected static string Root => Paths.Root;
    private protected MainForm? Form;

    static readonly string[] State =
    [
        "ufc3.toml", "launcher.json", "version.txt", "ReShade.ini", "assets", "userdata", "mods", "dlss5",
        "update-backups", "update-download", "launcher-native.log", "ufc3-stand-in.log", "shader_cache.bin",
        "shader_cache_linked.bin", "shader_cache.stamp",
    ];

    protected WindowTest()
    {
        // The update check at start goes nowhere: nothing listens on the discard port.
        Environment.SetEnvironmentVariable("UFC3_RELEASES_API", "http://127.0.0.1:9/latest");
        Clean();
    }

    static void Clean()
    {
        foreach (var name in State)
        {
            var p = Path.Combine(Root, name);
            if (Directory.Exists(p)) Directory.Delete(p, true);
            else if (File.Exists(p)) File.Delete(p);
        }
    }

    /// <summary>Opens the main window and lets it show its first page.</summary>
    private protected MainForm Open()
    {
        Form = new MainForm();
        Form.Show();
        Pump();
        return Form;
    }

    /// <summary>Shows the tab of that type and returns it.</summary>
    protected T Show<T>() where T : ILauncherTab
    {
        var form = Form ?? Open();
        var i = form.Tabs.ToList().FindIndex(t => t is T);
        form.Nav.SelectedIndex = i;
        Pump();
        return (T)form.Tabs[i];
    }

    /// <summary>Runs the window's messages for a while, so that events and timers land.</summary>
    protected static void Pump(int ms = 300)
    {
        var until = DateTime.Now.AddMilliseconds(ms);
        do
        {
            Application.DoEvents();
            Thread.Sleep(10);
        } while (DateTime.Now < until);
    }

    /// <summary>Pumps until the condition holds (at most the time given).</summary>
    protected static bool Until(Func<bool> done, int ms = 20_000)
    {
        var until = DateTime.Now.AddMilliseconds(ms);
        while (!done() && DateTime.Now < until) Pump(50);
        return done();
    }

    /// <summary>The first control of that type under the tab's view whose text is text.</summary>
    protected static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().First(c => c.Text == text);

    protected static IEnumerable<Control> All(Control c)
    {
        foreach (Control k in c.Controls)
        {
            yield return k;
            foreach (var d in All(k)) yield return d;
        }
    }

    /// <summary>Answers the next box the launcher shows by pressing the button with that result.</summary>
    protected static void Answer(DialogResult result)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            var button = box == null ? null : All(box).OfType<Button>().FirstOrDefault(b => b.DialogResult == result);
            if (button == null) return;
            timer.Dispose();
            button.PerformClick();
        };
        timer.Start();
    }

    protected static string Read(string rel) => File.ReadAllText(Path.Combine(Root, rel));

    protected static string Write(string rel, string text)
    {
        var p = Path.Combine(Root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
        return p;
    }

    public void Dispose()
    {
        Form?.Dispose();
        Pump(100);
        Clean();
    }
}
