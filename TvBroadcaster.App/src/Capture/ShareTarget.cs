/*
 * Describes one monitor or window to share; nonzero Window means a window. Its Thumb is a preview
 * picture, none unless one is given.
 */
using Microsoft.UI.Xaml.Media;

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
    /// <summary>A preview picture; the default, Width 0, is none, and the picker shows an icon.</summary>
    public ShareThumb Thumb { get; init; }
}

/// <summary>A preview picture with its pixel size, shown wherever an ImageSource goes.</summary>
public readonly record struct ShareThumb(ImageSource? Source, double Width, double Height)
{
    public static implicit operator ImageSource?(ShareThumb thumb) => thumb.Source;
}
