namespace TvBroadcaster.Media.Engine;

/// <summary>
/// A broadcast destination (an outgoing RTMP stream).
/// </summary>
public sealed record StreamTarget(string Id, string Name, string Url, string Key);
