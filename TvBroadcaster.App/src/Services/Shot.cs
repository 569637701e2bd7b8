/*
 * An immutable camera shot holding the slots, the arrangement and the picture-in-picture settings.
 * It gives the compositor its layout and gives the switcher a key to compare.
 */
using TvBroadcaster.Media.Video;

namespace TvBroadcaster.App.Services;

/// <summary>
/// One camera shot: the cameras in their slots and the layout they are shown in.
///
/// A record, because the transition holds the shot it came from and a capture that could change
/// underneath it would be worse than a copy. <c>Key</c> compares layouts, which no field alone does,
/// so the transition does not animate a take that changes nothing.
/// </summary>
public sealed record Shot(
    CameraArrangement Arrangement,
    IReadOnlyList<string> Slots,
    PipCorner Corner,
    int PipPercent)
{
    public CameraShot Layout => new(Arrangement, Corner, PipPercent);
    /// <summary>
    /// For example, Single with slots [A,B], BottomRight and 28 gives "Single|A,B|BottomRight|28".
    /// Record equality would compare the Slots list by reference, which is why this key exists.
    /// </summary>
    public string Key => $"{Arrangement}|{string.Join(",", Slots)}|{Corner}|{PipPercent}";
}
