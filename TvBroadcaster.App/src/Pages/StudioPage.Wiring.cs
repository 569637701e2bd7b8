/*
 * Registers keyboard accelerators on the studio page and stores the chosen screen layout. Accel
 * and Global each add one accelerator whose handler checks the page's state before running the
 * given action and marking the key handled. While BusyWithKeys reports true, the key passes
 * through untouched.
 */
using TvBroadcaster.Media.Video;

namespace TvBroadcaster.App.Pages;

public sealed partial class StudioPage
{
    private static readonly int[] Speeds = [500, 1000, 2000];
    private static readonly int[] PipSizes = [20, 28, 36];
    private static readonly PipCorner[] Corners =
        [PipCorner.TopLeft, PipCorner.TopRight, PipCorner.BottomLeft, PipCorner.BottomRight];

    private void SetScreenLayout(int i)
    {
        // The index is cast straight to the SourceLayout member with that number and saved at
        // once, so the choice persists.
        _studio.Store.ScreenLayout = (Media.Video.SourceLayout)i;
        _studio.Store.Save();
    }

    // Lyric keys: they only act while a song is loaded and the page isn't busy
    // with keys of its own; Escape only acts while the song is on air.
    private void Accel(Windows.System.VirtualKey key, Action act)
    {
        var accel = new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key = key };
        accel.Invoked += (_, e) =>
        {
            if (_studio.Lyrics.Song is null || BusyWithKeys() ||
                (key == Windows.System.VirtualKey.Escape && !_studio.Lyrics.OnAir))
                return;
            // Handled is set only after the action runs, so a skipped press still reaches other
            // handlers.
            act();
            e.Handled = true;
            // Marks this Space press as consumed through _swallowSpaceUp, so its matching key-up
            // can be ignored as well.
            if (key == Windows.System.VirtualKey.Space)
                _swallowSpaceUp = true;
        };
        KeyboardAccelerators.Add(accel);
    }

    // Keys that act whether or not a song is loaded.
    private void Global(Windows.System.VirtualKey key, Action act)
    {
        var accel = new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key = key };
        accel.Invoked += (_, e) =>
        {
            if (BusyWithKeys())
                return;
            act();
            e.Handled = true;
        };
        KeyboardAccelerators.Add(accel);
    }
}
