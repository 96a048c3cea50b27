/*
 * Tests the launcher's --update job and the update parts of its window against
 * releases-server.exe, a local process that serves a folder's zips as release v1.2.0.
 * ReleasesServer starts it on a port and blocks until it reports that it is listening. Serve finds
 * a free port with FreePort and passes back the UFC3_RELEASES_API setting that points at that
 * server. Zip builds release archives under a single top folder, and Sha gives the digest that
 * --sha takes for a local zip. Tests check the exit code, the play folder's files,
 * update-backups/cli-log.txt or the window's labels.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using UFC3Launcher.Tabs;

namespace Launcher.Tests;

/// <summary>releases-server.exe serving the files of a folder as release v1.2.0, ended on Dispose.</summary>
sealed class ReleasesServer : IDisposable
{
    /// <summary>
    /// The server process, which Dispose kills and waits for.
    /// </summary>
    readonly Process p;

    public ReleasesServer(string exe, string dir, int port)
    {
        // The folder, port and tag are passed as arguments; standard output is redirected so the
        // constructor can read the first line.
        p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"{dir}\" {port} v1.2.0")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Reading the first line blocks until the server says it is listening, so no request is
        // sent before it has bound its port.
        Assert.StartsWith("listening on", p.StandardOutput.ReadLine());
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port; the listener is stopped at once so the
        // server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kills the server and waits for it to exit, so the process is gone before the next test.
        p.Kill();
        p.WaitForExit();
        p.Dispose();
    }
}

/// <summary>The updater's command-line jobs, against releases-server.exe where they ask for the latest release.</summary>
public class UpdaterTests
{
    const string Tag = "v1.2.0";

    /// <summary>The stand-in server on a free port serving play's release/ folder, and the setting that points at it.</summary>
    static ReleasesServer Serve(PlayFolder play, out Dictionary<string, string> env)
    {
        var port = ReleasesServer.FreePort();
        // Points the launcher's release lookup at the local server, only for runs given this env.
        env = new() { ["UFC3_RELEASES_API"] = $"http://127.0.0.1:{port}/repos/melraren/UFC3ReX/releases/latest" };
        return new ReleasesServer(play["releases-server.exe"], play["release"], port);
    }

    /// <summary>Writes dir/NAME.zip holding these files under its top folder NAME, as a release has them.</summary>
    internal static string Zip(string dir, string name, params (string Rel, byte[] Data)[] files)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (rel, data) in files)
        {
            // Each entry sits under name/, for example UFC3-Recomp-1.2.0/ufc3.exe.
            using var s = zip.CreateEntry(name + "/" + rel).Open();
            s.Write(data, 0, data.Length);
        }
        return path;
    }

    static string GameZip(string dir, params (string Rel, byte[] Data)[] files) => Zip(dir, "UFC3-Recomp-1.2.0", files);

    internal static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>
    /// Lowercase hex SHA-256 of the whole zip, the form that --sha is given in.
    /// </summary>
    static string Sha(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();

    /// <summary>
    /// The updater's log, kept under update-backups.
    /// </summary>
    static string Log(PlayFolder play) => File.ReadAllText(play["update-backups/cli-log.txt"]);

    [Fact]
    public void CheckOnlyReportsTheUpdateAndChangesNothing()
    {
        using var play = new PlayFolder();
        play.Write("ufc3.exe", "old");
        GameZip(play["release"], ("ufc3.exe", B("new")));
        using var server = Serve(play, out var env);

        // --check-only logs the latest tag and that an update exists, while ufc3.exe keeps its old
        // text.
        Assert.Equal(0, play.Run(new[] { "--update", "--check-only" }, env));
        Assert.Contains("latest v1.2.0", Log(play));
        Assert.Contains("Update available v1.2.0", Log(play));
        Assert.Equal("old", File.ReadAllText(play["ufc3.exe"]));
    }

    [Fact]
    public void UpdateReplacesOnlyProgramFilesAndAsksForARestart()
    {
        using var play = new PlayFolder();
        play.Write("ufc3.exe", "old");
        play.Write("ufc3.toml", "mine");
        // The launcher with one byte more: the same file version, so it is replaced.
        var launcher = File.ReadAllBytes(play["UFC3 Launcher.exe"]).Concat(new byte[] { 0 }).ToArray();
        // ufc3.toml is in the zip too, yet the test expects the local "mine" to stay.
        GameZip(play["release"], ("ufc3.exe", B("new")), ("ufc3.toml", B("theirs")), ("UFC3 Launcher.exe", launcher));
        using var server = Serve(play, out var env);

        Assert.Equal(0, play.Run(new[] { "--update" }, env));
        Assert.Contains("downloaded + SHA-256 ok", Log(play));
        Assert.Contains("launcher replaced: restart needed", Log(play));
        Assert.Equal("new", File.ReadAllText(play["ufc3.exe"]));
        Assert.Equal(launcher, File.ReadAllBytes(play["UFC3 Launcher.exe"]));
        Assert.Equal("mine", File.ReadAllText(play["ufc3.toml"]));
        // The replaced ufc3.exe is backed up somewhere under update-backups with its old text.
        Assert.Equal("old", File.ReadAllText(Directory.GetFiles(play["update-backups"], "ufc3.exe", SearchOption.AllDirectories).Single()));
        // version.txt gets the tag without its leading v.
        Assert.Equal("1.2.0", File.ReadAllText(play["version.txt"]).Trim());
        // The download folder is removed after a successful update.
        Assert.False(Directory.Exists(play["update-download"]));
    }

    [Fact]
    public void ForceReinstallsTheInstalledVersion()
    {
        using var play = new PlayFolder();
        // The installed version already equals the release's.
        play.Write("version.txt", "1.2.0");
        play.Write("ufc3.exe", "old");
        GameZip(play["release"], ("ufc3.exe", B("new")));
        using var server = Serve(play, out var env);

        // --force reinstalls even though the log says Up to date.
        Assert.Equal(0, play.Run(new[] { "--update", "--force" }, env));
        Assert.Contains("Up to date", Log(play));
        Assert.Equal("new", File.ReadAllText(play["ufc3.exe"]));
    }

    [Fact]
    public void LocalZipIsAppliedWithItsTag()
    {
        using var play = new PlayFolder();
        play.Write("ufc3.exe", "old");
        var zip = GameZip(play["release"], ("ufc3.exe", B("new")));

        Assert.Equal(0, play.Run("--update", "--zip", zip, "--tag", Tag, "--sha", Sha(zip)));
        Assert.Equal("new", File.ReadAllText(play["ufc3.exe"]));
        Assert.Equal("1.2.0", File.ReadAllText(play["version.txt"]).Trim());
    }

    [Fact]
    public void LocalZipWithAWrongShaIsRefused()
    {
        using var play = new PlayFolder();
        play.Write("ufc3.exe", "old");
        var zip = GameZip(play["release"], ("ufc3.exe", B("new")));

        // A digest of 64 zeros does not match the zip, so the job exits 1 and leaves ufc3.exe
        // alone.
        Assert.Equal(1, play.Run("--update", "--zip", zip, "--tag", Tag, "--sha", new string('0', 64)));
        Assert.Contains("SHA-256 mismatch", Log(play));
        Assert.Equal("old", File.ReadAllText(play["ufc3.exe"]));
    }

    [Fact]
    public void AnOlderLauncherInTheZipIsKept()
    {
        using var play = new PlayFolder();
        var mine = File.ReadAllBytes(play["UFC3 Launcher.exe"]);
        // releases-server.exe is a net48 exe of file version 1.0.0.0, older than the launcher's 1.1.10.0.
        var zip = GameZip(play["release"], ("ufc3.exe", B("new")), ("UFC3 Launcher.exe", File.ReadAllBytes(play["releases-server.exe"])));

        Assert.Equal(0, play.Run("--update", "--zip", zip, "--tag", Tag, "--sha", Sha(zip)));
        // The log names both file versions, and the launcher stays the same byte for byte.
        Assert.Contains("kept UFC3 Launcher.exe 1.1.10.0 (release has 1.0.0.0)", Log(play));
        // No restart is asked for when the launcher is not replaced.
        Assert.DoesNotContain("restart needed", Log(play));
        Assert.Equal(mine, File.ReadAllBytes(play["UFC3 Launcher.exe"]));
    }

    [Fact]
    public void AFailureMidwayRestoresTheOldFiles()
    {
        using var play = new PlayFolder();
        play.Write("ufc3.exe", "old");
        // A file where the zip has the folder licenses/, so the second file can't be written.
        play.Write("licenses", "not a folder");
        var zip = GameZip(play["release"], ("ufc3.exe", B("new")), ("licenses/LICENSE.txt", B("text")));

        Assert.Equal(1, play.Run("--update", "--zip", zip, "--tag", Tag, "--sha", Sha(zip)));
        // ufc3.exe, already replaced, is put back, and no version.txt is written.
        Assert.Contains("(old files restored)", Log(play));
        Assert.Equal("old", File.ReadAllText(play["ufc3.exe"]));
        Assert.False(File.Exists(play["version.txt"]));
    }
}

/// <summary>The Play tab's update check and Update, and the DLSS 5 tab's Download add-on, against releases-server.exe.</summary>
public class UpdateWindowTests : WindowTest, IDisposable
{
    /// <summary>
    /// A new temp folder for each test, with eight hex digits of a GUID in its name, so tests don't
    /// share release zips.
    /// </summary>
    readonly string release = Path.Combine(Path.GetTempPath(), "ufc3-release-" + Guid.NewGuid().ToString("N")[..8]);
    /// <summary>
    /// The build folder's ufc3.exe as it was before the test, or null if there was none; Dispose
    /// writes it back or deletes the test's copy.
    /// </summary>
    readonly byte[]? game = File.Exists(Path.Combine(Root, "ufc3.exe")) ? File.ReadAllBytes(Path.Combine(Root, "ufc3.exe")) : null;
    ReleasesServer? server;

    /// <summary>
    /// Started on the base class's ReleasesPort, serving this test's release folder.
    /// </summary>
    void Serve() => server = new ReleasesServer(Path.Combine(Root, "releases-server.exe"), release, ReleasesPort);

    /// <summary>
    /// True when any control of type T under view has text containing the given text, so labels
    /// with more text still match.
    /// </summary>
    static bool Shows<T>(Control view, string text) where T : Control => All(view).OfType<T>().Any(c => c.Text.Contains(text));

    [Fact]
    public void CheckAtStartNamesTheUpdateInTheTitle()
    {
        Write("ufc3.exe", "old");
        UpdaterTests.Zip(release, "UFC3-Recomp-1.2.0", ("ufc3.exe", UpdaterTests.B("new")));
        Serve();
        var form = Open();
        // The title changes only after the start-up check has answered, so the test polls for it.
        Assert.True(Until(() => form.Text.Contains("(update available: v1.2.0, see Play)")));
    }

    [Fact]
    public void CheckNowThenUpdateReplacesTheGame()
    {
        Write("ufc3.exe", "old");
        // CheckForUpdates is off in launcher.json, so the check is started by the button below.
        Write("launcher.json", "{ \"CheckForUpdates\": false }");
        UpdaterTests.Zip(release, "UFC3-Recomp-1.2.0", ("ufc3.exe", UpdaterTests.B("new")));
        Serve();
        var tab = Show<PlayTab>();
        Find<FlatButton>(tab.View, "Check for updates now").PerformClick();
        // The label names the release tag and the installed launcher version.
        Assert.True(Until(() => Shows<Label>(tab.View, "Update available: v1.2.0 (you have v1.1.10)")));

        // The OK answer is set before Update is clicked, for the dialog that the click brings up.
        Answer(DialogResult.OK);
        Find<FlatButton>(tab.View, "Update").PerformClick();
        // The release holds only ufc3.exe, hence 1 files.
        Assert.True(Until(() => Shows<Label>(tab.View, "Updated to v1.2.0: 1 files")));
        Assert.Equal("new", Read("ufc3.exe"));
        Assert.Equal("1.2.0", Read("version.txt").Trim());
    }

    [Fact]
    public void DownloadAddonInstallsItsDlss5Folder()
    {
        // The add-on zip's entries sit under dlss5/, so they land in the play folder's dlss5
        // folder.
        UpdaterTests.Zip(release, "UFC3-DLSS5-Addon-1.2.0", ("dlss5/align-dlss5-panel.ps1", UpdaterTests.B("# align")),
            ("dlss5/templates/ReShadePreset.ini", UpdaterTests.B("[preset]")));
        Serve();
        var tab = Show<Dlss5Tab>();
        Find<FlatButton>(tab.View, "Download add-on").PerformClick();
        Assert.True(Until(() => Shows<TextBox>(tab.View, "DLSS 5 add-on installed")));
        Assert.Equal("# align", Read("dlss5/align-dlss5-panel.ps1"));
        Assert.Equal("[preset]", Read("dlss5/templates/ReShadePreset.ini"));
        // As with the game update, the download folder is gone afterwards.
        Assert.False(Directory.Exists(Path.Combine(Root, "update-download")));
    }

    /// <summary>
    /// Hides WindowTest's Dispose: it stops the server first, then runs the base clean-up, then
    /// restores ufc3.exe and deletes the release folder.
    /// </summary>
    public new void Dispose()
    {
        server?.Dispose();
        base.Dispose();
        // The build folder is every window test's play folder: its game stand-in goes back as it was.
        var exe = Path.Combine(Root, "ufc3.exe");
        if (game != null) File.WriteAllBytes(exe, game);
        else File.Delete(exe);
        // Deletes the temp release folder and everything in it.
        Directory.Delete(release, true);
    }
}
