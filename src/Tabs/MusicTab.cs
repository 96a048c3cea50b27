using NAudio.Wave;
using NAudio.Wave.SampleProviders;
namespace UFC3Launcher.Tabs;

/// <summary>
/// Walkout music per fighter: the fighter list on the right, and for the selected one the song, the part of it
/// that plays, how loud, then Save. The cut window sits under the waveform: dropping it at a point of the song
/// plays those 35 seconds at once, the way the game plays them.
/// </summary>
public class MusicTab : ILauncherTab
{
    /// <summary>
    /// Labels for known roster numbers. Other entries of a fighter that are not the main one are labelled
    /// "Version 2", "Version 3"...
    /// </summary>
    static readonly Dictionary<int, string> VersionNames = new() { [141] = "Classic", [193] = "Classic", [194] = "Prime", [195] = "Prime", [197] = "Prime", [199] = "Rookie" };
    static readonly string[] LoudNames = ["Quieter (70%)", "Normal (100%)", "Louder (130%)"];
    static readonly int[] LoudValues = [70, 100, 130];

    // A fighter's list rows: each DLC id on its own, then the labelled or numbered extra entries,
    // then the main entry under the fighter's name and the 300-399 ids under "<name> (PRIDE)".
    internal static IEnumerable<RosterFighter> Slots(RosterFighter f)
    {
        // When the fighter also has an ordinary id, or has several DLC ids, each DLC row gets
        // "(DLC)" so it differs from the main row.
        var disc = f.Ids.Any(i => !f.DlcIds.Contains(i) && i < 1000);
        foreach (var i in f.DlcIds.OrderBy(i => i))
            yield return new(disc || f.DlcIds.Count > 1 ? f.Name + " (DLC" + (f.DlcIds.Count > 1 ? " " + i : "") + ")" : f.Name, [i]);
        // PRIDE ids are kept out of the entries: they get their own row. The ids without a label make the
        // main row; if all have one, the lowest does.
        var entries = f.Ids.Where(i => i < 1000 && (i < 300 || i > 399)).OrderBy(i => i).ToList();
        var pride = f.Ids.Where(i => i is >= 300 and <= 399).ToList();
        var main = entries.Where(i => !VersionNames.ContainsKey(i)).ToList();
        // When every entry has a label, the lowest one also takes the plain name. For example,
        // {194, 199} gives "Name (Rookie)" and "Name" for 194.
        if (main.Count == 0 && entries.Count > 0) main.Add(entries[0]);
        var n = 1;
        foreach (var i in entries.Where(i => !main.Contains(i)))
            yield return new(f.Name + " (" + (VersionNames.TryGetValue(i, out var lbl) ? lbl : "Version " + ++n) + ")", [i]);
        if (main.Count > 0) yield return new(f.Name, main);
        if (pride.Count > 0) yield return new(f.Name + " (PRIDE)", pride);
    }

    public string Title => "Music";
    public Control View => root;
    readonly Panel root = new() { BackColor = Theme.Bg, Padding = new(Theme.S(28), Theme.S(4), Theme.S(28), Theme.S(16)) };

    readonly TextBox search = new() { Dock = DockStyle.Top, BackColor = Theme.Surface, ForeColor = Theme.Ink, BorderStyle = BorderStyle.FixedSingle, Font = Theme.Body };
    readonly DarkCheck onlySongs = new() { Text = "Only fighters with a song", AutoSize = true, Dock = DockStyle.Bottom };
    readonly DarkList list = new() { Dock = DockStyle.Fill };
    readonly Label listNote = Ui.Text("", false, 260);

    readonly Label name = new DimLabel { AutoSize = true, Font = Theme.Font(14, true), ForeColor = Theme.Ink, MaximumSize = new(Theme.S(340), 0), Margin = new(0, 0, 0, Theme.S(2)) };
    readonly Label ids = Ui.Text("", false, 340);
    readonly Label current = Ui.Text("", false, 340);
    readonly Label picked = Ui.Text("", false, 340);
    readonly WaveformBar wave = new() { Margin = new(0, Theme.S(8), 0, Theme.S(4)) };
    readonly Label info = Ui.Text("", false, 340);
    readonly System.Windows.Forms.Timer tick = new() { Interval = 40 };

    readonly DarkCombo loud = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(180) };
    readonly FlatButton choose;
    readonly FlatButton playBtn;
    readonly FlatButton stopBtn;
    readonly FlatButton save;
    readonly FlatButton remove;
    readonly Label status = Ui.Text("", false, 340);
    readonly FlowLayoutPanel detail = new()
    { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(Theme.S(20), 0, 0, 0), BackColor = Theme.Bg };

    List<Row> rows = [];                                         // one row per fighter slot
    string? rosterError;
    string? srcPath;                                             // the song to cut: the game's, or yours
    double startSec;                                             // where in it the 35 seconds start
    /// <summary>
    /// loading mutes the list's selection event during a refill, and sample keeps the made-up rows
    /// from ever reading the real files.
    /// </summary>
    bool busy, loading, sample;
    Music.Peaks? peaks;                                          // the waveform of the loaded song (null while there is none)
    string? peaksPath;
    CancellationTokenSource? peaksCts;                           // cancels a reading that is no longer for the present file

    /// <summary>
    /// One playback for the whole tab: dropping the window again, choosing another song or closing the tab
    /// stops the one that is going. The clip it played is kept so that listening to it cuts nothing again.
    /// </summary>
    WaveOutEvent? player;
    MusicClip? clipCache;
    (string path, double start, int pct) clipKey;
    int dropVersion;                                             // counts the drops to hear: only the last window is wanted
    IDisposable? playOwner;                                      // the file a whole-song playback reads from: closed with it
    double playOffset;                                           // where in the song the file's beginning is: 0 whole, the drop's Start a window
    int bytesPerSec;                                             // of the stream playing, to show where it is

    /// <summary>One row of the list: a fighter slot and the song mapped to it.</summary>
    sealed class Row
    {
        public RosterFighter F = null!;
        public string? Song;                                     // the ♪ mark: the track file this fighter's walkout is made from
        public override string ToString() => F.Name + (Song != null ? "  ♪" : "");
    }

    public MusicTab()
    {
        choose = Ui.Btn("Choose song...", (_, _) => ChooseSong(), 150);
        playBtn = Ui.Btn("Play whole song", (_, _) => PlayWhole(), 130);
        stopBtn = Ui.Btn("Stop", (_, _) => { StopPlayer(); UpdateButtons(); }, 70);
        save = Ui.Primary(Ui.Btn("Save", (_, _) => Save(), 90));
        remove = Ui.Btn("Remove song", (_, _) => RemoveSong(), 120);

        search.TextChanged += (_, _) => Refill();
        onlySongs.CheckedChanged += (_, _) => Refill();
        list.SelectedIndexChanged += (_, _) => { if (!loading) ShowSelected(); };

        // Drag the window, and it plays from the drop: a drag is a listen.
        wave.DragStarted += () => { dropVersion++; StopPlayer(); UpdateButtons(); }; // the last drag is the only one to hear
        wave.Dropped += () => { startSec = wave.Start; UpdateInfo(); PlayWindow(); };
        wave.WindowClicked += () => { if (player != null) { StopPlayer(); UpdateButtons(); } else PlayWindow(); }; // hear the 35 s again without moving it
        tick.Tick += (_, _) => Tick();
        detail.SizeChanged += (_, _) => FitWidth(); // the waveform and its text follow the panel's width
        loud.Items.AddRange(LoudNames);
        loud.SelectedIndex = 1;

        detail.Controls.Add(Ui.Head("Walkout song"));
        detail.Controls.Add(name);
        detail.Controls.Add(current);
        detail.Controls.Add(choose);
        detail.Controls.Add(picked);
        detail.Controls.Add(wave);
        detail.Controls.Add(info);
        detail.Controls.Add(FormRow("Loudness", loud, null));
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Margin = new(0, Theme.S(4), 0, 0), MaximumSize = new(Theme.S(560), 0) };
        buttons.Controls.AddRange([playBtn, stopBtn, save, remove]);
        detail.Controls.Add(buttons);
        detail.Controls.Add(status);
        detail.Controls.Add(Ui.AutoBtn("Open music folder", (_, _) => Ui.OpenFolder(Music.Dir())));
        detail.HorizontalScroll.Enabled = false;
        detail.HorizontalScroll.Visible = false; // a panel taller than its area still shows its vertical scroll bar

        var side = new Panel { Dock = DockStyle.Right, Width = Theme.S(300), BackColor = Theme.Bg, Padding = new(0, 0, Theme.S(6), 0) };
        var box = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new(1) };
        box.Controls.Add(list);
        var top = new Panel { Dock = DockStyle.Top, Height = Theme.S(58), BackColor = Theme.Bg };
        top.Controls.Add(search);
        top.Controls.Add(new DimLabel { Text = "Search fighters", Dock = DockStyle.Top, Height = Theme.S(24), ForeColor = Theme.Muted });
        onlySongs.Dock = DockStyle.Bottom;
        onlySongs.Height = Theme.S(30);

        search.Margin = Padding.Empty;
        side.Controls.Add(box);                                  // Fill first: under the Bottom and Top strips
        side.Controls.Add(onlySongs);
        side.Controls.Add(top);
        root.Controls.Add(detail); // Fill first, then the side strip
        root.Controls.Add(side);
        root.Disposed += (_, _) => { StopPlayer(); tick.Dispose(); };
        ShowSelected();
    }

    /// <summary>A field next to its label, with an optional hint after it.</summary>
    static Control FormRow(string label, Control c, string? hint)
    {
        var row = new FlowLayoutPanel
        { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new(0, Theme.S(6), 0, Theme.S(2)) };
        row.Controls.Add(new DimLabel { Text = label, AutoSize = false, Width = Theme.S(80), Height = Theme.S(26), ForeColor = Theme.Ink, TextAlign = ContentAlignment.MiddleLeft });
        c.Margin = new(0, Theme.S(1), Theme.S(10), 0);
        row.Controls.Add(c);
        if (hint != null)
            row.Controls.Add(new DimLabel { Text = hint, AutoSize = false, Width = Theme.S(170), Height = Theme.S(26), ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft });
        return row;
    }

    public void OnShown()
    {
        if (sample) return; // the sample list stays as it is
        rosterError = null;                                      // re-check: the game files may be there now
        var keep = Selected?.F.Name;
        try
        {
            if (!Paths.AssetsReady) throw new FileNotFoundException("Set up the game files first (Setup tab): the fighter list is read from them.");
            var roster = Roster.Load(Paths.Assets, Paths.Mods, "EN", Paths.UserData);
            // Every fighter becomes one Row per slot from Slots, sorted by row name ignoring case.
            rows = roster.SelectMany(Slots).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Select(f => new Row { F = f }).ToList();
        }
        catch (Exception ex) { rows = []; rosterError = ex.Message; }
        Reload(keep);
    }

    /// <summary>
    /// For the store's screenshots: a made-up roster, with one fighter selected and a song, cut and status shown.
    /// </summary>
    public void PreviewSample()
    {
        sample = true;
        string[] names = ["Anderson Silva", "Brock Lesnar", "Chuck Liddell", "Dan Henderson", "Fedor Emelianenko", "Forrest Griffin",
            "Frank Mir", "Georges St-Pierre", "Hector Lombard", "Jon Jones", "Kazushi Sakuraba", "Mark Coleman", "Mirko Cro Cop",
            "Quinton Jackson", "Randy Couture", "Rich Franklin", "Tito Ortiz", "Wanderlei Silva"];
        // Every third fighter gets three ids, so the sample shows a PRIDE row (310+i) next to the
        // plain one.
        rows = names.SelectMany((s, i) => Slots(new(s, i % 3 == 0 ? [10 + i, 310 + i, 1010 + i] : [10 + i])))
            .Select((f, i) => new Row { F = f, Song = i % 4 == 1 ? "song.m4a" : null }).ToList();
        Reload("Georges St-Pierre");
        if (Selected is { } r)
        {
            name.Text = r.F.Name;
            srcPath = @"C:\Music\Walkout.mp3";
            picked.Text = "Song: Walkout.mp3";
            startSec = 45;
            wave.SetPeaks(SamplePeaks());
            wave.Start = 45;
            wave.Playhead = 62;
            UpdateInfo();
            current.Text = "Now: Walkout.mp3";
            status.Text = "Saved. Turned on Fighter walkout music in Settings.";
            UpdateButtons();
            // Set after UpdateButtons, which keeps Remove off for sample rows, so the picture
            // shows both enabled.
            save.Enabled = remove.Enabled = true;
        }
    }

    Row? Selected => list.SelectedItem as Row;

    void Reload(string? keep)
    {
        // Sample rows keep their made-up songs instead of the mapping.
        if (!sample) ApplyMapping();
        Refill(keep);
    }

    /// <summary>
    /// Reads the toml into the rows: a row's song is the first track mapped to any of its ids.
    /// </summary>
    void ApplyMapping()
    {
        var map = Music.Parse(Music.ReadLines(Music.TomlFile(null)));
        // Ids are tried in the slot's order; unmapped ids give null, and the first mapped one
        // wins.
        foreach (var r in rows) r.Song = r.F.Ids.Select(i => map.Tracks.GetValueOrDefault(i)).FirstOrDefault(s => s != null);
    }

    void Refill(string? keep = null)
    {
        var narrow = keep == null;                               // a search or the filter: the fighter shown is not reloaded
        keep ??= Selected?.F.Name; // a row is never put back under another fighter than the one it was
        loading = true;
        var q = search.Text.Trim();
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var f in rows)
        {
            if (onlySongs.Checked && f.Song == null) continue;
            if (q.Length > 0 && !f.F.Name.Contains(q, StringComparison.OrdinalIgnoreCase) && !f.F.Ids.Any(i => i.ToString().Contains(q))) continue;
            list.Items.Add(f);
        }
        list.EndUpdate();
        // Rows are matched by name, so of two rows with the same label the first is selected.
        var at = keep == null ? -1 : list.Items.Cast<Row>().ToList().FindIndex(r => r.F.Name == keep);
        if (at >= 0) list.SelectedIndex = at;
        loading = false;
        listNote.Text = "";
        if (!narrow || keep == null || Selected?.F.Name != keep) ShowSelected(); // else their unsaved song and its playback stay
    }

    void ShowSelected()
    {
        if (Selected is not { } r)
        {
            // A roster error takes the place of the fighter name, ahead of the other hints.
            name.Text = rosterError ?? (rows.Count == 0 ? "No fighters found." : "Pick a fighter on the left.");
            ids.Text = ""; current.Text = ""; picked.Text = "";
        }
        else
        {
            name.Text = r.F.Name;
            ids.Text = "";
            // "Already has a music": the fighter_music.toml map entry - every row of a fighter counts as it.
            // Sample rows are fakes: they never read the real mapping.
            var own = sample ? null : Music.OwnEntries(Music.ReadLines(Music.TomlFile(null))).FirstOrDefault(e => e.Name.Equals(r.F.Name, StringComparison.OrdinalIgnoreCase));
            current.Text = r.Song == null ? "Now: the game's normal walkout music."
                : "Now: " + (own != null && File.Exists(own.Source) ? Path.GetFileName(own.Source) : r.Song) + (own != null ? "" : " (set by hand)");
            if (own != null && !sample)
            {
                if (File.Exists(own.Source)) { srcPath = own.Source; picked.Text = "Song: " + Path.GetFileName(own.Source); }
                else { srcPath = null; picked.Text = "The original file was moved. Choose it again to change the song."; }
                startSec = own.Start;
                SelectLoud(own.Loudness);
            }
            else if (!sample) { srcPath = null; picked.Text = "No song chosen."; startSec = 0; SelectLoud(100); }
        }
        StopPlayer();                                            // another fighter: the song from here on is theirs
        if (!sample) LoadPeaks();
        UpdateButtons();
    }

    void UpdateButtons()
    {
        var ok = Selected is { } && !busy;
        choose.Enabled = ok;
        playBtn.Enabled = ok && srcPath != null;
        stopBtn.Enabled = player != null;
        save.Enabled = ok && srcPath != null;
        // The toml is read again on every call. Remove needs an entry made here, not only a
        // hand-written mapping.
        remove.Enabled = ok && Selected?.Song != null && !sample && Music.OwnEntries(Music.ReadLines(Music.TomlFile(null))).Any(e => e.Name.Equals(Selected!.F.Name, StringComparison.OrdinalIgnoreCase));
    }

    void SelectLoud(int pct)
    {
        var i = Array.IndexOf(LoudValues, pct);
        // An unknown percentage falls back to Normal.
        loud.SelectedIndex = i >= 0 ? i : 1;
    }

    void ChooseSong()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Choose a walkout song",
            Filter = "Audio (*.mp3;*.m4a;*.flac;*.wav;*.wma)|*.mp3;*.m4a;*.flac;*.wav;*.wma|All files|*.*",
        };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        srcPath = dlg.FileName;
        picked.Text = "Song: " + Path.GetFileName(srcPath);
        clipCache = null;                                        // another file: the old cut is no use
        status.Text = "";
        // A new song starts its window at 0; ApplyPeaks later clamps it to the song.
        startSec = 0;
        StopPlayer();                                            // another song: the one going is of the fighter before
        LoadPeaks();
        UpdateButtons();
    }

    bool ReadSettings(out double start, out int pct)
    {
        // Math.Max covers SelectedIndex -1, which would otherwise index before the array.
        pct = LoudValues[Math.Max(0, loud.SelectedIndex)];
        start = startSec; // the drag sets it; it is kept everywhere (info line and Save) through here
        return true;
    }

    /// <summary>
    /// While busy, Stop stays as it is so a playback can still be stopped. Leaving busy recomputes
    /// every button from the current state.
    /// </summary>
    void SetBusy(bool b) { busy = b; choose.Enabled = save.Enabled = remove.Enabled = !b; if (b) playBtn.Enabled = false; if (!b) UpdateButtons(); }

    /// <summary>Refills the fighter's shown name and walkout line without dropping the status text (the Save did).</summary>
    void ShowSelectedKeepStatus() { var s = status.Text; ShowSelected(); status.Text = s; }

    /// <summary>The cut for this song and settings, kept: listening to it again never cuts (or converts) again.</summary>
    async Task<MusicClip?> GetClip(double startSec, int pct)
    {
        // The key is taken before the await and holds the path the clip is cut from. A song chosen
        // during the decode therefore never matches this clip.
        var key = (srcPath, startSec, pct);
        if (clipCache != null && clipKey == key) return clipCache;
        var path = srcPath!;
        var clip = await Task.Run(() => Music.Decode(path, startSec, pct, Music.SaveSeconds));
        clipCache = clip;
        clipKey = key;
        return clip;
    }

    /// <summary>
    /// Plays the 35 s from the box, as the cut the game gets - the listener hears the walkout they
    /// are saving. The cut is kept: listening again does not read it.
    /// </summary>
    async void PlayWindow()
    {
        if (srcPath == null || busy || !ReadSettings(out var startSec, out var pct)) return;
        // Each call takes a new number, so a slower earlier read sees a mismatch and does not
        // play.
        var ver = ++dropVersion;                                 // a drag in flight moves the next: hear the last one
        try
        {
            SetBusy(true);
            status.Text = "Reading the song...";
            var clip = await GetClip(startSec, pct);
            // Busy ends before the staleness check, so even a stale read frees the buttons.
            SetBusy(false);
            if (clip == null || ver != dropVersion) return;      // they dragged on while it was read
            StopPlayer();
            var w = new WaveOutEvent();
            var q = new SampleToWaveProvider16(new Music.ClipProvider(clip, Music.SaveSeconds));
            w.Init(q);
            bytesPerSec = q.WaveFormat.AverageBytesPerSecond;
            playOffset = startSec; // a drop's file reads from the drop; the window is in the whole song
            // Compared with w: an old player's stop event arriving after a new one started does
            // nothing.
            w.PlaybackStopped += (_, _) => { if (player == w) { StopPlayer(); UpdateButtons(); } };
            player = w;
            w.Play();
            tick.Start();
            status.Text = "Playing from " + Music.FormatTime(startSec) + " to the cut-off, as in the game.";
            UpdateButtons();
        }
        catch (Exception ex) { SetBusy(false); StopPlayer(); UpdateButtons(); status.Text = "Could not play that file: " + ex.Message; }
    }

    /// <summary>
    /// Plays the whole source song from its beginning. No cut, no fade: the player reads the file as it decodes.
    /// </summary>
    void PlayWhole()
    {
        if (srcPath == null || busy) return;
        try
        {
            StopPlayer();
            dropVersion++;                                       // a drag's read in flight is about the window, not this
            var src = Music.OpenStream(srcPath, 0, out var owner);
            // If Init throws, the catch's StopPlayer closes this owner, because it is already
            // stored.
            playOwner = owner;                                   // before Init: a failed one is closed by StopPlayer
            var w = new WaveOutEvent();
            w.Init(src);
            bytesPerSec = src.WaveFormat.AverageBytesPerSecond;
            playOffset = 0; // no cut, no fade: the player reads the file
            w.PlaybackStopped += (_, _) => { if (player == w) { StopPlayer(); UpdateButtons(); } };
            player = w;
            w.Play();
            tick.Start();
            status.Text = "Playing the whole song.";
            UpdateButtons();
        }
        catch (Exception ex) { StopPlayer(); UpdateButtons(); status.Text = "Could not play that file: " + ex.Message; }
    }

    /// <summary>Where the playback is, in the box: it follows what is heard. The song's end is the play's end.</summary>
    void Tick()
    {
        if (player == null || bytesPerSec == 0) return;
        // Bytes played divided by bytes per second gives seconds into the stream. At 176400 B/s,
        // 441000 bytes is 2.5 s, so a window dropped at 45 s shows 47.5 s.
        var t = playOffset + (double)player.GetPosition() / bytesPerSec;
        // Duration is 0 without peaks, and then the end check is skipped.
        if (wave.Duration > 0 && t > wave.Duration) { StopPlayer(); UpdateButtons(); return; }
        wave.Playhead = t;
    }

    /// <summary>The box and its text follow the panel's width, within bounds.</summary>
    void FitWidth()
    {
        // The waveform stays between 300 and 620 scaled pixels, whatever the panel's width.
        var width = Math.Clamp(detail.ClientSize.Width - detail.Padding.Left - Theme.S(26), Theme.S(300), Theme.S(620));
        wave.Width = width;
        info.MaximumSize = new(width, 0);
    }

    void LoadPeaks()
    {
        // The previous read is cancelled first, even when no new one follows.
        peaksCts?.Cancel();
        var path = srcPath;
        if (path == null) { peaks = null; peaksPath = null; wave.Message = "Choose a song to see it here."; wave.SetPeaks(null); UpdateInfo(); return; }
        if (peaks != null && peaksPath == path) { ApplyPeaks(peaks); return; } // reloading the fighter: nothing to decode again
        wave.Message = "Reading the song...";
        wave.SetPeaks(null);
        UpdateInfo();
        // Each read gets its own source; the callback checks that one, so an old read cannot be
        // revived by a later one.
        var cts = peaksCts = new CancellationTokenSource();
        // The continuation runs on the UI context, because it touches the controls.
        Task.Run(() => Music.ComputePeaks(path, cts.Token)).ContinueWith(t =>
        {
            if (cts.IsCancellationRequested || srcPath != path) return; // chosen another file while it was read
            if (t.IsFaulted) { wave.Message = "Could not read this file."; wave.SetPeaks(null); UpdateInfo(); return; }
            peaks = t.Result;
            peaksPath = path;
            ApplyPeaks(peaks);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    void ApplyPeaks(Music.Peaks p)
    {
        wave.SetPeaks(p); // clamps the window to the song
        wave.Start = startSec; // sets it back: the window is where it was at a refill, already clamped
        // Read back, so startSec holds the clamped start the box shows.
        startSec = wave.Start;
        UpdateInfo();
    }

    void UpdateInfo()
    {
        if (wave.Duration <= 0) { info.Text = srcPath == null ? "" : wave.Message; return; }
        // For example, start 45 with a 35-second window plays 45 s to 80 s of the song.
        info.Text = $"Drag the box to the part you want. It plays when you let go. Plays {Music.FormatTime(startSec)} to {Music.FormatTime(startSec + wave.Window)} (about {(int)Math.Round(wave.Window)} s).";
    }

    /// <summary>
    /// A four-minute song with a quiet start and sections, so a synthetic file gets a waveform
    /// worth photographing.
    /// </summary>
    static Music.Peaks SamplePeaks()
    {
        const int n = 5040; // 252 s at 50 ms
        var p = new Music.Peaks { Min = new float[n], Max = new float[n], Seconds = n * 0.05 };
        // A fixed seed gives the same picture every time.
        var rnd = new Random(7);
        for (var i = 0; i < n; i++)
        {
            // A slow swell, louder from 45 s to 140 s and quieter for the first 12 s, scaled by
            // 70-100 % noise per point.
            double t = i * 0.05, env = 0.25 + 0.35 * Math.Abs(Math.Sin(t / 9)) + (t is > 45 and < 140 ? 0.25 : 0) + (t < 12 ? -0.15 : 0);
            p.Max[i] = (float)Math.Clamp(env * (0.7 + 0.3 * rnd.NextDouble()), 0.02, 1);
            p.Min[i] = -(float)Math.Clamp(env * (0.7 + 0.3 * rnd.NextDouble()), 0.02, 1);
        }
        return p;
    }

    /// <summary>
    /// The playback goes first (PlaybackStopped then sees it is not the current one); then timer, owner and box
    /// are put straight.
    /// </summary>
    void StopPlayer()
    {
        var w = player;
        // Cleared before Stop, so the PlaybackStopped that Stop raises fails its player == w test.
        player = null;
        tick.Stop();
        try { w?.Stop(); w?.Dispose(); } catch { }
        try { playOwner?.Dispose(); } catch { } // only after the stop: the stream still reads this file until then
        playOwner = null;
        wave.Playhead = -1;
    }

    async void Save()
    {
        if (Selected is not { } r || srcPath == null || busy || !ReadSettings(out var startSec, out var pct)) return;
        StopPlayer();
        try
        {
            SetBusy(true);
            status.Text = "Cutting and converting...";
            var dir = Music.Dir();
            var file = Music.SafeName(r.F.Name);
            var path = Path.Combine(dir, file);
            // With unchanged settings this is the very clip just heard, so the saved file is what
            // was listened to.
            var clip = (await GetClip(startSec, pct))!;
            await Task.Run(() => Music.EncodeM4a(clip, path, 256000));
            // The entry maps every id of the row, so all of them play the new file.
            Music.SetEntry(Music.TomlFile(dir), new(r.F.Name, file, r.F.Ids.ToList(), startSec, pct, srcPath!));
            var enabled = Music.EnableInGame();
            status.Text = $"Saved {file} ({Music.FormatTime(clip.Seconds)}, ends with a short fade)." +
                (enabled ? " \"Fighter walkout music\" was off: it is on now." : "");
            SetBusy(false);
            // Reload calls ApplyMapping, which refreshes the ♪ marks; the next line then refills
            // the details and keeps the Save status.
            Reload(r.F.Name);                                    // the ♪ mark and the kept status line
            ShowSelectedKeepStatus();
        }
        catch (Exception ex) { SetBusy(false); status.Text = "Could not save: " + ex.Message; }
    }

    void RemoveSong()
    {
        if (Selected is not { } r || busy) return;
        if (DarkBox.Show("Remove the walkout song of " + r.F.Name + "? The game goes back to its own music for this fighter. "
                + "Your original file is not touched.", "Undisputed Launcher", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        StopPlayer();
        try
        {
            var dir = Music.Dir();
            // The file is not touched while any fighter's entry still points to it - the shared name may be several fighters' walkout.
            var file = Music.RemoveEntry(Music.TomlFile(dir), r.F.Name);
            var map = Music.Parse(Music.ReadLines(Music.TomlFile(dir)));
            // The converted copy is deleted only when it is this fighter's own file name and
            // neither a track nor Any still names it.
            if (!string.IsNullOrEmpty(file) && file == Music.SafeName(r.F.Name) && !map.Tracks.Values.Contains(file) && map.Any != file)
            {
                var path = Path.Combine(dir, file);
                if (File.Exists(path)) File.Delete(path); // their own converted copy only
            }
            Reload(r.F.Name);
            // r is the same Row that ApplyMapping just refreshed, so Song here is whatever the
            // toml still maps after the removal.
            status.Text = r.Song == null ? "Song removed." : "Song removed here, but fighter_music.toml still maps this fighter to " + r.Song + " by hand.";
        }
        catch (Exception ex) { status.Text = "Could not remove: " + ex.Message; }
    }
}
