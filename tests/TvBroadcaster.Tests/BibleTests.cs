/*
 * The Bible models over the bundled translations: every file holds the same books in the same
 * order (moving a passage between translations pairs books by position), and a passage reads its
 * chapter, its verse and its caption.
 */
using System.Text.Json;
using TvBroadcaster.Core.Models;

namespace TvBroadcaster.Tests;

public class BibleTests
{
    /// <summary>The books of a bundled translation, read the way the App's Bible reads them.</summary>
    static List<BibleBook> Books(string id)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "TvBroadcaster.App"))) dir = dir.Parent!;
        using var doc = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(dir.FullName, "TvBroadcaster.App", "Assets", "bible", id + ".json")));
        return doc.RootElement.GetProperty("books").EnumerateArray().Select((b, i) => new BibleBook(i, b.GetProperty("n").GetString()!, b.GetProperty("a").GetString()!,
            b.GetProperty("c").EnumerateArray().Select(c => c.EnumerateArray().Select(v => v.GetString() ?? "").ToList()).ToList())).ToList();
    }

    [Fact]
    public void Passage_ReadsItsVerseAndCaption_InEveryTranslation()
    {
        var kjv = Books("kjv");
        foreach (var id in new[] { "web", "akjv", "asv", "bbe", "ylt", "darby", "webster" })
            Assert.Equal(kjv.Select(b => (b.Name, b.Chapters.Count, b.Chapters[0].Count)), Books(id).Select(b => (b.Name, b.Chapters.Count, b.Chapters[0].Count)));

        var john = kjv.Single(b => b.Name == "John");
        var p = new Passage(john, 1, 4);
        Assert.Equal(5, p.Verses.Count);
        Assert.Equal("In him was life; and the life was the light of men.", p.Text);
        Assert.Equal("John 1:4 (KJV)", p.Reference("KJV"));
        Assert.StartsWith("In the beginning was the Word", (p with { Verse = 1 }).Text);
        Assert.Equal("Blessed is the man", new Passage(kjv[1], 1, 1).Text[..18]);
    }
}
