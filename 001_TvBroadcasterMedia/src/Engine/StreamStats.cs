namespace TvBroadcaster.Media.Engine;

/// <summary>Состояние потока для UI.</summary>
public enum StreamState
{
    /// <summary>Не запущен.</summary>
    Stopped,
    /// <summary>Подключается к серверу.</summary>
    Connecting,
    /// <summary>В эфире, передаёт данные.</summary>
    Streaming,
    /// <summary>Восстанавливает соединение после сбоя.</summary>
    Reconnecting,
    /// <summary>Останавливается.</summary>
    Stopping,
    /// <summary>Невосстановимая ошибка.</summary>
    Failed
}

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
