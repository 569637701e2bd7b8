namespace TvBroadcaster.Media.Engine;

/// <summary>The state of one destination during a multistream broadcast.</summary>
public sealed record TargetStatus(string Id, string Name, TargetState State, string? Error);

/// <summary>A snapshot of the broadcast statistics.</summary>
public sealed record StreamStats(
    StreamState State,
    int VideoKbps,
    long BytesSent,
    long BacklogMs,
    int Reconnects,
    int DroppedFrames,
    string Encoder,
    IReadOnlyList<TargetStatus> Targets,
    string? Error);
