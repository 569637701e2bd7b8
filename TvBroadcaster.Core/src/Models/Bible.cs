/*
 * The Bible's data as the reader hands it out: a translation, a book with its chapters of verse
 * strings, a passage (one verse of one chapter) and the hits of a phrase search. Chapter and verse
 * numbers are 1-based; the lists underneath are 0-based.
 */
namespace TvBroadcaster.Core.Models;

/// <summary>One bundled translation, for example ("kjv", "KJV", "King James Version").</summary>
public sealed record Translation(string Id, string Abbr, string Name);

/// <summary>A book in file order: Index 42 is John in every translation.</summary>
public sealed record BibleBook(int Index, string Name, string Abbr, List<List<string>> Chapters);

/// <summary>One verse of one chapter of a book.</summary>
public sealed record Passage(BibleBook Book, int Chapter, int Verse)
{
    /// <summary>Every verse of the passage's chapter.</summary>
    public IReadOnlyList<string> Verses => Book.Chapters[Chapter - 1];

    public string Text => Verses[Verse - 1];

    /// <summary>The caption under the text: "John 3:16 (KJV)".</summary>
    public string Reference(string translationAbbr) => $"{Book.Name} {Chapter}:{Verse} ({translationAbbr})";
}

/// <summary>A verse that matched a search, with where in its text the match sits.</summary>
public sealed record VerseHit(BibleBook Book, int Chapter, int Verse, string Text, int MatchStart, int MatchLength);

/// <summary>The hits shown (at most the search's limit) and how many verses matched in all.</summary>
public sealed record SearchResult(List<VerseHit> Hits, int Total);
