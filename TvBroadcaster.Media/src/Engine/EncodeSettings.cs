namespace TvBroadcaster.Media.Engine;

/// <summary>Encoding parameters.</summary>
public sealed record EncodeSettings(
    int Width,
    int Height,
    int Fps,
    int VideoKbps,
    int MaxVideoKbps,
    int AudioKbps,
    int KeyframeSec,
    int? FixedKbps = null);
