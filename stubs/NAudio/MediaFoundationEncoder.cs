// Stands in for NAudio.Wasapi's MediaFoundationEncoder: the PCM is piped to ffmpeg, which writes AAC in an .m4a.
namespace NAudio.Wave;

/// <summary>AAC encoding into an MP4 audio file.</summary>
public static class MediaFoundationEncoder
{
    /// <summary>Encodes the whole of a PCM provider as AAC at this bit rate into outputFile (.m4a).</summary>
    public static void EncodeToAac(IWaveProvider inputProvider, string outputFile, int desiredBitRate)
    {
        var f = inputProvider.WaveFormat;
        string raw = f.Encoding == WaveFormatEncoding.IeeeFloat ? "f32le" : "s" + f.BitsPerSample + "le";
        Ffmpeg.Run($"-f {raw} -ar {f.SampleRate} -ac {f.Channels} -i pipe:0 -c:a aac -b:a {desiredBitRate} -f mp4 " + Ffmpeg.Quote(outputFile), stdin =>
        {
            var buf = new byte[f.AverageBytesPerSecond];
            int n;
            while ((n = inputProvider.Read(buf, 0, buf.Length)) > 0)
                stdin.Write(buf, 0, n);
        });
    }
}
