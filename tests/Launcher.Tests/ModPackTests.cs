/*
 * Tests mod pack install and uninstall through the launcher's command line, each in a PlayFolder
 * of its own. Pack builds the zip: a modpack.json manifest first, then each named entry holding
 * "from the pack: " and its name. Uninstall is checked after a good install and after one that
 * fails, and bad packs must be refused before anything is written.
 */
using System.IO.Compression;

namespace Launcher.Tests;

public class ModPackTests
{
    static string Pack(string dir, string name, string manifest, params string[] files)
    {
        var zip = Path.Combine(dir, name);
        using var z = ZipFile.Open(zip, ZipArchiveMode.Create);
        using (var w = new StreamWriter(z.CreateEntry("modpack.json").Open())) w.Write(manifest);
        foreach (var f in files)
            using (var w = new StreamWriter(z.CreateEntry(f).Open())) w.Write("from the pack: " + f);
        return zip;
    }

    [Fact]
    public void InstallBacksUpWhatItReplacesAndUninstallPutsItBack()
    {
        using var play = new PlayFolder();
        play.Write("mods/pac/fighter.pac", "the user's own");
        var zip = Pack(play.Root, "pack.zip", "{\"name\":\"Blood\",\"version\":\"2.0\",\"game\":\"UFC3\",\"files\":2}",
            "mods/pac/fighter.pac", "mods/new/extra.bin");

        Assert.Equal(0, play.Run("--modpack-install", zip));
        Assert.Equal("from the pack: mods/pac/fighter.pac", File.ReadAllText(play["mods/pac/fighter.pac"]));
        Assert.Equal("the user's own", File.ReadAllText(play["mods/.modpack-backup/pac/fighter.pac"]));
        // The install record must carry a "backed" entry for the file it set aside.
        Assert.Contains("\"backed\"", File.ReadAllText(play["mods/modpack-installed.json"]));

        Assert.Equal(0, play.Run("--modpack-uninstall", "x"));
        Assert.Equal("the user's own", File.ReadAllText(play["mods/pac/fighter.pac"]));
        Assert.False(Directory.Exists(play["mods/new"]));             // emptied folders go too
        Assert.False(File.Exists(play["mods/modpack-installed.json"]));
        // The 2 counts both pack files, the replaced one and the new one.
        Assert.Contains("Uninstalled \"Blood\": 2 files removed.", File.ReadAllText(play["modpack-cli-log.txt"]));
    }

    [Fact]
    public void UninstallPutsBackWhatAFailedInstallMovedAside()
    {
        using var play = new PlayFolder();
        play.Write("mods/pac/fighter.pac", "the user's own");
        var zip = Pack(play.Root, "pack.zip", "{\"name\":\"Blood\",\"game\":\"UFC3\"}", "mods/pac/fighter.pac");
        // damage the entry's data: a deflate block of the reserved type
        var bytes = File.ReadAllBytes(zip);
        var name = System.Text.Encoding.ASCII.GetBytes("mods/pac/fighter.pac");
        var at = bytes.AsSpan().IndexOf(name);
        // IndexOf finds the name first in its local header, where the two bytes just before it
        // give the extra field's length; name plus that length lands on the entry's first data
        // byte. 0xFF there sets deflate's final-block bit and block type 3, which no reader
        // accepts, so reading the entry fails.
        bytes[at + name.Length + BitConverter.ToUInt16(bytes, at - 2)] = 0xFF;
        File.WriteAllBytes(zip, bytes);

        Assert.Equal(1, play.Run("--modpack-install", zip));
        // Even after the failed install, uninstall must succeed and restore the user's file.
        Assert.Equal(0, play.Run("--modpack-uninstall", "x"));
        Assert.Equal("the user's own", File.ReadAllText(play["mods/pac/fighter.pac"]));
    }

    [Theory]
    [InlineData("{\"name\":\"X\",\"game\":\"UFC4\"}", "mods/a.bin", "not UFC 3")]
    [InlineData("{\"name\":\"X\",\"game\":\"UFC3\"}", "mods/../escape.bin", "Unsafe path")]
    [InlineData("{\"name\":\"X\",\"game\":\"UFC3\",\"files\":3}", "mods/a.bin", "incomplete or damaged")]
    public void ABadPackIsRefusedAndWritesNothing(string manifest, string entry, string why)
    {
        using var play = new PlayFolder();
        var zip = Pack(play.Root, "bad.zip", manifest, entry);
        Assert.Equal(1, play.Run("--modpack-install", zip));
        Assert.Contains(why, File.ReadAllText(play["modpack-cli-log.txt"]));
        // Refusal comes before any write: not even the mods folder is made.
        Assert.False(Directory.Exists(play["mods"]));
    }
}
