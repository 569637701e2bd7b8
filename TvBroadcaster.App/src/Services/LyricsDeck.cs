/*
 * Tracks the loaded song and current slide, and writes the chosen slide's text into the shared
 * graphics state. It raises Changed after each load, show or hide. On-air status is not stored; it
 * is worked out by comparing the displayed lyric with the current slide.
 */
#nullable enable

using TvBroadcaster.App.Graphics;

namespace TvBroadcaster.App.Services;

public sealed class LyricsDeck
{
    private readonly GraphicsEngine graphics;

    public LyricsDeck(GraphicsEngine graphics)
    {
        this.graphics = graphics;
    }

    public Song? Song { get; private set; }
    public int Index { get; private set; }
    /// <summary>
    /// True only when the displayed lyric exactly matches the current slide's text; an out-of-range
    /// Index yields null and so false.
    /// </summary>
    public bool OnAir => Song is not null && graphics.State.Lyric is not null && graphics.State.Lyric == Song.Slides.ElementAtOrDefault(Index)?.Text;

    public event System.Action? Changed;

    public void Load(Song song, bool reload = false)
    {
        if (Song?.Id == song.Id && !reload)
        {
            return;
        }

        Song = song;
        Index = 0;
        Changed?.Invoke();
    }

    public void Show(int index)
    {
        if (Song is null || Song.Slides.Count == 0)
        {
            return;
        }

        // Clamps the requested index, e.g. 7 on a five-slide song becomes 4.
        Index = System.Math.Clamp(index, 0, Song.Slides.Count - 1);
        graphics.Update(g => g with { Lyric = Song.Slides[Index].Text, Verse = null });
        Changed?.Invoke();
    }

    public void Next()
    {
        if (Song is not null && Index < Song.Slides.Count - 1)
        {
            Show(Index + 1);
        }
        else if (!OnAir)
        {
            // At the last slide, or with no song, this re-shows the current slide only when it is
            // off air.
            Show(Index);
        }
    }

    public void Previous()
    {
        if (Song is not null && Index > 0)
        {
            Show(Index - 1);
        }
    }

    public void Hide()
    {
        graphics.Update(g => g with { Lyric = null });
        Changed?.Invoke();
    }

    /// <summary>Empties the deck, so a deleted song is not opened again.</summary>
    public void Unload()
    {
        Song = null;
        Index = 0;
        Changed?.Invoke();
    }
}
