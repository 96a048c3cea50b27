// Stands in for NAudio.WinMM's WaveOutEvent: a sound device that plays to no speaker, pulling its provider in real time.
using System.Diagnostics;

namespace NAudio.Wave;

/// <summary>
/// A player that reads its provider at the provider's own rate on a thread of its own, so the
/// position, Stop and PlaybackStopped go as on a playing device.
/// </summary>
public sealed class WaveOutEvent : IDisposable
{
    // the handlers touch the window: NAudio raises the event where the player was made
    readonly SynchronizationContext? context = SynchronizationContext.Current;
    readonly ManualResetEventSlim stopping = new();
    IWaveProvider? source;
    Thread? thread;
    long played;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => source = waveProvider;

    public void Play()
    {
        if (thread != null) return;
        thread = new Thread(Pump) { IsBackground = true, Name = "WaveOutEvent" };
        thread.Start();
    }

    /// <summary>Bytes of the provider heard so far.</summary>
    public long GetPosition() => Interlocked.Read(ref played);

    /// <summary>Ends the playback and waits for the reading to end, so the provider can be disposed after.</summary>
    public void Stop()
    {
        stopping.Set();
        if (thread != null && thread != Thread.CurrentThread) thread.Join();
    }

    public void Dispose() => Stop();

    void Pump()
    {
        Exception? error = null;
        try
        {
            var format = source!.WaveFormat;
            var buf = new byte[Math.Max(format.BlockAlign, format.AverageBytesPerSecond / 20 / format.BlockAlign * format.BlockAlign)]; // 50 ms
            var clock = Stopwatch.StartNew();
            long read = 0;
            int n;
            while (!stopping.IsSet && (n = source.Read(buf, 0, buf.Length)) > 0)
            {
                read += n;
                // a buffer counts as heard once its time has passed
                var due = TimeSpan.FromSeconds((double)read / format.AverageBytesPerSecond) - clock.Elapsed;
                if (due > TimeSpan.Zero && stopping.Wait(due)) break;
                Interlocked.Exchange(ref played, read);
            }
        }
        catch (Exception ex) { error = ex; }
        var args = new StoppedEventArgs(error);
        if (context != null) context.Post(_ => PlaybackStopped?.Invoke(this, args), null);
        else PlaybackStopped?.Invoke(this, args);
    }
}
