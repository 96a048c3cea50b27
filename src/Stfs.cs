using System.Text;

namespace UFC3Launcher;

/// <summary>
/// Opens an STFS container (LIVE, PIRS or CON) for reading and unpacks it.
/// </summary>
public class Stfs : IDisposable
{
    /// <summary>
    /// Every read seeks this one stream first, so reads on one Stfs must not overlap.
    /// </summary>
    private readonly FileStream f;

    /// <summary>Skip factors: how many blocks of the region each tier covers ([170], 28900 = 170 * 170, 170^3).</summary>
    private static readonly int[] BlocksPerLevel = { 170, 28900, 4913000 };

    private readonly int shift;     //1 when the header's block-separation bit is clear, else 0
    private readonly int ftCount;   //file table blocks
    private readonly int ftBlock;   //first file table block, 24-bit
    private readonly long baseOff;  //first data block's file offset

    public uint ContentType { get; }
    public uint TitleId { get; }
    public string Title { get; }

    /// <summary>
    /// Block numbers in the header and file table are 24-bit little-endian; the next-block field in
    /// a hash entry is big-endian (I24BE).
    /// </summary>
    private static int I24(byte[] b, int o) => b[o] | b[o + 1] << 8 | b[o + 2] << 16;
    private static int I24BE(byte[] b, int o) => b[o] << 16 | b[o + 1] << 8 | b[o + 2];

    private static uint BE32(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);

    public Stfs(string path)
    {
        f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            var head = new byte[4096];
            // All header fields read below lie in the first 4 KiB, so a shorter file is rejected.
            if (f.Read(head, 0, head.Length) < head.Length) throw new InvalidDataException("not an STFS package");
            var magic = Encoding.ASCII.GetString(head, 0, 4);
            if (magic is not ("LIVE" or "PIRS" or "CON ")) throw new InvalidDataException("not an STFS package");

            var headerSize = BE32(head, 0x340);
            ContentType = BE32(head, 0x344);
            TitleId = BE32(head, 0x35C);
            shift = (head[0x379] & 1) == 0 ? 1 : 0;
            ftCount = BitConverter.ToUInt16(head, 0x37C);
            ftBlock = I24(head, 0x37E);
            Title = Encoding.BigEndianUnicode.GetString(head, 0x411, 0x100).Split('\0')[0].Trim();

            // Rounds the header up to a 4 KiB block boundary, so 0x971A becomes 0xA000.
            baseOff = (headerSize + 0xFFF) & ~0xFFFL;
        }
        catch { f.Dispose(); throw; }
    }

    /// <summary>Data block <paramref name="idx"/>'s file offset.</summary>
    private long BlockOffset(int idx)
    {
        // For example, with shift 0, block 0 sits behind one hash table (table 1). Block 170 sits
        // behind two level-0 tables and one level-1 table (table 173).
        long table = idx; //hash tables ahead of it: one per skip tier it lets pass
        foreach (var mod in BlocksPerLevel)
        {
            // With shift 1 each hash table is a pair, so every table counted takes two blocks.
            table += ((idx + mod) / mod) << shift;
            if (idx < mod) break;
        }
        return baseOff + (table << 12);
    }

    /// <summary>The hash table holding data block <paramref name="idx"/>.</summary>
    private long HashTableOffset(int idx)
    {
        // For example, with shift 0, blocks 0-169 use the table at block 0, and blocks 170-339 use
        // the one at 172, just ahead of data block 170 at 173.
        long table = (long)(idx / 170) * (170 + (1 << shift));
        if (idx >= 170) table += ((idx / 28900) + 1) << shift;
        if (idx >= 28900) table += 1 << shift;
        return baseOff + (table << 12);
    }

    /// <summary>The chain block that follows data block <paramref name="idx"/>.</summary>
    private int NextBlock(int idx)
    {
        var h = new byte[0x18];
        // Each table holds 170 entries of 0x18 bytes, one per data block, and the next block's
        // number is at 0x15 in its entry.
        f.Seek(HashTableOffset(idx) + (idx % 170 * 0x18), SeekOrigin.Begin);
        f.ReadExactly(h);
        return I24BE(h, 0x15);
    }

    private byte[] ReadBlock(int idx)
    {
        var b = new byte[0x1000];
        f.Seek(BlockOffset(idx), SeekOrigin.Begin);
        f.ReadExactly(b);
        return b;
    }

    /// <summary>The file tree: name, size, chain, directory, parent.</summary>
    private record Ent(string Name, bool Contig, bool IsDir, int Blocks, int Start,
        int Parent, long Size);

    /// <summary>The file table: <c>ftCount</c> blocks holding 0x40-byte entries.</summary>
    private List<Ent?> Entries()
    {
        var ents = new List<Ent?>();
        int block = ftBlock;
        for (int b = 0; b < ftCount; b++)
        {
            var data = ReadBlock(block);
            for (int off = 0; off < 0x1000; off += 0x40)
            {
                int flags = data[off + 0x28];
                int nameLen = flags & 0x3F;
                if (nameLen == 0) { ents.Add(null); continue; }   // an empty slot keeps its index: parents are indices
                ents.Add(new(Encoding.ASCII.GetString(data, off, nameLen),
                    (flags & 0x40) != 0, (flags & 0x80) != 0,
                    I24(data, off + 0x29), I24(data, off + 0x2F),
                    (short)(data[off + 0x32] << 8 | data[off + 0x33]),
                    BE32(data, off + 0x34)));
            }
            // A one-block table is read as the next block in order; a longer one follows the hash
            // chain.
            block = ftCount == 1 ? block + 1 : NextBlock(block);
        }
        return ents;
    }

    /// <summary>Writes the whole tree under <paramref name="dest"/>; returns the files and bytes written.</summary>
    public (int files, long bytes) Extract(string dest, CancellationToken ct = default)
    {
        var ents = Entries();
        string Rel(int i)
        {
            var parts = new List<string>();
            int guard = 0;
            while (i >= 0)
            {
                // The guard stops a parent loop, such as an entry naming itself; an index past the
                // table is rejected the same way.
                if (guard++ > 1000 || i >= ents.Count)
                    throw new InvalidDataException("bad STFS directory");
                var e = ents[i] ?? throw new InvalidDataException("bad STFS directory");
                //each name has to stay one name inside its parent
                if (e.Name is "." or ".." || e.Name.Contains('/') || e.Name.Contains('\\') || e.Name.Contains(':'))
                    throw new InvalidDataException("unsafe path in package");
                parts.Add(e.Name);
                i = e.Parent;
            }
            parts.Reverse();
            return Path.Combine(parts.ToArray());
        }

        var root = Path.GetFullPath(dest);
        int files = 0;
        long bytes = 0;
        for (int i = 0; i < ents.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (ents[i] is not { } e) continue;
            var target = Path.GetFullPath(Path.Combine(root, Rel(i)));
            // The separator is added so that a sibling such as "C:\out2" does not pass as inside
            // root "C:\out".
            if (!target.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                throw new InvalidDataException("unsafe path in package");
            if (e.IsDir)
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            long left = e.Size;
            int blk = e.Start;
            using var outFile = new FileStream(target, FileMode.Create, FileAccess.Write);
            // The last block is partial: a 5000-byte file writes 4096 bytes, then 904.
            for (int n = 0; n < e.Blocks && left > 0; n++)
            {
                var data = ReadBlock(blk);
                int take = (int)Math.Min(0x1000, left);
                outFile.Write(data, 0, take);
                left -= take;
                blk = e.Contig ? blk + 1 : NextBlock(blk);
            }
            // The chain ran out of blocks before Size bytes were written.
            if (left > 0) throw new InvalidDataException(e.Name + ": short read");
            files++;
            bytes += e.Size;
        }
        return (files, bytes);
    }

    public void Dispose() => f.Dispose();
}
