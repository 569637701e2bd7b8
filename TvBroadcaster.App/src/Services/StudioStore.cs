/*
 * Keeps every studio setting in one JSON document. Load reads it once, and callers change the
 * public properties and then call Save, which waits and then hands off to SaveNow. A missing file,
 * an unreadable file or a file holding JSON null all give the defaults. The folder is created on
 * the first write, and enums are stored by name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TvBroadcaster.App.Graphics;
using TvBroadcaster.Media.Video;

namespace TvBroadcaster.App.Services;

/// <summary>
/// The studio settings, kept as JSON in the local application data folder. Saves are delayed by half
/// a second so a burst of changes writes once, and go through a temporary file so a failed write
/// leaves the old file whole.
/// </summary>
public sealed class StudioStore
{
    /// <summary>
    /// The string enum converter writes members by name, so the file does not depend on the numeric
    /// values behind each enum.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// The pending delayed save. Every Save replaces it, so only the timer from the most recent
    /// call can still fire.
    /// </summary>
    private System.Threading.Timer? _saveTimer;

    public LowerThird LowerThird { get; set; } = new("", "", LowerThirdStyle.News, LowerThirdSize.Medium, LowerThirdPosition.Left, Accent.Gold);
    public Ticker Ticker { get; set; } = new("", TickerSpeed.Normal, "", Accent.Red, TickerBar.Dark);
    public Logo Logo { get; set; } = new("", LogoPosition.TopRight, 14, 100, LogoAnimation.Still);
    public bool Clock { get; set; }
    public bool LogoOn { get; set; }

    public string Translation { get; set; } = "kjv";
    public int BookIndex { get; set; } = 42;
    public int Chapter { get; set; } = 3;
    public int Verse { get; set; } = 16;
    public TextPlacement VersePlacement { get; set; }

    public List<Cue> RunOfShow { get; set; } = new();
    public List<CustomSong> Songs { get; set; } = new();
    public List<Playlist> Playlists { get; set; } = new();
    public string? ActivePlaylistId { get; set; }
    public bool AutoNext { get; set; } = true;
    public float MediaVolume { get; set; } = 1f;
    public SourceLayout MediaLayout { get; set; }
    public SourceLayout ScreenLayout { get; set; }
    public bool DuckUnderVoice { get; set; }

    public List<string> ExtraCameras { get; set; } = new();
    public CameraArrangement CameraArrangement { get; set; } = CameraArrangement.PictureInPicture;
    public List<string> CameraSlots { get; set; } = new();
    public PipCorner PipCorner { get; set; }
    public int PipPercent { get; set; } = 28;
    public TransitionKind Transition { get; set; } = TransitionKind.Mix;
    public int TransitionMs { get; set; } = 1000;
    public bool PreviewFirst { get; set; }

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TV Broadcaster", "studio.json");

    public static StudioStore Load()
    {
        try
        {
            // A file that holds only JSON null deserializes to null, so the fallback gives
            // defaults instead of a null store.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<StudioStore>(File.ReadAllText(FilePath), Json) ?? new StudioStore();
        }
        catch (Exception e)
        {
            // Any read or parse error falls through to defaults. The bad file stays on disk until
            // the next save overwrites it.
            App.Log("studio.json unreadable, starting fresh: " + e.Message);
        }
        return new StudioStore();
    }

    /// <summary>Write half a second after the last change.</summary>
    public void Save()
    {
        // Disposing the previous timer stops a callback that has not yet fired. Three calls 100 ms
        // apart therefore write once, 500 ms after the third.
        _saveTimer?.Dispose();
        // This is a one-shot timer, because the period is Infinite. SaveNow runs on a thread-pool
        // thread, not the caller's.
        _saveTimer = new System.Threading.Timer(_ => SaveNow(), null, 500, Timeout.Infinite);
    }

    public void SaveNow()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            string json;
            // This takes the same lock that Switcher takes on the store. A slot order and an
            // arrangement changed together are therefore never serialized half-updated.
            lock (this) { json = JsonSerializer.Serialize(this, Json); }
            string tmp = FilePath + ".tmp";
            // The JSON goes to a side file first and is then moved over the target with overwrite
            // on. A failure mid-write leaves the previous studio.json intact.
            File.WriteAllText(tmp, json);
            File.Move(tmp, FilePath, true);
        }
        catch (Exception e)
        {
            App.Log("Saving studio.json: " + e.Message);
        }
    }
}
