namespace TvBroadcaster.Media.Engine;

/// <summary>
/// Точка вещания (выходной RTMP-поток).
/// </summary>
public sealed record StreamTarget(string Id, string Name, string Url, string Key);
