namespace UFC3Launcher;

/// <summary> A decoded clip ready for playback: 32-bit float PCM, stereo interleaved. </summary>
public sealed class MusicClip
{
    /// <summary> Stereo frames per second (0 when there is nothing to play). </summary>
    public int Rate;
    /// <summary>
    /// Two samples per frame: 96000 samples at 48000 is 1 second; Rate 0 gives 0, not infinity.
    /// </summary>
    public double Seconds => Rate == 0 ? 0 : (double)Samples.Length / 2 / Rate;
    /// <summary> Interleaved L R L R, -1..1. </summary>
    public float[] Samples = [];
}
