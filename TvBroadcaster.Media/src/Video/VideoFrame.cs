/*
 * Carries one picture as BGRA bytes with its width, height and microsecond time stamp, all set
 * once by the constructor.
 */
namespace TvBroadcaster.Media.Video;

/// <summary>A picture as BGRA pixels with its time stamp in microseconds.</summary>
public sealed class VideoFrame
{
    public VideoFrame(byte[] bgra, int width, int height, long timeUs)
    {
        Bgra = bgra;
        Width = width;
        Height = height;
        TimeUs = timeUs;
    }

    public byte[] Bgra { get; }
    public int Width { get; }
    public int Height { get; }
    public long TimeUs { get; }
}
