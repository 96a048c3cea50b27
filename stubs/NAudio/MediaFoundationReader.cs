// Stands in for NAudio.Wasapi's MediaFoundationReader: ffmpeg decodes the song to a temporary 16-bit WAV that NAudio.Core reads.
namespace NAudio.Wave;

/// <summary>
/// A song of any format ffmpeg reads (mp3, m4a, flac, wav, wma) as 16-bit PCM at its own rate and
/// channels, seekable, with its length.
/// </summary>
public sealed class MediaFoundationReader : WaveStream
{
    readonly string temp = Path.Combine(Path.GetTempPath(), "ufc3-mf-" + Guid.NewGuid().ToString("N") + ".wav");
    readonly WaveFileReader wav;
    readonly WaveFormat format;

    public MediaFoundationReader(string file)
    {
        try
        {
            // sound only: a cover picture is no song, and a file with no sound fails ("does not contain any stream")
            Ffmpeg.Run("-i " + Ffmpeg.Quote(file) + " -vn -sn -dn -c:a pcm_s16le -f wav " + Ffmpeg.Quote(temp));
            wav = new WaveFileReader(temp);
            // ffmpeg marks more than two channels as "extensible"; the bytes are plain 16-bit PCM all the same
            format = new WaveFormat(wav.WaveFormat.SampleRate, 16, wav.WaveFormat.Channels);
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
    }

    public override WaveFormat WaveFormat => format;
    public override long Length => wav.Length;

    public override long Position
    {
        get => wav.Position;
        set => wav.Position = value;
    }

    public override int Read(byte[] buffer, int offset, int count) => wav.Read(buffer, offset, count);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            wav.Dispose();
            File.Delete(temp);
        }
        base.Dispose(disposing);
    }
}
