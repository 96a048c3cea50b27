/*
 * Manages fighter walkout music: it turns any song that Media Foundation can read into a stereo
 * clip of a fixed length and level, writes it as AAC in an .m4a file, and records it in
 * fighter_music.toml. Decode produces a MusicClip, ClipProvider streams it, and EncodeM4a writes
 * the file; ComputePeaks and OpenStream serve the waveform view and the preview. The toml helpers
 * read the whole file as lines, change only the blocks that start with the Marker comment, and
 * write it back, so the user's own keys and comments survive. Every Media Foundation entry point
 * first calls Mf, which starts the API once per process through the shared mfStarted flag.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace UFC3Launcher;

/// <summary>
/// Fighter music: reads and writes fighter_music.toml, decodes songs with
/// Media Foundation and encodes m4a.
/// </summary>
public static class Music
{
    /// <summary>
    /// Prefix of the comment line that opens each entry this code owns; OwnEntries and RemoveOwn
    /// find entries only by this exact prefix at the start of a line.
    /// </summary>
    public const string Marker = "# music-tab:";
    /// <summary>
    /// Target RMS for Decode's gain; the gain is still capped so that the clip's loudest sample
    /// ends near 0.95.
    /// </summary>
    const float TargetRms = 0.125f; // fixed level, so no song is too quiet
    public const double WalkoutSeconds = 35;
    public const double SaveTailSeconds = 0;
    public const double SaveFadeSeconds = 2;
    public const double SaveSeconds = 35;  // what gets saved, from the chosen start
    static bool mfStarted;

    /// <summary>Where fighter_music.toml and the clips live.</summary>
    public static string Dir()
    {
        // A custom directory is resolved against Paths.Root, so a relative value like "music"
        // becomes Root\music; an absolute value is kept as it is, because Path.Combine drops the
        // first part when the second is rooted.
        string custom = new Toml().Get("ufc3_fighter_music_dir");
        return string.IsNullOrWhiteSpace(custom) ? Path.Combine(Paths.Mods, "music") : Path.GetFullPath(Path.Combine(Paths.Root, custom));
    }
    public static string TomlFile(string? dir = null) => Path.Combine(dir ?? Dir(), "fighter_music.toml");

    /// <summary>Safe file name for a new clip, always .m4a.</summary>
    public static string SafeName(string name)
    {
        // Keeps ASCII letters, digits, '-' and '.', and replaces every other character with '_';
        // "Test Fighter" becomes "Test_Fighter.m4a".
        var b = new StringBuilder();
        foreach (char c in name)
            b.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' ? c : '_');
        // Leading and trailing '_' and '.' are trimmed, so a name like "..." becomes empty and
        // falls back to "fighter.m4a".
        var s = b.ToString().Trim('_', '.');
        return (s.Length == 0 ? "fighter" : s) + ".m4a";
    }

    /// <summary>"30.5" or "m:ss" or "h:mm:ss" to seconds; blank is 0.</summary>
    public static double? ParseTime(string s)
    {
        // Each ':' part multiplies the running total by 60 before adding itself: "1:30" gives 90,
        // "1:02:03" gives (1*60+2)*60+3 = 3723. A comma is read as a decimal point, so "30,5"
        // gives 30.5.
        s = s.Trim();
        if (s.Length == 0) return 0;
        double total = 0;
        foreach (var part in s.Split(':'))
        {
            // A negative or empty part, such as the tail of "1:", makes the whole input invalid
            // and returns null.
            if (!double.TryParse(part.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || v < 0)
                return null;
            total = total * 60 + v;
        }
        return total;
    }

    public static string FormatTime(double sec)
    {
        // Rounds to whole seconds first, so 89.6 s shows as "1:30"; the hours form appears only
        // from 3600 s, where 3723 shows as "1:02:03".
        int s = (int)Math.Round(sec);
        return s >= 3600 ? $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}" : $"{s / 60}:{s % 60:00}";
    }

    // ---- waveform ----
    public sealed class Peaks
    {
        /// <summary>
        /// Seconds covered by one column; Min and Max are parallel arrays with one entry per
        /// column, and Seconds is the decoded length.
        /// </summary>
        public const double Step = 0.05;
        public double Seconds;
        public float[] Min = Array.Empty<float>();
        public float[] Max = Array.Empty<float>();
    }

    /// <summary>Per mono-mixed 50 ms columns of peak-ish extremes. Streams, so a 5 min song never sits in memory.</summary>
    public static Peaks ComputePeaks(string path, CancellationToken ct = default)
    {
        Mf();
        using var reader = new MediaFoundationReader(path);
        ISampleProvider src = reader.ToSampleProvider();
        int ch = src.WaveFormat.Channels;
        int rate = src.WaveFormat.SampleRate;
        // Samples per column per channel: at 44.1 kHz that is 2205 frames. The read buffer holds
        // 20 columns of interleaved samples.
        int perCol = Math.Max(1, (int)(rate * Peaks.Step));
        var mins = new List<float>();
        var maxs = new List<float>();
        var buf = new float[perCol * ch * 20];
        // The extremes restart at 0 for each column, so a column's Min is never above 0 and its
        // Max never below 0, even for a silent or one-sided column.
        float mn = 0, mx = 0;
        int inCol = 0;
        long frames = 0;
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Only whole frames are used; each frame's channels are averaged into one mono value
            // before it is compared.
            for (int i = 0; i + ch <= n; i += ch)
            {
                float s = 0;
                for (int c = 0; c < ch; c++) s += buf[i + c];
                s /= ch;
                if (s < mn) mn = s;
                if (s > mx) mx = s;
                frames++;
                if (++inCol == perCol)
                {
                    mins.Add(mn);
                    maxs.Add(mx);
                    mn = mx = 0;
                    inCol = 0;
                }
            }
        }
        // A final partial column is still added, so an 80 s song at 44.1 kHz gives 1600 columns,
        // and a length that is not a multiple of 50 ms gives one more.
        if (inCol > 0) { mins.Add(mn); maxs.Add(mx); }
        // Seconds comes from the frames counted, not from the header, so it matches the columns
        // exactly.
        return new Peaks { Min = mins.ToArray(), Max = maxs.ToArray(), Seconds = (double)frames / rate };
    }

    // ---- preview playback ----
    /// <summary>
    /// A 16-bit stream of the song from startSec, at most stereo, for the preview.
    /// owner is the reader to dispose.
    /// </summary>
    public static IWaveProvider OpenStream(string path, double startSec, out IDisposable owner)
    {
        Mf();
        var reader = new MediaFoundationReader(path);
        // The caller owns the reader through owner and must dispose it after playback; the
        // returned provider reads from it.
        owner = reader;
        if (startSec > 0)
            reader.CurrentTime = TimeSpan.FromSeconds(startSec);
        ISampleProvider s = reader.ToSampleProvider();
        if (s.WaveFormat.Channels > 2)
            s = new MultiplexingSampleProvider(new[] { s }, 2);
        return new SampleToWaveProvider16(s);
    }

    static void Mf()
    {
        // Startup runs only once, guarded by the shared flag; every public decode, encode or probe
        // calls this first.
        if (!mfStarted) { MediaFoundationApi.Startup(); mfStarted = true; }
    }

    // ---- decode / encode ----
    /// <summary>
    /// Decodes the song: stereo, 44.1 or 48 kHz, from startSec, at most maxSeconds,
    /// ending in a 2 s fade when it was cut short.
    /// </summary>
    public static MusicClip Decode(string path, double startSec, int loudnessPct, double maxSeconds = 0)
    {
        Mf();
        using var reader = new MediaFoundationReader(path);
        ISampleProvider src = reader.ToSampleProvider();
        // Mono is duplicated to both channels; more than two channels are narrowed to the first
        // two, so what follows is always interleaved stereo.
        if (src.WaveFormat.Channels == 1)
            src = new MonoToStereoSampleProvider(src);
        else if (src.WaveFormat.Channels > 2)
            src = new MultiplexingSampleProvider(new[] { src }, 2);
        int rate = src.WaveFormat.SampleRate;
        // Any rate other than 44.1 or 48 kHz is resampled to 44.1 kHz, so the clip's Rate is
        // always one of those two.
        if (rate is not 44100 and not 48000)
        {
            src = new WdlResamplingSampleProvider(src, 44100);
            rate = 44100;
        }

        // Counts are in interleaved samples, two per frame: a start of 5 s at 44.1 kHz skips
        // 441000 samples, and 35 s keeps 3087000.
        long skip = (long)(startSec * rate) * 2; // interleaved stereo samples
        long keep = maxSeconds > 0 ? (long)(maxSeconds * rate) * 2 : long.MaxValue;
        // Capacity is set for 240 s of stereo, and the read buffer holds one second.
        var acc = new List<float>(rate * 2 * 240);
        var buf = new float[rate * 2];
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            int from = 0;
            if (skip > 0)
            {
                // Skipping is done by discarding the samples that are read, whole buffers first,
                // then the head of the buffer where the start point falls.
                int d = (int)Math.Min(skip, n);
                skip -= d;
                from = d;
            }
            for (int i = from; i < n && acc.Count < keep; i++) acc.Add(buf[i]);
            if (acc.Count >= keep) break;
        }
        // Fewer than rate samples, which is half a second of stereo, counts as empty, for example
        // when startSec is at or past the end of the song.
        if (acc.Count < rate) throw new InvalidDataException("Nothing left to play after the start point.");

        var s = acc.ToArray();
        // Loudness: fixed RMS, capped by what the whole clip can take without clipping, then the slider.
        double sum = 0;
        float peak = 1e-6f;
        foreach (float v in s) { sum += (double)v * v; peak = Math.Max(peak, Math.Abs(v)); }
        float rms = (float)Math.Sqrt(sum / s.Length);
        // Example: rms 0.05 gives 0.125/0.05 = 2.5, and peak 0.5 caps it at 0.95/0.5 = 1.9; at 90%
        // loudness the final gain is 1.71. The slider goes on top of the cap, so values above 100
        // can push past 0.95, and the clamp below holds every sample to ±0.98.
        float gain = Math.Min(TargetRms / Math.Max(rms, 1e-6f), 0.95f / peak) * (loudnessPct / 100f);
        for (int i = 0; i < s.Length; i++)
            s[i] = Math.Clamp(s[i] * gain, -0.98f, 0.98f);
        // fade out only the chunk trimmed for length, so a short song keeps its normal end
        if (acc.Count >= keep)
        {
            // f is counted in frames: 2 s, or at most half of the clip's frames. For a 35 s clip
            // at 44.1 kHz that is min(88200, 771750) = 88200 frames.
            int f = (int)Math.Min(2.0 * rate, s.Length / 4.0);
            for (int i = 0; i < f; i++)
            {
                // The gain falls linearly from 1-1/f down to exactly 0 on the last frame, and both
                // channels of each frame get the same value.
                float scale = 1f - (i + 1f) / f;
                int idx = s.Length - 2 * (f - i);
                s[idx] *= scale; s[idx + 1] *= scale;
            }
        }
        return new MusicClip { Samples = s, Rate = rate };
    }

    public static void EncodeM4a(MusicClip clip, string outPath, int bitRate = 256_000)
    {
        Mf();
        Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
        // Encoding goes to a temporary file that is then moved over outPath, so a failed encode
        // leaves any earlier clip at outPath in place; the finally block removes a leftover
        // temporary file and ignores errors.
        string tmp = outPath + ".tmp.m4a";
        try
        {
            File.Delete(tmp);
            // The float clip is converted to 16-bit PCM and encoded as AAC at bitRate bits per
            // second.
            MediaFoundationEncoder.EncodeToAac(new ClipProvider(clip).ToWaveProvider16(), tmp, bitRate);
            File.Move(tmp, outPath, overwrite: true);
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>Full length of any file the Mf opener reads (mp3/m4a/flac/wav).</summary>
    public static double DurationOf(string path)
    {
        Mf();
        using var r = new MediaFoundationReader(path);
        // The length comes from the reader's TotalTime; the self test compares it against the
        // decoded clip.
        return r.TotalTime.TotalSeconds;
    }

    // ---- fighter_music.toml: keep anything else the file has ----
    public sealed class ClipProvider : ISampleProvider
    {
        readonly MusicClip clip;
        int pos;
        /// <summary>
        /// The limit in samples is rounded down to an even number with &amp; ~1, so a stereo frame
        /// is never cut in half.
        /// </summary>
        readonly int limit; // samples up to maxSeconds, or the whole clip
        /// <summary>
        /// A maxSeconds of 0 or less plays the whole clip.
        /// </summary>
        public ClipProvider(MusicClip c, double maxSeconds = 0)
        {
            clip = c;
            limit = maxSeconds > 0 ? (int)Math.Min(c.Samples.Length, maxSeconds * c.Rate * 2) & ~1 : c.Samples.Length;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(c.Rate, 2);
        }
        public WaveFormat WaveFormat { get; }
        public int Read(float[] buffer, int offset, int count)
        {
            // Once pos reaches limit this returns 0, which ends the stream; pos is never reset, so
            // one instance plays the clip once.
            int n = Math.Max(0, Math.Min(count, limit - pos));
            Array.Copy(clip.Samples, pos, buffer, offset, n);
            pos += n;
            return n;
        }
    }

    /// <summary>
    /// Any holds the "*" fallback file; Tracks maps a fighter id to a file, and a later line for
    /// the same id replaces an earlier one.
    /// </summary>
    public sealed class Mapping
    {
        public string? Any;
        public Dictionary<int, string> Tracks = new();
    }

    /// <summary>
    /// Name, File and Ids come from the marker line and its track block; Start is in seconds,
    /// Loudness is the gain percent, and Source is the path of the song the clip was cut from.
    /// </summary>
    public sealed record Entry(string Name, string File, List<int> Ids, double Start, int Loudness, string Source);

    /// <summary>Reads the lines the way the game does: [fighters] keys and [[track]] blocks.</summary>
    public static Mapping Parse(IEnumerable<string> lines)
    {
        var m = new Mapping();
        string sect = "";
        string? file = null;
        List<int> ids = new();
        // Commits the [[track]] block being read, giving its file to every id it listed. It runs
        // before each new header and once at the end, while sect still names the block that is
        // ending, and it then resets file and ids.
        void Flush()
        {
            if (sect == "track" && file != null)
                foreach (int id in ids) m.Tracks[id] = file;
            file = null; ids = new();
        }

        bool multi = false;
        var joined = new StringBuilder();
        foreach (string raw in lines)
        {
            string line = StripComment(raw).Trim();
            // A fighters array that is not closed on its line gathers the following lines, each
            // stripped of comments, until one holds ']'; only then are the ids parsed.
            if (multi) // multi-line fighters = [ ... ]
            {
                joined.Append(' ').Append(line);
                if (line.Contains(']')) { multi = false; ids = Ints(joined.ToString()); }
                continue;
            }
            if (line.Length == 0) continue;
            if (line.StartsWith('['))
            {
                Flush();
                // Both "[fighters]" and "[[track]]" reduce to their bare names once the brackets
                // are trimmed.
                sect = line.Trim('[', ']').Trim();
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            // Quotes around the key are removed, so "\"*\"" is read as the fallback key *.
            string key = line[..eq].Trim().Trim('"');
            string val = line[(eq + 1)..].Trim();

            if (sect == "fighters")
            {
                // Under [fighters], only quoted values count; a numeric key maps one id, and any
                // other key is ignored.
                if (val.StartsWith('"'))
                {
                    string f = val.Trim('"');
                    if (key == "*") m.Any = f;
                    else if (int.TryParse(key, out int id)) m.Tracks[id] = f;
                }
            }
            else if (sect == "track")
            {
                // A doubled backslash in the path becomes a single one, which undoes the escaping
                // that SetEntry writes.
                if (key == "file") file = val.Trim('"').Replace("\\\\", "\\");
                else if (key == "fighters")
                {
                    if (val.Contains(']')) ids = Ints(val);
                    else { multi = true; joined.Clear().Append(val); }
                }
            }
        }
        Flush();
        return m;
    }

    /// <summary>
    /// Strips brackets and splits on commas; parts that are not numbers, and negative ids, are
    /// dropped silently.
    /// </summary>
    static List<int> Ints(string s)
    {
        var r = new List<int>();
        foreach (string p in s.Trim().Trim('[', ']').Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(p.Trim(), out int id) && id >= 0) r.Add(id);
        return r;
    }

    /// <summary>
    /// Cuts the line at the first '#' that is not inside double quotes, so "5 = \"a#b.mp3\"" keeps
    /// its value; each quote flips the inside state.
    /// </summary>
    static string StripComment(string l)
    {
        bool q = false;
        for (int i = 0; i < l.Length; i++)
        {
            if (l[i] == '"') q = !q;
            else if (l[i] == '#' && !q) return l[..i];
        }
        return l;
    }

    /// <summary>Entries the tab wrote: "# music-tab: NAME | start=30.5 | loudness=95 | source=…" plus the track it wrote.</summary>
    public static List<Entry> OwnEntries(IList<string> lines)
    {
        var r = new List<Entry>();
        for (int i = 0; i < lines.Count; i++)
        {
            if (!lines[i].StartsWith(Marker)) continue;
            // Parts after the first are key=value fields; the first part is the entry name. A
            // field that fails to parse leaves its value at 0, because TryParse writes its out
            // value on failure.
            string[] parts = lines[i][Marker.Length..].Split(" | ");
            double start = 0;
            int loud = 100;
            string source = "";
            foreach (string p in parts.Skip(1))
            {
                if (p.StartsWith("start=")) double.TryParse(p[6..], NumberStyles.Float, CultureInfo.InvariantCulture, out start);
                else if (p.StartsWith("loudness=")) int.TryParse(p[9..], out loud);
                else if (p.StartsWith("source=")) source = p[7..];
            }
            var block = new List<string>();
            // The entry's block is every line after the marker up to the first blank line, parsed
            // on its own, so keys elsewhere in the file cannot join it.
            for (int j = i + 1; j < lines.Count && lines[j].Trim().Length > 0; j++) block.Add(lines[j]);
            var map = Parse(block);
            // A marker without a track that maps an id is skipped. File is the first mapped value
            // and Ids are sorted ascending.
            if (map.Tracks.Count == 0) continue;
            r.Add(new Entry(parts[0].Trim(), map.Tracks.Values.First(),
                map.Tracks.Keys.OrderBy(x => x).ToList(), start, loud, source));
        }
        return r;
    }

    /// <summary>Removes one song's marker line and its track lines.</summary>
    public static string? RemoveOwn(List<string> lines, string name)
    {
        for (int i = 0; i < lines.Count; i++)
        {
            if (!lines[i].StartsWith(Marker)) continue;
            // Names are compared ignoring case, and only the first matching marker is removed.
            if (!lines[i][Marker.Length..].Split(" | ")[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
            int end = i + 1;
            while (end < lines.Count && lines[end].Trim().Length > 0) end++;
            var block = Parse(lines.Skip(i + 1).Take(end - i - 1));
            string? file = block.Tracks.Values.FirstOrDefault();
            // One blank line after the block goes too, so removing an entry does not leave blank
            // lines behind.
            if (end < lines.Count) end++; // blank line too
            lines.RemoveRange(i, end - i);
            // Returns "" when the block had no track file, and null only when the name was not
            // found; callers use null to tell whether anything changed.
            return file ?? "";
        }
        return null;
    }

    public static List<string> ReadLines(string toml) =>
        File.Exists(toml) ? File.ReadAllLines(toml).ToList() : new List<string>();

    static void WriteLines(string toml, List<string> lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(toml)!);
        // Trailing blank lines are dropped, and the file ends with exactly one newline, written as
        // UTF-8 without a byte order mark.
        while (lines.Count > 0 && lines[^1].Trim().Length == 0)
            lines.RemoveAt(lines.Count - 1);
        File.WriteAllText(toml, string.Join(Environment.NewLine, lines) + Environment.NewLine, new UTF8Encoding(false));
    }

    /// <summary>Playback loop would repeat the cut-down clip from the start, music over the cutscene</summary>
    static void LoopOff(List<string> lines)
    {
        // Only lines before the first table header are searched, because in TOML a key after a
        // header belongs to that table.
        int top = lines.FindIndex(l => l.TrimStart().StartsWith("["));
        for (int i = 0, n = top < 0 ? lines.Count : top; i < n; i++)
        {
            // The first top-level loop line is replaced whole, including any comment on it;
            // without one, a commented line is inserted at the very top.
            if (Regex.IsMatch(lines[i], @"^\s*loop\s*=")) { lines[i] = "loop = false"; return; }
        }
        lines.Insert(0, "loop = false   # set by the launcher's Music tab: songs are cut to the walkout and end on their own");
    }

    /// <summary>Save (or replace) a song, keeping comments and other entries. Start time, loudness and the source file are saved on the marker line.</summary>
    public static void SetEntry(string toml, Entry e)
    {
        var lines = ReadLines(toml);
        // Removing by name first makes saving under the same name a replace rather than a second
        // copy.
        RemoveOwn(lines, e.Name);
        LoopOff(lines);
        while (lines.Count > 0 && lines[^1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
        // One blank line separates the new block from the content before it, which is the blank
        // line that OwnEntries and RemoveOwn rely on as the block's end.
        if (lines.Count > 0) lines.Add("");
        // Start is written with up to three decimals in invariant culture, so 6 becomes "6" and
        // 30.5 becomes "30.5".
        lines.Add($"{Marker} {e.Name} | start={e.Start.ToString("0.###", CultureInfo.InvariantCulture)} | loudness={e.Loudness} | source={e.Source}");
        lines.Add("[[track]]");
        // Backslashes are doubled and quotes escaped so the path is a valid TOML basic string.
        lines.Add("file = \"" + e.File.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
        lines.Add("fighters = [" + string.Join(", ", e.Ids) + "]");
        WriteLines(toml, lines);
    }

    /// <summary>Removes one song. Returns its file name (from its track), null if that name isn't here.</summary>
    public static string? RemoveEntry(string toml, string name)
    {
        var lines = ReadLines(toml);
        string? file = RemoveOwn(lines, name);
        // The file is rewritten only when an entry was actually removed.
        if (file != null) WriteLines(toml, lines);
        return file;
    }

    /// <summary>Set ufc3_fighter_music = true in the launcher toml.</summary>
    public static bool EnableInGame()
    {
        var toml = new Toml();
        // Returns true only when this call switched the setting on; if it was already on, nothing
        // is saved.
        if (toml.GetBool("ufc3_fighter_music", false)) return false;
        toml.Set("ufc3_fighter_music", true);
        toml.Save();
        return true;
    }

    // ---- self test: --music-selftest ----
    public static int SelfTest()
    {
        var log = new List<string>();
        int fails = 0;
        void Check(string what, bool ok, string extra = "")
        {
            log.Add((ok ? "PASS " : "FAIL ") + what + (extra.Length > 0 ? "  " + extra : ""));
            if (!ok) fails++;
        }
        try
        {
            // a synthetic 80 s / 44.1k / stereo WAV with a tone: decode MF, cut (longer than the walkout)
            string dir = Path.Combine(Paths.Root, "music-selftest");
            Directory.CreateDirectory(dir);
            string tone = Path.Combine(dir, "tone.wav");
            // Writes 80 s of 16-bit stereo at 44.1 kHz: a 220 Hz tone for the first 5 s, then 440
            // Hz, with the same little-endian sample in both channels at an amplitude of 9000.
            using (var w = new WaveFileWriter(tone, new WaveFormat(44100, 16, 2)))
                for (int i = 0; i < 44100 * 80; i++)
                {
                    var s = (short)(9000 * Math.Sin(2 * Math.PI * (i / 44100.0 < 5 ? 220 : 440) * i / 44100.0));
                    w.WriteByte((byte)(s & 0xff)); w.WriteByte((byte)(s >> 8));
                    w.WriteByte((byte)(s & 0xff)); w.WriteByte((byte)(s >> 8));
                }
            long toneBytes = new FileInfo(tone).Length;

            string music = Path.Combine(dir, "music");   // its own: the user's fighter_music.toml stays untouched
            Directory.CreateDirectory(music);
            string toml = TomlFile(music);
            // The seeded file has top-level keys including loop = true, a [fighters] table with an
            // inline comment and the "*" key, and a track whose fighters array spans two lines, so
            // parsing, preserving and LoopOff are all exercised.
            File.WriteAllLines(toml, new[]
            {
                "# my own notes",
                "volume = 0.8",
                "loop = true",
                "",
                "[fighters]",
                "5 = \"hand.mp3\"  # keep me",
                "\"*\" = \"any.mp3\"",
                "",
                "[[track]]",
                "file = \"spider.mp3\"",
                "fighters = [22, 309,",
                "  1005]",
            });

            var clip = Decode(tone, 5, 100, 35);
            // From 5 s, the 80 s tone has 75 s left, so a 35 s cap gives a 35 s clip.
            double want = Math.Min(35, 75);
            Check("decoded from 5 s, at most 45 s", Math.Abs(clip.Seconds - want) < 0.1, $"{clip.Seconds:0.00} s");
            var clip2 = Decode(tone, 5, 100, 35);
            float tail = 0;
            // The last 200 samples are the end of the fade and should be close to zero.
            for (int i = clip2.Samples.Length - 200; i < clip2.Samples.Length; i++) tail = Math.Max(tail, Math.Abs(clip2.Samples[i]));
            Check("long song: saved part is the walkout length and fades out", Math.Abs(clip2.Seconds - 35) < 0.1 && tail < 0.01, $"{clip2.Seconds:0.00} s, tail {tail:0.0000}");

            var peaks = ComputePeaks(tone);
            // 80 s in 50 ms columns gives 1600 columns; the check allows two fewer.
            Check("peaks cover the whole song", Math.Abs(peaks.Seconds - 80) < 0.1 && peaks.Max.Length >= 1598 && peaks.Max.Max() > 0.1f, $"{peaks.Seconds:0.00} s, {peaks.Max.Length} columns");

            string outName = SafeName("Test Fighter");
            string outPath = Path.Combine(music, outName);
            EncodeM4a(clip, outPath);
            double probed = DurationOf(outPath);
            Check("m4a written, duration = min(45 s, song - 5 s)", File.Exists(outPath) && Math.Abs(probed - want) < 0.3, $"{probed:0.00} s, {new FileInfo(outPath).Length / 1024} KB");
            Check("original file untouched", new FileInfo(tone).Length == toneBytes);

            SetEntry(toml, new Entry("Test Fighter", outName, new List<int> { 7, 1007 }, 5, 100, tone));

            var lines = ReadLines(toml);
            var m = Parse(lines);
            Check("toml parses as the game does",
                m.Tracks.GetValueOrDefault(7) == outName && m.Tracks.GetValueOrDefault(1007) == outName
                && m.Tracks.GetValueOrDefault(5) == "hand.mp3" && m.Tracks.GetValueOrDefault(22) == "spider.mp3"
                && m.Tracks.GetValueOrDefault(1005) == "spider.mp3" && m.Any == "any.mp3");
            Check("comments and other entries kept", lines.Contains("# my own notes") && lines.Any(l => l.Contains("# keep me")) && lines.Contains("volume = 0.8"));

            SetEntry(toml, new Entry("Test Fighter", outName, new List<int> { 7, 1007 }, 6, 90, tone));
            // After the second save, exactly one marker line may remain, and its start and
            // loudness must be the new 6 and 90.
            Check("saving again replaces, no duplicate", OwnEntries(ReadLines(toml)).Count == 1 && ReadLines(toml).Count(l => l.StartsWith(Marker)) == 1);
            var e1 = OwnEntries(ReadLines(toml)).Single();
            Check("start and loudness remembered", e1.Start == 6 && e1.Loudness == 90 && e1.Source == tone);

            string? removed = RemoveEntry(toml, "Test Fighter");
            // RemoveEntry only edits the toml; the clip file is deleted here by name.
            if (removed != null) File.Delete(Path.Combine(music, removed));
            m = Parse(ReadLines(toml));
            Check("remove: entry and m4a gone, rest kept", !m.Tracks.ContainsKey(7) && !File.Exists(outPath) && m.Tracks.GetValueOrDefault(5) == "hand.mp3" && m.Tracks[22] == "spider.mp3");
            Check("original still there after remove", File.Exists(tone));

            // This writes to the launcher's real settings, not to the test directory.
            EnableInGame();   // false when it was already on
            Check("ufc3_fighter_music switched on", new Toml().GetBool("ufc3_fighter_music", false));

            // real roster, and DLC fighter ids against the installed DLC
            if (Paths.AssetsReady)
            {
                var roster = Roster.Load(Paths.Assets, Paths.Mods, "EN", Paths.UserData);
                Check("roster read from game files", roster.Count > 100, $"{roster.Count} fighters, e.g. " + string.Join(", ", roster.Take(3).Select(r => r.Name + " [" + string.Join(',', r.Ids) + "]")));
                var stp = roster.FirstOrDefault(r => r.Name.Contains("St-Pierre", StringComparison.OrdinalIgnoreCase));
                if (stp != null) log.Add("INFO " + stp.Name + ": ids " + string.Join(',', stp.Ids));

                string dlcDir = Path.Combine(Paths.UserData, "0000000000000000", "5451087D", "00000002");
                var dlcIds = Directory.Exists(dlcDir)
                    ? Directory.GetFiles(dlcDir, "PlayerParamDLC*.bin", SearchOption.AllDirectories)
                        .Select(f => { string n = Path.GetFileNameWithoutExtension(f)[14..]; return int.TryParse(n, out int v) ? v : -1; })
                        .Where(n => n > 0).Distinct().OrderBy(n => n).ToList()
                    : new List<int>();
                if (dlcIds.Count > 0)
                {
                    var slots = roster.SelectMany(UFC3Launcher.Tabs.MusicTab.Slots).ToList();
                    var missing = dlcIds.Where(id => !slots.Any(s => s.Ids.Contains(id))).ToList();
                    // Each installed DLC id must appear in exactly one slot of the roster.
                    Check("DLC fighters listed (one slot each)", missing.Count == 0 && slots.Count(s => s.Ids.Any(dlcIds.Contains)) == dlcIds.Count,
                        $"{dlcIds.Count} installed" + (missing.Count > 0 ? ", missing " + string.Join(',', missing) : ""));
                    foreach (var s in slots.Where(s => s.Ids.Any(dlcIds.Contains)).OrderBy(s => s.Ids[0]))
                        log.Add($"INFO DLC {s.Ids[0]}: {s.Name}");
                }
                else log.Add("INFO no DLC installed in " + Paths.UserData + ", DLC roster not tested");
            }
            else log.Add("INFO no game files here, roster not tested");
        }
        catch (Exception ex) { log.Add("FAIL exception: " + ex); fails++; }
        log.Add(fails == 0 ? "ALL PASS" : fails + " FAILED");
        // The log goes next to the launcher, and the return value is an exit code: 0 when every
        // check passed, 1 otherwise, including when an exception stopped the run.
        File.WriteAllLines(Path.Combine(Paths.Root, "music-selftest-log.txt"), log);
        return fails == 0 ? 0 : 1;
    }
}
