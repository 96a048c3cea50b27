using System.IO.Compression;
using System.Text;

namespace UFC3Launcher;

/// <summary>
/// The Setup tab's and the command line's imports: the game files from the user's
/// Xbox 360 disc image, the shader cache after them, and DLC packages into userdata.
/// </summary>
public static class Setup
{
    /// <summary>UFC Undisputed 3's title id.</summary>
    public const uint TitleId = 0x5451087D;

    /// <summary>
    /// XDVDFS sector size; positions in the volume descriptor and directory entries count in these
    /// units.
    /// </summary>
    private const int Sector = 2048;

    /// <summary>Where the game partition starts: an image of it alone, XGD2, XGD3, XGD1.</summary>
    private static readonly long[] Partitions = { 0, 0xFD90000, 0x2080000, 0x18300000 };

    /// <summary>
    /// Volume descriptor magic, expected at the start of sector 32 of the game partition.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA");

    /// <summary>A file or folder of the disc: its path, data offset in the partition and size.</summary>
    private record Entry(string Rel, bool IsDir, long Start, long Size);

    /// <summary>
    /// XDVDFS fields are little-endian; the XEX header is big-endian and uses BE32.
    /// </summary>
    private static uint LE32(byte[] b, int o) => BitConverter.ToUInt32(b, o);

    private static uint BE32(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);

    private static byte[] Read(FileStream f, long at, int n)
    {
        var b = new byte[n];
        f.Seek(at, SeekOrigin.Begin);
        // ReadExactly throws on a short read, so a truncated image fails here instead of yielding
        // zeros.
        f.ReadExactly(b, 0, n);
        return b;
    }

    /// <summary>
    /// Copies the game files of a UFC Undisputed 3 disc image into <paramref name="dest"/>.
    /// Files already there at their full size are kept, so a stopped copy continues.
    /// </summary>
    public static void ImportIso(string iso, string dest, IProgress<(string, double)> progress, CancellationToken ct)
    {
        using var f = new FileStream(iso, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        // Offsets are tried in table order. The length check keeps the read of sector 32 inside
        // the file.
        long part = Partitions.Where(p => p + 33 * Sector <= f.Length
                && Read(f, p + 32 * Sector, Magic.Length).SequenceEqual(Magic)).Select(p => (long?)p).FirstOrDefault()
            ?? throw new InvalidDataException("This is not an Xbox 360 disc image (no XDVDFS volume found).");

        // Right after the magic: the root directory's sector and byte size.
        var vd = Read(f, part + 32 * Sector + Magic.Length, 8);
        var files = new List<Entry>();
        ReadDir(f, part, LE32(vd, 0), LE32(vd, 4), "", files);

        var xex = files.Find(e => !e.IsDir && e.Rel.Equals("default.xex", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("This disc image has no default.xex: it is not UFC Undisputed 3.");
        var title = XexTitle(f, part + xex.Start);
        if (title != TitleId)
            throw new InvalidDataException($"This disc image is another game (title id {title:X8}), not UFC Undisputed 3 ({TitleId:X8}).");

        // default.xex last: the assets count as ready (Paths.AssetsReady) only once all the rest is in
        files = files.OrderBy(e => e == xex).ToList();
        // Skipped files count toward done, so progress on a continued copy starts where the last
        // one stopped.
        long total = files.Sum(e => e.IsDir ? 0 : e.Size), done = 0;
        var buf = new byte[1 << 20];
        Directory.CreateDirectory(dest);
        // OrderBy is stable, so apart from default.xex moving last, each folder still comes ahead
        // of its files and exists before they are written.
        foreach (var e in files)
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(dest, e.Rel);
            if (e.IsDir)
            {
                Directory.CreateDirectory(target);
                continue;
            }
            var have = new FileInfo(target);
            // Only the size is compared; a file at full size counts as done without being read.
            if (have.Exists && have.Length == e.Size)
            {
                done += e.Size;
                continue;
            }
            // written beside and renamed when whole, so a file under its own name is always complete
            var temp = target + ".part";
            // FileMode.Create discards a .part left by a stopped copy; that file restarts from
            // zero.
            using (var o = new FileStream(temp, FileMode.Create, FileAccess.Write))
            {
                f.Seek(part + e.Start, SeekOrigin.Begin);
                for (long left = e.Size; left > 0;)
                {
                    ct.ThrowIfCancellationRequested();
                    int n = f.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    // A read of 0 before the entry's size is reached means the image ends early.
                    if (n == 0) throw new EndOfStreamException(e.Rel + " goes past the end of the disc image.");
                    o.Write(buf, 0, n);
                    left -= n;
                    done += n;
                    progress.Report((e.Rel, (double)done / total));
                }
            }
            // Overwrite replaces a target of the wrong size found above.
            File.Move(temp, target, true);
        }
    }

    /// <summary>Adds the directory tree at <paramref name="sector"/> to <paramref name="list"/>, each folder ahead of its entries.</summary>
    private static void ReadDir(FileStream f, long part, uint sector, uint size, string rel, List<Entry> list)
    {
        // A directory of size 0 has no table to read.
        if (size == 0) return;
        var d = Read(f, part + (long)sector * Sector, (int)size);
        var todo = new Stack<int>();
        todo.Push(0);
        while (todo.Count > 0)
        {
            int o = todo.Pop();
            if (o + 14 > d.Length || BitConverter.ToUInt16(d, o) == 0xFFFF) continue; // padding: an empty directory
            // Left and right are offsets in 4-byte units, e.g. 3 is byte 12 of the table.
            int left = BitConverter.ToUInt16(d, o), right = BitConverter.ToUInt16(d, o + 2);
            var name = Encoding.ASCII.GetString(d, o + 14, d[o + 13]);
            // each name has to stay one name inside its folder
            if (name is "" or "." or ".." || name.IndexOfAny(['/', '\\', ':']) >= 0)
                throw new InvalidDataException("unsafe path in the disc image: " + name);
            // Entry layout: subtree offsets at 0 and 2, start sector at 4, size at 8, attributes
            // at 12 (0x10 marks a folder), name length at 13, name from 14.
            var e = new Entry(rel.Length == 0 ? name : Path.Combine(rel, name), (d[o + 12] & 0x10) != 0,
                (long)LE32(d, o + 4) * Sector, LE32(d, o + 8));
            list.Add(e);
            // Recursing straight after Add puts a folder's contents right after it in the list.
            if (e.IsDir) ReadDir(f, part, LE32(d, o + 4), LE32(d, o + 8), e.Rel, list);
            // 0 and 0xFFFF mean no subtree; right is pushed first so the left subtree is popped
            // first.
            if (right is not (0 or 0xFFFF)) todo.Push(right * 4);
            if (left is not (0 or 0xFFFF)) todo.Push(left * 4);
        }
    }

    /// <summary>The title id in default.xex's execution info (optional header 0x00040006).</summary>
    private static uint XexTitle(FileStream f, long at)
    {
        var head = Read(f, at, 0x18);
        if (Encoding.ASCII.GetString(head, 0, 4) != "XEX2")
            throw new InvalidDataException("default.xex of this disc image is not an Xbox 360 executable.");
        // The header count is at 0x14, and optional headers start at 0x18 at 8 bytes each (id,
        // then value), e.g. 5 headers read 40 bytes.
        var opt = Read(f, at + 0x18, (int)BE32(head, 0x14) * 8);
        for (int i = 0; i < opt.Length; i += 8)
            if (BE32(opt, i) == 0x00040006)
                return BE32(Read(f, at + BE32(opt, i + 4) + 12, 4), 0);
        throw new InvalidDataException("default.xex of this disc image has no title id.");
    }

    /// <summary>
    /// What follows an import: the native renderer's shader cache, built from the game
    /// files in <paramref name="dest"/>. Returns the summary line.
    /// </summary>
    public static string FinishImport(string dest, IProgress<(string, double)> progress, CancellationToken ct)
    {
        if (!NativeRenderer.Available)
            return "This build has no native renderer, so no shader cache is needed.";
        // These reports carry -1 in place of a fraction; ShaderCache progress gives only text.
        progress.Report(("Building the shader cache...", -1));
        var r = ShaderCache.EnsurePresent(dest, new Progress<string>(s => progress.Report((s, -1))), ct);
        if (r.Ok) return r.Message;
        // Setting emulated on failure makes NativeRenderer.Selected false while the cache is
        // missing.
        NativeRenderer.UseEmulated();
        return "The shader cache could not be built, so the renderer is set back to Emulated: " + r.Message;
    }

    /// <summary>
    /// Unpacks the UFC Undisputed 3 packages of a folder (and the zips in it), a zip or
    /// one package into <paramref name="userData"/>, where the game finds them. Returns one
    /// line a file and the count.
    /// </summary>
    public static List<string> ImportDlc(string src, string userData, IProgress<(string, double)> progress, CancellationToken ct)
    {
        // Folder contents are sorted case-insensitively, so import order and log order do not
        // depend on the file system. Any other src is taken as one file.
        var sources = Directory.Exists(src)
            ? Directory.GetFiles(src, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList()
            : [src];
        var log = new List<string>();
        int count = 0;

        void One(string path, string name)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var pkg = new Stfs(path);
                if (pkg.TitleId != TitleId)
                {
                    log.Add($"{name}: skipped, a package of another game (title id {pkg.TitleId:X8})");
                    return;
                }
                // Same layout Roster.Load reads DLC from; name is the file name or the zip entry's
                // name.
                var to = Path.Combine(userData, "0000000000000000", pkg.TitleId.ToString("X8"), pkg.ContentType.ToString("X8"), name);
                var (files, _) = pkg.Extract(to, ct);
                log.Add($"{name}: unpacked ({files} file{(files == 1 ? "" : "s")}) {pkg.Title}".TrimEnd());
                count++;
            }
            catch (Exception e) when (e is InvalidDataException or EndOfStreamException)
            {
                log.Add($"{name}: skipped, {e.Message}");
            }
        }

        for (int i = 0; i < sources.Count; i++)
        {
            var path = sources[i];
            // Progress moves once per source; all entries of one zip share a step.
            progress.Report((Path.GetFileName(path), (double)i / sources.Count));
            if (!path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                One(path, Path.GetFileName(path));
                continue;
            }
            using var zip = ZipFile.OpenRead(path);
            // Entries with an empty Name are folders.
            foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
            {
                // Stfs reads from a file, so each entry is taken out for the time it is read
                var temp = Path.GetTempFileName();
                try
                {
                    // Overwrite is needed because GetTempFileName has already created the file.
                    entry.ExtractToFile(temp, true);
                    One(temp, entry.Name);
                }
                finally { File.Delete(temp); }
            }
        }
        log.Add($"{count} DLC package{(count == 1 ? "" : "s")} unpacked into {userData}");
        return log;
    }
}
