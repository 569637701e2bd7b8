/*
 * Loads bundled JSON Bibles per translation and uses them to resolve references, run phrase
 * searches and map a passage from one translation to another. BooksAsync is the only way into the
 * data, and every other public method goes through it. The first call for a translation parses its
 * file, and later calls reuse the cached book list. A BibleBook's Index is its position in the
 * file's book array, and InTranslationAsync relies on that to find the same book in another
 * translation. Chapter and verse numbers handed out are 1-based, while the lists underneath are
 * 0-based.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using TvBroadcaster.Core.Models;

namespace TvBroadcaster.App.Services;

/// <summary>Offline public-domain Bibles in several translations. All books, all chapters.</summary>
public sealed class Bible
{
    public IReadOnlyList<Translation> Translations { get; } =
    [
        new Translation("kjv", "KJV", "King James Version"),
        new Translation("web", "WEB", "World English Bible"),
        new Translation("akjv", "AKJV", "American King James Version"),
        new Translation("asv", "ASV", "American Standard Version"),
        new Translation("bbe", "BBE", "Bible in Basic English"),
        new Translation("ylt", "YLT", "Young's Literal Translation"),
        new Translation("darby", "Darby", "Darby Translation"),
        new Translation("webster", "WBT", "Webster's Bible"),
    ];

    /// <summary>
    /// Parsed translations keyed by translation id; written only inside BooksAsync while _lock is
    /// held.
    /// </summary>
    private readonly Dictionary<string, List<BibleBook>> _cache = new();
    /// <summary>
    /// Single-slot semaphore, so two concurrent first calls for the same id cannot both parse the
    /// file; cache hits are serialized through it too.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// An unknown id falls back to the first entry, KJV, instead of returning null.
    /// </summary>
    public Translation Find(string id) => Translations.FirstOrDefault(t => t.Id == id) ?? Translations[0];

    /// <summary>Load the bundled book/chapter/verse data (cached).</summary>
    public async Task<List<BibleBook>> BooksAsync(string translationId)
    {
        await _lock.WaitAsync();
        try
        {
            if (_cache.TryGetValue(translationId, out var hit)) return hit;
            // Parsing runs on the thread pool so the caller's thread isn't blocked by a large
            // file; the lock stays held across this await.
            var loaded = await Task.Run(() =>
            {
                var path = Path.Combine(AppContext.BaseDirectory, "Assets", "bible", $"{translationId}.json");
                // A missing file or malformed JSON throws out of BooksAsync; nothing is cached
                // then, so a later call tries again.
                using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
                var books = new List<BibleBook>();
                int idx = 0;
                foreach (var b in doc.RootElement.GetProperty("books").EnumerateArray())
                {
                    // Each book's "c" is an array of chapters, each an array of verse strings;
                    // null verses become empty strings.
                    var chapters = b.GetProperty("c").EnumerateArray()
                                    .Select(ch => ch.EnumerateArray().Select(v => v.GetString() ?? "").ToList()).ToList();
                    // "n" becomes the name, "a" the abbreviation, and idx records file order.
                    books.Add(new BibleBook(idx++, b.GetProperty("n").GetString()!, b.GetProperty("a").GetString()!, chapters));
                }
                return books;
            });
            _cache[translationId] = loaded;
            return loaded;
        }
        finally { _lock.Release(); }
    }

    /// <summary>Resolve a reference like "John 3:16" / "ps 23" to a passage, using that translation's verse count. Null if not found.</summary>
    public async Task<Passage?> LookUpAsync(string query, string translationId)
    {
        // Ref splits "1 John 3:16" into book "1 John", chapter "3", verse "16"; "ps 23" gives book
        // "ps", chapter "23" and an empty verse group.
        var m = Ref.Match(query.Trim());
        if (!m.Success) return null;
        // Empty groups fail TryParse and default to 1, so "ps 23" means Psalm 23:1 and "Genesis"
        // means Genesis 1:1.
        int chapter = int.TryParse(m.Groups[2].Value, out var c) ? c : 1;
        int verse = int.TryParse(m.Groups[3].Value, out var v) ? v : 1;
        var books = await BooksAsync(translationId);
        var book = MatchBook(books, m.Groups[1].Value.Trim());
        // Out-of-range chapters or verses for this translation return null rather than being
        // clamped.
        if (book is null || chapter < 1 || chapter > book.Chapters.Count) return null;
        if (verse < 1 || verse > book.Chapters[chapter - 1].Count) return null;
        return new Passage(book, chapter, verse);
    }

    /// <summary>All verses containing the query's words as a whole-word phrase (case-insensitive).</summary>
    public async Task<SearchResult> SearchAsync(string query, string translationId, int limit = 200)
    {
        // Splits the lowercased query into runs of letters, digits and apostrophes; other
        // punctuation is dropped.
        var words = Word.Matches(query.ToLowerInvariant()).Select(w => w.Value).ToList();
        if (words.Count == 0) return new SearchResult(new List<VerseHit>(), 0);
        // Words are joined by runs of non-letter, non-digit characters, and the lookarounds keep
        // matches whole-word: "god so loved" matches "God, so loved" but not "Godso loved".
        var pattern = new Regex(@"(?<![\p{L}\p{N}'])" + string.Join(@"[^\p{L}\p{N}]+", words.Select(Regex.Escape)) + @"(?![\p{L}\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var all = await BooksAsync(translationId);
        return await Task.Run(() =>
        {
            var results = new List<VerseHit>();
            int total = 0;
            foreach (var book in all)
                for (int ci = 0; ci < book.Chapters.Count; ci++)
                    for (int vi = 0; vi < book.Chapters[ci].Count; vi++)
                    {
                        var t = book.Chapters[ci][vi];
                        var m = pattern.Match(t);
                        if (!m.Success) continue;
                        // total counts every matching verse while results stop at limit, so
                        // callers can tell how many were left out; only each verse's first match
                        // position is kept.
                        total++;
                        if (results.Count < limit) results.Add(new VerseHit(book, ci + 1, vi + 1, t, m.Index, m.Length));
                    }
            return new SearchResult(results, total);
        });
    }

    /// <summary>The same place expressed in the given translation (its verse count can differ slightly).</summary>
    public async Task<Passage?> InTranslationAsync(Passage p, string translationId)
    {
        var books = await BooksAsync(translationId);
        // Books are paired by file position, not by name.
        if (p.Book.Index >= books.Count) return null;
        var book = books[p.Book.Index];
        if (p.Chapter > book.Chapters.Count) return null;
        // The verse is clamped to this chapter's last verse: verse 15 in a chapter that ends at 14
        // becomes 14.
        return new Passage(book, p.Chapter, Math.Min(p.Verse, book.Chapters[p.Chapter - 1].Count));
    }

    /// <summary>
    /// Tries in order: exact normalized name or abbreviation, then the alias table, then a name
    /// prefix, then an abbreviation prefix; at each step the first book in file order wins. "jn"
    /// has no exact match, so its alias "john" picks John.
    /// </summary>
    private static BibleBook? MatchBook(List<BibleBook> books, string raw)
    {
        var q = Norm(raw);
        if (q.Length == 0) return null;
        return books.FirstOrDefault(b => Norm(b.Name) == q || Norm(b.Abbr) == q)
            ?? (Aliases.TryGetValue(q, out var alias) ? books.FirstOrDefault(b => Norm(b.Name) == alias) : null)
            ?? books.FirstOrDefault(b => Norm(b.Name).StartsWith(q))
            ?? books.FirstOrDefault(b => Norm(b.Abbr).StartsWith(q));
    }

    /// <summary>
    /// Lowercases and keeps only ASCII a–z and 0–9, so "1 John" becomes "1john" and "Song of
    /// Solomon" becomes "songofsolomon".
    /// </summary>
    private static string Norm(string s) => Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]", "");
    private static readonly Regex Word = new(@"[\p{L}\p{N}']+");
    /// <summary>
    /// Group 1 is the lazily matched book text, which may start with a digit as in "1 John"; group
    /// 2 is the chapter, and group 3 is the verse after a colon, dot or space.
    /// </summary>
    private static readonly Regex Ref = new(@"^(\d?\s*[^\d:]+?)\s*(\d+)?(?:\s*[:.\s]\s*(\d+))?\s*$");
    /// <summary>
    /// Keys and values are already in Norm form; a value is compared with normalized book names.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new()
    {
        ["ps"] = "psalms", ["psalm"] = "psalms", ["pss"] = "psalms",
        ["song"] = "songofsolomon", ["songofsongs"] = "songofsolomon",
        ["jn"] = "john", ["jhn"] = "john", ["mk"] = "mark", ["mt"] = "matthew", ["lk"] = "luke", ["rev"] = "revelation",
    };
}
