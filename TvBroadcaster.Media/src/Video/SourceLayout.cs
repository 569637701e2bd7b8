/*
 * A plain set of layout choices for the Sources output, with no behavior of its own.
 */
namespace TvBroadcaster.Media.Video;

/// <summary>
/// What the "Sources" output shows: one source full screen, two side by side, or a
/// corner inset on the main camera.
/// </summary>
public enum SourceLayout
{
    Full,         // one source fills the frame
    SideBySide,   // two source panes
    CameraCorner  // main camera full screen + source inset in a corner
}
