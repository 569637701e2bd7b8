/*
 * Keeps playlists of media files in the shared studio store and plays one item at a time through a
 * single player. Every edit to the playlists takes a lock on the store, saves it and raises
 * Changed so the view redraws. Play disposes any running player before opening a new one at the
 * programme size, and that player's Ended callback leads to OnEnded, which moves through the
 * active playlist or stops. Files are added first with only a path and a name, then probed for
 * kind and duration on a background task, and saved a second time afterwards.
 */
namespace TvBroadcaster.App.Services;

using System.IO;
using TvBroadcaster.Media.Audio;
using TvBroadcaster.Media.Video;

/// <summary>
/// The studio media deck: named playlists of videos, still images and audio, played to the programme.
/// The library lives in the studio store, so a playlist someone spent an hour building is still there
/// next sunday.
/// </summary>
public sealed class MediaDeck(StudioStore store, AudioEngine audio)
{
    /// <summary>Every file extension the deck accepts.</summary>
    public static readonly string[] Extensions =
        [".mp4", ".mov", ".mkv", ".avi", ".wmv", ".m4v", ".webm", ".mpg", ".mpeg", ".ts", ".flv",
         ".mp3", ".wav", ".m4a", ".aac", ".flac", ".ogg", ".wma", ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp"];

    /// <summary>What's loaded (null when stopped).</summary>
    public MediaItem? Current { get; private set; }
    /// <summary>
    /// With no player loaded, both Playing and Paused are false.
    /// </summary>
    public bool Playing => _player is not null && !_player.Paused;
    public bool Paused => _player?.Paused == true;
    public double Position => _player?.PositionSeconds ?? 0;
    /// <summary>
    /// Prefers the player's own duration when it is positive, then the item's probed seconds, then
    /// 0; a player reporting 0 for an item probed at 212.5 gives 212.5.
    /// </summary>
    public double Duration => _player?.DurationSeconds is > 0 and var d ? d : Current?.Seconds ?? 0;
    public string? Error { get; private set; }

    /// <summary>The latest picture of what's playing; audio has none.</summary>
    public VideoFrame? Frame => _player is { } p && p.Kind != MediaKind.Audio ? p.Latest : null;

    /// <summary>
    /// A picture needs both the player's kind and the item's probed kind to be something other than
    /// audio.
    /// </summary>
    public bool HasPicture => _player is not null && _player.Kind != MediaKind.Audio && Current?.Kind != MediaKind.Audio;

    /// <summary>Fired on every change of item or state; the view redraws from it.</summary>
    public event Action? Changed;

    private readonly StudioStore store = store;
    private readonly AudioEngine audio = audio;
    private MediaPlayer? _player;
    private readonly object _gate = new();
    /// <summary>
    /// Used only when a player is opened, so a new size applies from the next Play onwards.
    /// </summary>
    private int _maxW = 1280, _maxH = 720;

    /// <summary>The broadcast's raster; players are opened at this size.</summary>
    public void SetProgramSize(int w, int h) { _maxW = w; _maxH = h; }

    /// <summary>The library's lists; the deck never hands back an empty rack.</summary>
    public IReadOnlyList<Playlist> Playlists
    {
        get
        {
            lock (store)
            {
                // An empty library gets a default list here, inside the lock, so Active's
                // Playlists[0] can't fail; this addition is only written out at the next Save.
                if (store.Playlists.Count == 0) store.Playlists.Add(new Playlist { Name = "Default playlist" });
                // Returns a copy, so callers can enumerate it while another thread edits
                // store.Playlists.
                return [.. store.Playlists];
            }
        }
    }

    /// <summary>
    /// Falls back to the first list when no id is stored or the stored id names a deleted list.
    /// </summary>
    public Playlist Active => Playlists.FirstOrDefault(p => p.Id == store.ActivePlaylistId) ?? Playlists[0];

    /// <summary>Switching never interrupts what's on air: the change applies to the next thing played.</summary>
    public void SelectPlaylist(Playlist p) { store.ActivePlaylistId = p.Id; store.Save(); Changed?.Invoke(); }

    public Playlist NewPlaylist(string name)
    {
        // The count is taken before the add, so an unnamed list added to a library of 2 becomes
        // "Playlist 3".
        var p = new Playlist { Name = string.IsNullOrWhiteSpace(name) ? $"Playlist {Playlists.Count + 1}" : name.Trim() };
        lock (store) store.Playlists.Add(p);
        SelectPlaylist(p);
        return p;
    }

    public void RenamePlaylist(Playlist p, string name) { if (!string.IsNullOrWhiteSpace(name)) { p.Name = name.Trim(); store.Save(); Changed?.Invoke(); } }

    /// <summary>The last playlist can't go: the library always has somewhere to put things.</summary>
    public void DeletePlaylist(Playlist p)
    {
        // Removal and the default re-add share one lock, so no reader ever sees an empty library.
        lock (store) { store.Playlists.Remove(p); if (store.Playlists.Count == 0) store.Playlists.Add(new Playlist { Name = "Default playlist" }); }
        // With the id cleared, Active falls back to the first list.
        if (store.ActivePlaylistId == p.Id) store.ActivePlaylistId = null;
        store.Save(); Changed?.Invoke();
    }

    /// <summary>Adds files to the ACTIVE playlist, in the order given, then finds out what each one is
    /// (kind and duration) off the UI thread.</summary>
    public async Task AddFilesAsync(IEnumerable<string> paths)
    {
        // Captured once, so the files and their probe results go to the list that was active when
        // the call began, even if the user switches while probing.
        var list = Active;
        var items = paths.Where(IsMedia).Where(p => !list.Items.Any(i => string.Equals(i.Path, p, StringComparison.OrdinalIgnoreCase)))
                         .Select(p => new MediaItem { Path = p, Name = Path.GetFileName(p) }).ToList();
        if (items.Count == 0) return;
        lock (store) list.Items.AddRange(items);
        store.Save(); Changed?.Invoke();
        await Task.Run(() =>
        {
            // A probe that throws is skipped, leaving that item's kind and seconds at their
            // defaults, and the remaining items are still probed.
            foreach (var i in items) try { (i.Kind, i.Seconds) = MediaPlayer.Probe(i.Path); } catch { }
        });
        // The second save stores the probed kinds and durations.
        store.Save(); Changed?.Invoke();
    }

    public Task AddFolderAsync(string folder)
    {
        var files = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true });
        // Sorted by full path, ignoring case, so a folder is added in a stable order.
        return AddFilesAsync(files.Where(IsMedia).OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The extension is lowercased, so ".MP4" is accepted as well as ".mp4".
    /// </summary>
    public static bool IsMedia(string path) => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public void Remove(MediaItem item)
    {
        // Removing the item on air stops it first, so the deck doesn't keep playing a row that is
        // no longer listed.
        if (Current?.Id == item.Id) Stop();
        lock (store) Active.Items.Remove(item);
        store.Save(); Changed?.Invoke();
    }

    public void Move(MediaItem item, int by)
    {
        lock (store)
        {
            var list = Active.Items;
            // The clamp keeps moves inside the list: moving the last of 5 items by +1 gives to = 4
            // = from, which returns without saving; an item not in the list (-1) returns too.
            var from = list.IndexOf(item); var to = Math.Clamp(from + by, 0, list.Count - 1);
            if (from < 0 || from == to) return;
            list.RemoveAt(from); list.Insert(to, item);
        }
        store.Save(); Changed?.Invoke();
    }

    /// <summary>Starts an item from the top, replacing what's running. Errors stay visible on the deck.</summary>
    public void Play(MediaItem item)
    {
        // The operator's buttons and the automatic advance come from different threads; the lock
        // keeps them from swapping the player at the same time.
        lock (_gate)
        {
            // The old player is disposed before the file check, so a missing file still ends whatever
            // was playing.
            StopPlayer();
            Error = null;
            if (!File.Exists(item.Path)) { Error = Lang.F("\"{0}\" isn't there any more (moved or deleted).", item.Name); Current = null; Changed?.Invoke(); return; }
            Current = item;
            App.Log("Media: play " + item.Name);
            var player = new MediaPlayer(item.Path, audio, _maxW, _maxH);
            // The handler captures this exact instance, so OnEnded can tell its callback apart from
            // one raised by a player that has since been replaced.
            player.Ended += () => OnEnded(player);
            _player = player;
            player.Start(0);
            Changed?.Invoke();
        }
    }

    public void TogglePause() { lock (_gate) { if (_player is null) { if (Current is not null) Play(Current); return; } _player.Pause(!_player.Paused); Changed?.Invoke(); } }
    public void Seek(double seconds) => _player?.Seek(seconds);
    public void Stop() { lock (_gate) { App.Log("Media: stop"); StopPlayer(); Current = null; Changed?.Invoke(); } }
    public void Next() => Step(1);
    public void Previous() => Step(-1);

    private void Step(int by)
    {
        var list = Active.Items;
        if (list.Count == 0) return;
        // With nothing current, or a current item not in the active list, the index is -1, so Next
        // starts at the first item. Running off either end stops instead of wrapping: Previous
        // from the first item gives -1 and stops.
        lock (_gate)
        {
            var i = (Current is null ? -1 : list.FindIndex(x => x.Id == Current.Id)) + by;
            if (i < 0 || i >= list.Count) { Stop(); return; }
            Play(list[i]);
        }
    }

    private void OnEnded(MediaPlayer p)
    {
        App.Log($"Media: ended {Path.GetFileName(p.Path)} current={ReferenceEquals(p, _player)} error={p.Error}");
        if (!ReferenceEquals(p, _player)) return; // a stale player's callback: the deck moved on already.
        // A player error stays on the deck and also blocks the automatic advance below.
        if (p.Error is not null) Error = p.Error;
        // Off the player's own callback stack before anything else happens (it's about to be disposed).
        Task.Run(() => { lock (_gate) { if (!ReferenceEquals(p, _player)) return; if (store.AutoNext && Error is null) Next(); else Stop(); } });
    }

    /// <summary>
    /// The field is cleared before Dispose, so OnEnded treats an Ended raised during disposal as
    /// stale.
    /// </summary>
    private void StopPlayer() { var p = _player; _player = null; p?.Dispose(); }
}
