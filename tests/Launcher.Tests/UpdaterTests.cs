using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Launcher.Tests;

/// <summary>The updater's command-line jobs, against releases-server.exe where they ask for the latest release.</summary>
public class UpdaterTests
{
    const string Tag = "v1.2.0";

    /// <summary>releases-server.exe of the play folder serving the files of dir as release Tag on a free port.</summary>
    sealed class Server : IDisposable
    {
        readonly Process p;

        public Dictionary<string, string> Env { get; }

        public Server(PlayFolder play, string dir)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            p = Process.Start(new ProcessStartInfo("mono", $"\"{play["releases-server.exe"]}\" \"{dir}\" {port} {Tag}")
                { UseShellExecute = false, RedirectStandardOutput = true })!;
            Assert.StartsWith("listening on", p.StandardOutput.ReadLine());
            Env = new() { ["UFC3_RELEASES_API"] = $"http://127.0.0.1:{port}/repos/melraren/UFC3ReX/releases/latest" };
        }

        public void Dispose()
        {
            p.Kill();
            p.WaitForExit();
            p.Dispose();
        }
    }

    /// <summary>Writes UFC3-Recomp-1.2.0.zip into dir, these files under its top folder as a release has them.</summary>
    static string GameZip(string dir, params (string Rel, byte[] Data)[] files)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "UFC3-Recomp-1.2.0.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (rel, data) in files)
        {
            using var s = zip.CreateEntry("UFC3-Recomp-1.2.0/" + rel).Open();
            s.Write(data, 0, data.Length);
        }
        return path;
    }

    static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

    static string Sha(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();

    static string Log(PlayFolder play) => File.ReadAllText(play["update-backups/cli-log.txt"]);

    [Fact]
    public void CheckOnlyReportsTheUpdateAndChangesNothing()
    {
        using var play = new PlayFolder();
        play.Write("ufc3.exe", "old");
        GameZip(play["release"], ("ufc3.exe", B("new")));
        using var server = new Server(play, play["release"]);

        Assert.Equal(0, play.Run(new[] { "--update", "--check-only" }, server.Env));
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
        GameZip(play["release"], ("ufc3.exe", B("new")), ("ufc3.toml", B("theirs")), ("UFC3 Launcher.exe", launcher));
        using var server = new Server(play, play["release"]);

        Assert.Equal(0, play.Run(new[] { "--update" }, server.Env));
        Assert.Contains("downloaded + SHA-256 ok", Log(play));
        Assert.Contains("launcher replaced: restart needed", Log(play));
        Assert.Equal("new", File.ReadAllText(play["ufc3.exe"]));
        Assert.Equal(launcher, File.ReadAllBytes(play["UFC3 Launcher.exe"]));
        Assert.Equal("mine", File.ReadAllText(play["ufc3.toml"]));
        Assert.Equal("old", File.ReadAllText(Directory.GetFiles(play["update-backups"], "ufc3.exe", SearchOption.AllDirectories).Single()));
        Assert.Equal("1.2.0", File.ReadAllText(play["version.txt"]).Trim());
        Assert.False(Directory.Exists(play["update-download"]));
    }

    [Fact]
    public void ForceReinstallsTheInstalledVersion()
    {
        using var play = new PlayFolder();
        play.Write("version.txt", "1.2.0");
        play.Write("ufc3.exe", "old");
        GameZip(play["release"], ("ufc3.exe", B("new")));
        using var server = new Server(play, play["release"]);

        Assert.Equal(0, play.Run(new[] { "--update", "--force" }, server.Env));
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
        Assert.Contains("kept UFC3 Launcher.exe 1.1.10.0 (release has 1.0.0.0)", Log(play));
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
        Assert.Contains("(old files restored)", Log(play));
        Assert.Equal("old", File.ReadAllText(play["ufc3.exe"]));
        Assert.False(File.Exists(play["version.txt"]));
    }
}
