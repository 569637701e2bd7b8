/*
 * Enumerations that choose how active cameras are combined into one encoded stream and, in
 * picture-in-picture mode, which corner holds the secondary window.
 */
namespace TvBroadcaster.Media.Video;

/// <summary>
/// How multiple active cameras are combined into the single encoded stream.
/// </summary>
public enum CameraArrangement
{
    Single,         // show the active camera full frame
    SideBySide,     // two cameras, left/right
    PictureInPicture, // main camera full frame + a secondary window
    Grid            // four cameras in a 2x2 grid
}

/// <summary>Where the PiP window sits in <see cref="CameraArrangement.PictureInPicture"/> mode.</summary>
public enum PipCorner { BottomRight, BottomLeft, TopRight, TopLeft }
