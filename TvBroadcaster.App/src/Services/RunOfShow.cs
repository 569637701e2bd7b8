/*
 * Edits and plays the store's saved running order, where each cue carries a lower third, a verse,
 * a song id or a ticker. Edits lock the store, save it and raise Changed. Take writes the cue's
 * content into the graphics state or drives the lyrics deck, and records the cue's id so that Next
 * can look from the following row. IsOnAir compares the live state with the cue's content by
 * equality, so two rows with equal content both count as on air, and Next skips both.
 */
namespace TvBroadcaster.App.Services;

using Graphics;
using System.Linq;

/// <summary>
/// A saved order of things to put on air, the kind of running order a Sunday rehearsal gets marked up
/// against: each take puts the row up. Songs reuse the lyrics deck (its look, its page); verses clear
/// the lyric line when they go up, so a line of scripture doesn't stack on one still on screen.
/// </summary>
public sealed class RunOfShow(StudioStore store, Graphics.GraphicsEngine graphics, LyricsDeck lyrics, SongBook songs)
{
    /// <summary>
    /// This is the store's own list, not a copy.
    /// </summary>
    public IReadOnlyList<Cue> Cues => store.RunOfShow;
    public event Action? Changed;

    public void Add(Cue cue)
    {
        lock (store) store.RunOfShow.Add(cue);
        store.Save(); Changed?.Invoke();
    }

    public void Remove(Cue cue)
    {
        lock (store) store.RunOfShow.Remove(cue);
        store.Save(); Changed?.Invoke();
    }

    public void Move(Cue cue, int by)
    {
        lock (store)
        {
            var list = store.RunOfShow;
            // Same clamping as the media deck: a move past either end is a no-op that doesn't
            // save.
            var from = list.IndexOf(cue); var to = Math.Clamp(from + by, 0, list.Count - 1);
            if (from < 0 || from == to) return;
            list.RemoveAt(from); list.Insert(to, cue);
        }
        store.Save(); Changed?.Invoke();
    }

    /// <summary>Is this row the thing currently on the air? (a song counts while the lyrics deck is live on it)</summary>
    public bool IsOnAir(Cue c) => c.Kind switch
    {
        CueKind.LowerThird => graphics.State.LowerThird is not null && graphics.State.LowerThird == c.LowerThird,
        CueKind.Verse => graphics.State.Verse is not null && graphics.State.Verse == c.Verse,
        CueKind.Song => lyrics.OnAir && lyrics.Song?.Id == c.SongId,
        _ => graphics.State.Ticker is not null && graphics.State.Ticker == c.Ticker,
    };

    /// <summary>The row a GO would take next: the first one after what was last taken that isn't
    /// already on the air.</summary>
    public Cue? Next => Cues.Skip((_lastTaken is null ? -1 : Cues.ToList().FindIndex(c => c.Id == _lastTaken)) + 1).FirstOrDefault(c => !IsOnAir(c));
    /// <summary>
    /// Held only in memory and null until the first Take, so Next starts from the top. If the taken
    /// row has been removed, FindIndex gives -1 and Next also starts from the top.
    /// </summary>
    string? _lastTaken;

    /// <summary>Puts one row on air.</summary>
    public void Take(Cue c)
    {
        // Recorded even when no case below acts (missing content or an unknown song), so the next
        // GO still moves past this row.
        _lastTaken = c.Id;
        switch (c.Kind)
        {
            case CueKind.LowerThird when c.LowerThird is not null:
                graphics.Update(g => g with { LowerThird = c.LowerThird });
                break;
            case CueKind.Verse when c.Verse is not null:
                // The lyric line is cleared in the same update that puts the verse up, so there is
                // no frame with both on screen.
                graphics.Update(g => g with { Verse = c.Verse, VersePlacement = c.Placement ?? TextPlacement.Full, Lyric = null });
                break;
            case CueKind.Song:
                var song = songs.Get(c.SongId);
                // A song goes up at its first slide, index 0.
                if (song is not null) { lyrics.Load(song, false); lyrics.Show(0); }
                break;
            case CueKind.Ticker when c.Ticker is not null:
                graphics.Update(g => g with { Ticker = c.Ticker });
                break;
        }
        Changed?.Invoke();
    }

    /// <summary>Takes one row off air.</summary>
    public void Clear(Cue c)
    {
        switch (c.Kind)
        {
            case CueKind.LowerThird: graphics.Update(g => g with { LowerThird = null }); break;
            // Clearing a verse doesn't bring back the lyric line that Take removed.
            case CueKind.Verse: graphics.Update(g => g with { Verse = null }); break;
            case CueKind.Song: lyrics.Hide(); break;
            // The default branch covers tickers and any kind not named above.
            default: graphics.Update(g => g with { Ticker = null }); break;
        }
        Changed?.Invoke();
    }
}
