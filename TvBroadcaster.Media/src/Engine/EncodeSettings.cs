namespace TvBroadcaster.Media.Engine;

/// <summary>Параметры энкода.</summary>
public sealed record EncodeSettings(
    int Width,
    int Height,
    int Fps,
    int VideoKbps,
    int MaxVideoKbps,
    int AudioKbps,
    int KeyframeSec,
    int? FixedKbps = null);
