namespace TvBroadcaster.Media.Video;

/// <summary>One encoded video unit in decode/transmission terms.</summary>
/// <param name="AnnexB">The access unit in Annex-B form (keyframes carry SPS/PPS inline).</param>
/// <param name="PtsUs">Presentation time, source microseconds.</param>
/// <param name="DtsUs">Decode time, source microseconds. With B-frames this trails the PTS of the
/// frames it precedes.</param>
/// <param name="Keyframe">True for IDR access units — the only legal splice points on a TS carry.</param>
public sealed record EncodedVideo(byte[] AnnexB, long PtsUs, long DtsUs, bool Keyframe);
