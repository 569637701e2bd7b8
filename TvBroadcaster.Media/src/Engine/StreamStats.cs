namespace TvBroadcaster.Media.Engine;

/// <summary>Состояние одного выхода во время многовыходной трансляции.</summary>
public sealed record TargetStatus(string Id, string Name, TargetState State, string? Error);

/// <summary>Снимок статистики эфира.</summary>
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
