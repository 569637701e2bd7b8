/*
 * Describes one monitor or window to share; nonzero Window means a window.
 */
namespace TvBroadcaster.App.Capture;

/// <summary>
/// One monitor or window offered as a share target.
/// </summary>
public sealed record ShareTarget(
    string Name,
    string Detail,
    nint Monitor,
    nint Window)
{
    public bool IsWindow => Window != 0;
}
