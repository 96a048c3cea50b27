// Stands in for NAudio.Wasapi's MediaFoundationApi: here ffmpeg does the codec work, so there is nothing to start.
namespace NAudio.MediaFoundation;

/// <summary>Media Foundation's start-up, called before any reader or encoder.</summary>
public static class MediaFoundationApi
{
    /// <summary>ffmpeg is run per file, so no start-up is needed.</summary>
    public static void Startup()
    {
    }
}
