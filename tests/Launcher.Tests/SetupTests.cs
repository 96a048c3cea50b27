/*
 * Builds small Xbox 360 inputs byte by byte, an XDVDFS disc image and single-file STFS packages,
 * and runs the launcher's --setup-iso, --setup-dlc and --shader-cache jobs against them in a fresh
 * PlayFolder. Image lays sectors out from a partition offset. Dir encodes each directory sector as
 * a binary tree, and BE writes the big-endian header fields. Package fills a fixed 0x4000-byte
 * buffer. Each test then checks the exit code, the files written and the lines in
 * setup-cli-log.txt, including that refused inputs leave nothing behind.
 */
using System.IO.Compression;
using System.Text;

namespace Launcher.Tests;

/// <summary>The Setup jobs: game files from a disc image, DLC packages, the shader cache.</summary>
public class SetupTests
{
    /// <summary>
    /// Title id that the game's inputs carry; its hex form 5451087D is also the title folder that
    /// Dlc expects under the user data folder.
    /// </summary>
    const uint Ufc3 = 0x5451087D;

    /// <summary>
    /// 3000 bytes counting 0 to 255 over and over, so a short or shifted copy shows; being longer
    /// than one 2048-byte sector, a.bin spans sectors 36 and 37 of the image.
    /// </summary>
    static readonly byte[] ABin = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();

    /// <summary>
    /// Writes v into b[o..o+3] most significant byte first, the order the XEX and STFS header
    /// fields are read in.
    /// </summary>
    static void BE(byte[] b, int o, uint v)
    {
        b[o] = (byte)(v >> 24);
        b[o + 1] = (byte)(v >> 16);
        b[o + 2] = (byte)(v >> 8);
        b[o + 3] = (byte)v;
    }

    /// <summary>An XDVDFS directory sector; entry i's subtrees are entries 2i+1 and 2i+2.</summary>
    static byte[] Dir(params (string Name, uint Sector, uint Size, byte Attr)[] es)
    {
        // Bytes of the sector that no entry uses stay 0xFF.
        var d = Enumerable.Repeat((byte)0xFF, 2048).ToArray();
        var at = new int[es.Length + 1];
        // at[i] is entry i's byte offset: each entry takes 14 header bytes plus its name, rounded
        // up to a multiple of 4. For z.bin, data and default.xex, 14+5=19 rounds to 20 and 14+4=18
        // rounds to 20, so at = 0, 20, 40.
        for (int i = 0; i < es.Length; i++) at[i + 1] = at[i] + (14 + es[i].Name.Length + 3) / 4 * 4;
        for (int i = 0; i < es.Length; i++)
        {
            int o = at[i];
            // Child links are stored in 4-byte units, with 0 for none: in a three-entry sector,
            // entry 0 points at 20/4 = 5 and 40/4 = 10, while entries 1 and 2 have no children.
            BitConverter.GetBytes((ushort)(2 * i + 1 < es.Length ? at[2 * i + 1] / 4 : 0)).CopyTo(d, o);
            BitConverter.GetBytes((ushort)(2 * i + 2 < es.Length ? at[2 * i + 2] / 4 : 0)).CopyTo(d, o + 2);
            // Sector and size are written in BitConverter's byte order, unlike the header fields
            // that BE writes.
            BitConverter.GetBytes(es[i].Sector).CopyTo(d, o + 4);
            BitConverter.GetBytes(es[i].Size).CopyTo(d, o + 8);
            d[o + 12] = es[i].Attr;
            d[o + 13] = (byte)es[i].Name.Length;
            Encoding.ASCII.GetBytes(es[i].Name).CopyTo(d, o + 14);
        }
        return d;
    }

    /// <summary>A disc image (partition at <paramref name="part"/>): default.xex of <paramref name="title"/>, data/a.bin, z.bin.</summary>
    static string Image(string path, uint title, long part)
    {
        // A 0x40-byte header: the XEX2 magic, big-endian fields, and the title id at 0x3C that the
        // setup job reports on a mismatch.
        var xex = new byte[0x40];
        Encoding.ASCII.GetBytes("XEX2").CopyTo(xex, 0);
        BE(xex, 0x14, 1);
        BE(xex, 0x18, 0x00040006);
        BE(xex, 0x1C, 0x30);
        BE(xex, 0x3C, title);
        using var f = File.Create(path);
        void Put(long sector, byte[] data)
        {
            // Sectors count from the partition start, so the same layout is used at offset 0 and
            // at 0x2080000.
            f.Position = part + sector * 2048;
            f.Write(data, 0, data.Length);
        }
        // The descriptor goes in sector 32: the magic, then the root directory's sector 33 and its
        // size 0x800 = 2048 as little-endian words.
        Put(32, [.. Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA"), 33, 0, 0, 0, 0, 8, 0, 0]);
        // The root holds three entries; data has attribute 0x10 and points at its own directory in
        // sector 35.
        Put(33, Dir(("z.bin", 38, 5, 0), ("data", 35, 2048, 0x10), ("default.xex", 34, 0x40, 0)));
        Put(34, xex);
        Put(35, Dir(("a.bin", 36, (uint)ABin.Length, 0)));
        Put(36, ABin);
        // Sector 37 is not written here, because a.bin's tail fills it.
        Put(38, Encoding.ASCII.GetBytes("hello"));
        return path;
    }

    /// <summary>An STFS package of one file: header to 0x1000, hash table, file table block 0, data block 1.</summary>
    static byte[] Package(uint title, string file, string text)
    {
        // Four 0x1000 blocks: the header, the hash table, the file table at 0x2000 (block 0) and
        // the data at 0x3000 (block 1).
        var p = new byte[0x4000];
        Encoding.ASCII.GetBytes("LIVE").CopyTo(p, 0);
        BE(p, 0x340, 0x1000);
        BE(p, 0x344, 2);
        // Title id, big-endian, which --setup-dlc compares with the game's.
        BE(p, 0x35C, title);
        p[0x379] = 1; //one hash table per tier
        p[0x37C] = 1; //one file table block, block 0
        // The single file table entry: the name at its start, then flags and length, block fields,
        // the parent and the size.
        Encoding.ASCII.GetBytes(file).CopyTo(p, 0x2000);
        p[0x2028] = (byte)(0x40 | file.Length); //contiguous
        p[0x2029] = 1;
        p[0x202F] = 1;
        p[0x2032] = p[0x2033] = 0xFF; //in the root
        // File size, big-endian; the text is what the unpacked file must read back.
        BE(p, 0x2034, (uint)text.Length);
        Encoding.ASCII.GetBytes(text).CopyTo(p, 0x3000);
        return p;
    }

    /// <summary>
    /// Where an unpacked package's PlayerParamDLC01.bin lands: the user data folder, title folder
    /// 5451087D, folder 00000002, then the package name plus any folder inside the package.
    /// </summary>
    static string Dlc(PlayFolder play, string userData, string package) =>
        Path.Combine(play[userData], "0000000000000000", "5451087D", "00000002", package, "PlayerParamDLC01.bin");

    [Fact]
    public void SetupIsoCopiesTheGameFilesAndSkipsCompleteOnes()
    {
        using var play = new PlayFolder();
        var iso = Image(play["game.iso"], Ufc3, 0x2080000);
        Assert.Equal(0, play.Run("--setup-iso", iso));
        Assert.Equal(ABin, File.ReadAllBytes(play["assets/data/a.bin"]));
        Assert.Equal("hello", File.ReadAllText(play["assets/z.bin"]));
        Assert.True(File.Exists(play["assets/default.xex"]));

        //a complete file stays as it is, a short one is copied again
        var old = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Gives default.xex an old write time, so a second copy would show up as a new one.
        File.SetLastWriteTimeUtc(play["assets/default.xex"], old);
        // Cuts a.bin to 100 bytes, a partial copy that the second run must redo.
        File.WriteAllBytes(play["assets/data/a.bin"], ABin.Take(100).ToArray());
        Assert.Equal(0, play.Run("--setup-iso", iso));
        Assert.Equal(old, File.GetLastWriteTimeUtc(play["assets/default.xex"]));
        Assert.Equal(ABin, File.ReadAllBytes(play["assets/data/a.bin"]));
        // No temporary .part files are left once the copies finish.
        Assert.Empty(Directory.GetFiles(play["assets"], "*.part", SearchOption.AllDirectories));
    }

    [Fact]
    public void SetupIsoRefusesAnotherGameAndANonImage()
    {
        using var play = new PlayFolder();
        // An image of another title fails with exit code 1 and logs its id.
        Assert.Equal(1, play.Run("--setup-iso", Image(play["other.iso"], 0x4D5307E6, 0), "--dest", play["out"]));
        Assert.Contains("title id 4D5307E6", File.ReadAllText(play["setup-cli-log.txt"]));
        Assert.Equal(1, play.Run("--setup-iso", play.Write("notes.iso", new string('x', 100_000)), "--dest", play["out"]));
        Assert.Contains("not an Xbox 360 disc image", File.ReadAllText(play["setup-cli-log.txt"]));
        // Neither refused input creates the --dest folder.
        Assert.False(Directory.Exists(play["out"]));
    }

    [Fact]
    public void SetupDlcUnpacksTheGamesPackagesOfAFolder()
    {
        using var play = new PlayFolder();
        Directory.CreateDirectory(play["dlc/more"]);
        File.WriteAllBytes(play["dlc/pack1"], Package(Ufc3, "PlayerParamDLC01.bin", "fighter"));
        File.WriteAllBytes(play["dlc/more/other"], Package(0x4D5307E6, "PlayerParamDLC01.bin", "x"));
        play.Write("dlc/readme.txt", "not a package");
        // a file table with an empty slot 0, a folder in slot 1 and its file in slot 2
        var gap = Package(Ufc3, "PlayerParamDLC01.bin", "in a folder");
        // Moves the file's 0x40-byte entry from slot 0 to slot 2, then blanks slot 0.
        gap.AsSpan(0x2000, 0x40).CopyTo(gap.AsSpan(0x2080));
        Array.Clear(gap, 0x2000, 0x40);
        Encoding.ASCII.GetBytes("data").CopyTo(gap, 0x2040);
        // Slot 1 becomes a folder named data: flag 0x80 with name length 4, and parent 0xFFFF, the
        // root.
        gap[0x2068] = 0x80 | 4;
        gap[0x2072] = gap[0x2073] = 0xFF;
        // The moved entry's parent bytes, at 0x2080 + 0x32, now read 0x0001, which is slot 1, so
        // the file unpacks to pack2/data.
        gap[0x20B2] = 0;
        gap[0x20B3] = 1;
        File.WriteAllBytes(play["dlc/pack2"], gap);
        Assert.Equal(0, play.Run("--setup-dlc", play["dlc"]));
        Assert.Equal("fighter", File.ReadAllText(Dlc(play, "userdata", "pack1")));
        Assert.Equal("in a folder", File.ReadAllText(Dlc(play, "userdata", "pack2/data")));
        var log = File.ReadAllText(play["setup-cli-log.txt"]);
        Assert.Contains("other: skipped, a package of another game (title id 4D5307E6)", log);
        Assert.Contains("readme.txt: skipped, not an STFS package", log);
        // Only pack1 and pack2 are counted; the other title's package and the text file are
        // skipped, each with a logged reason.
        Assert.Contains("2 DLC packages unpacked", log);
        // Only the 5451087D title folder is created.
        Assert.Single(Directory.GetDirectories(play["userdata/0000000000000000"]));
    }

    [Fact]
    public void SetupDlcUnpacksAZip()
    {
        using var play = new PlayFolder();
        using (var zip = ZipFile.Open(play["dlc.zip"], ZipArchiveMode.Create))
        using (var s = zip.CreateEntry("packs/pack2").Open())
            s.Write(Package(Ufc3, "PlayerParamDLC01.bin", "zipped"), 0, 0x4000);
        // --userdata sends the unpacked files to u2 instead of userdata.
        Assert.Equal(0, play.Run("--setup-dlc", play["dlc.zip"], "--userdata", play["u2"]));
        Assert.Equal("zipped", File.ReadAllText(Dlc(play, "u2", "pack2")));
    }

    [Fact]
    public void ShaderCacheIsNotNeededWithoutTheNativeRenderer()
    {
        using var play = new PlayFolder();
        // With ufc3.exe gone, the job logs that no cache is needed and still exits 0.
        File.Delete(play["ufc3.exe"]);
        Assert.Equal(0, play.Run("--shader-cache"));
        Assert.Contains("no shader cache is needed", File.ReadAllText(play["setup-cli-log.txt"]));
    }

    [Fact]
    public void ShaderCacheThatCannotBeBuiltSetsTheRendererBackToEmulated()
    {
        using var play = new PlayFolder();
        // With this ufc3.exe text and no ufc3_shader_cache.exe, the job exits 0 but writes
        // ufc3_renderer = "emulated" to ufc3.toml and logs why.
        play.Write("ufc3.exe", "native: renderer on (experimental)");
        File.Delete(play["ufc3_shader_cache.exe"]);
        Assert.Equal(0, play.Run("--shader-cache"));
        Assert.Contains("set back to Emulated: ufc3_shader_cache.exe is not in the game folder", File.ReadAllText(play["setup-cli-log.txt"]));
        Assert.Contains("ufc3_renderer = \"emulated\"", File.ReadAllText(play["ufc3.toml"]));
    }
}
