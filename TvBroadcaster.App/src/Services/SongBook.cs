/*
 * Builds songs as labelled slides from two sources: a hymns.json file under the app's Assets
 * folder, parsed once and cached, and the studio store's custom songs, converted again on every
 * read. Both sources pass through Split, which cuts a section into slides of at most LinesPerSlide
 * non-blank lines and marks each follow-on slide "(CONT.)". All lists custom songs first, so Get
 * returns a custom song ahead of a hymn with the same id.
 */
namespace TvBroadcaster.App.Services;

using System.Text.Json;

/// <summary>
/// One song in the singable form the broadcast actually needs: labelled slides of two lines. The
/// church's own songs and the hymnal are offered together, own songs first.
/// </summary>
public sealed record Song(string Id, string Title, string Author, IReadOnlyList<Slide> Slides, bool Custom);
/// <summary>
/// Text holds the slide's lines joined with "\n".
/// </summary>
public sealed record Slide(string Label, string Text);

/// <summary>
/// The song library behind the lyrics deck: hymns.json (packaged as a content asset) and the studio
/// store's own songs, looked up locally.
/// </summary>
public sealed class SongBook(StudioStore store)
{
    /// <summary>
    /// Every slide split, hymnal and custom alike, follows this value.
    /// </summary>
    public const int LinesPerSlide = 2;

    /// <summary>
    /// The whole library: the church's own songs first, then the hymnal.
    /// </summary>
    public IReadOnlyList<Song> All
    {
        get
        {
            // The cache also holds the empty list returned after a failed load, so the file is
            // read at most once.
            _hymns ??= LoadHymns();
            return [.. store.Songs.Select(FromCustom), .. _hymns]; // lists, not views over store.Songs (which the editor is writing).
        }
    }
    private List<Song>? _hymns;

    /// <summary>
    /// Searches a freshly built list on every call; the first id match wins.
    /// </summary>
    public Song? Get(string? id) => id is null ? null : All.FirstOrDefault(s => s.Id == id);

    private static List<Song> LoadHymns()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "hymns", "hymns.json")));
            var songs = new List<Song>();
            // A missing required property or a duplicate section id throws, and the catch below
            // then leaves the whole hymnal empty.
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                // The book gives each section once (VERSE, CHORUS); the arrangement, when there is one,
                // orders the verses and repeats the chorus as the song is actually sung.
                var sections = e.GetProperty("sections").EnumerateArray()
                    .ToDictionary(s => s.GetProperty("id").GetString()!,
                        s => (label: s.GetProperty("type").GetString() == "chorus" ? "CHORUS" : "VERSE " + (s.TryGetProperty("number", out var n) ? n.ToString() : ""),
                              text: s.GetProperty("text").GetString() ?? ""));
                // Arrangement ids that name no section are dropped. With no arrangement, or an
                // empty one, sections follow file order; an arrangement of v1, c, v2, c yields
                // VERSE 1, CHORUS, VERSE 2, CHORUS slides, with the chorus slides repeated.
                var slides = (e.TryGetProperty("arrangement", out var arr) && arr.GetArrayLength() > 0
                        ? arr.EnumerateArray().Select(a => a.GetString()!).Where(sections.ContainsKey).ToList()
                        : sections.Keys.ToList())
                    .SelectMany(id => Split(sections[id].label, sections[id].text)).ToList();
                songs.Add(new Song(e.GetProperty("id").GetString()!, e.GetProperty("title").GetString()!,
                    e.TryGetProperty("author", out var a) ? a.GetString() ?? "" : "", slides, false));
            }
            return songs;
        }
        catch (Exception ex) { App.Log("Hymn book: " + ex.Message); return []; }
    }

    public static Song FromCustom(CustomSong c)
    {
        // A blank-lined block is one VERSE, split into as many two-line slides as it needs.
        var slides = c.Text.Replace("\r", "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .SelectMany((t, i) => Split("VERSE " + (i + 1), t)).ToList();
        // Custom songs always carry "My songs" as their author.
        return new Song(c.Id, string.IsNullOrWhiteSpace(c.Title) ? "Untitled song" : c.Title.Trim(), "My songs", slides, true);
    }

    private static IEnumerable<Slide> Split(string label, string text)
    {
        // Lines are trimmed and blank lines dropped, so a five-line section becomes slides of 2, 2
        // and 1 lines, labelled "VERSE 1", "VERSE 1 (CONT.)", "VERSE 1 (CONT.)".
        var lines = text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var i = 0; i < lines.Length; i += LinesPerSlide)
            yield return new Slide(i == 0 ? label : label + " (CONT.)",
                string.Join("\n", lines.Skip(i).Take(LinesPerSlide)));
    }
}
