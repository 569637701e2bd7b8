/*
 * Immutable streaming destination whose records compare equal when all their values match.
 */
using TvBroadcaster.Core.Panel;

namespace TvBroadcaster.App.Services;

public sealed record MainTarget(
    string Name,
    string ServerUrl,
    string StreamKey,
    Encoding Encoding,
    string? ChannelId,
    bool CanGoLive);
