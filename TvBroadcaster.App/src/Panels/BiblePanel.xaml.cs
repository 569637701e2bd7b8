/*
 * Drives a scripture lookup panel: the book, chapter and verse pickers, word or reference search,
 * and the results list all funnel into Select, which records the chosen passage, saves it to the
 * studio store, and redraws the pickers and list. The chosen passage becomes an on-air verse
 * graphic through the studio's shared graphics state, whose Changed event keeps the show button's
 * label in step while the panel is loaded. Books are loaded per translation, so switching
 * translation reloads them and re-locates the current passage and any search. Previous and Next
 * walk across chapter and book boundaries and carry a live verse along with them.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using TvBroadcaster.App.Graphics;
using TvBroadcaster.App.Services;
using TvBroadcaster.Core.Models;

namespace TvBroadcaster.App.Panels;

/// <summary>Bible looker-up: book, chapter and verse pickers plus word search. Verses go on air on their own or travel inside a service.</summary>
public sealed partial class BiblePanel : UserControl
{
    private readonly Studio _studio = Studio.Current;
    private StudioStore Store => _studio.Store;
    /// <summary>
    /// Looked up on every access from the stored translation id, so it follows a switch as soon as
    /// Store.Translation is saved.
    /// </summary>
    private Translation Translation => _studio.Bible.Find(Store.Translation);

    private List<BibleBook> _books = [];
    private Passage? _passage;
    private SearchResult? _search;
    private string _query = "";
    /// <summary>
    /// _sync is raised while pickers are filled in code so their SelectionChanged handlers ignore
    /// those changes; _ready makes the first-load setup run once even if Loaded fires again.
    /// </summary>
    private bool _sync, _ready;

    /// <summary>The selected passage as an on-air verse, if any.</summary>
    private Verse? CurrentVerse => _passage is null ? null : new Verse(_passage.Reference(Translation.Abbr), _passage.Text);

    public BiblePanel()
    {
        InitializeComponent();

        var translations = _studio.Bible.Translations;
        TranslationHost.Content = Ui.Chips(translations.Select(t => t.Abbr).ToList(), translations.ToList().FindIndex(t => t.Id == Store.Translation),
            i => _ = SwitchTranslationAsync(translations[i].Id), 4);

        // The chip index is cast straight to TextPlacement, so the chip order must match that
        // enum's order.
        PlacementHost.Content = Ui.Chips(["Full screen", "Lower bar"], (int)Store.VersePlacement, i =>
        {
            Store.VersePlacement = (TextPlacement)i;
            Store.Save();
            // A placement change only touches the live graphic when a verse is showing; otherwise
            // it just becomes the default for the next show.
            if (_studio.Graphics.State.Verse is not null)
                _studio.Graphics.Update(g => g with { VersePlacement = Store.VersePlacement });
        });

        // The graphics subscription is made on every load and dropped on unload, so a panel that
        // is off screen does not keep reacting.
        Loaded += async (_, _) =>
        {
            _studio.Graphics.Changed += OnGraphicsChanged;
            if (!_ready) await InitAsync();
            Refresh();
        };
        Unloaded += (_, _) => _studio.Graphics.Changed -= OnGraphicsChanged;
    }

    private async Task InitAsync()
    {
        _ready = true;
        await LoadBooksAsync();
        // Stored positions may be out of range for the loaded books, so they are clamped: a stored
        // chapter 60 in a 50-chapter book becomes 50, and a stored verse 0 becomes 1.
        var book = _books[Math.Clamp(Store.BookIndex, 0, _books.Count - 1)];
        var chapter = Math.Clamp(Store.Chapter, 1, book.Chapters.Count);
        var verse = Math.Clamp(Store.Verse, 1, book.Chapters[chapter - 1].Count);
        Select(new Passage(book, chapter, verse), rebuildList: true);
    }

    private async Task LoadBooksAsync()
    {
        Busy.Visibility = Visibility.Visible;
        Busy.IsActive = true;
        try { _books = await _studio.Bible.BooksAsync(Store.Translation); }
        finally { Busy.IsActive = false; Busy.Visibility = Visibility.Collapsed; }

        // Replacing ItemsSource can raise SelectionChanged, which would otherwise be taken as the
        // operator picking a book.
        _sync = true;
        BookPicker.ItemsSource = _books.Select(b => b.Name).ToList();
        _sync = false;
    }

    private void OnGraphicsChanged() => Ui.OnUi(this, Refresh);

    private void Refresh()
    {
        var showing = _studio.Graphics.State.Verse;
        // The label has three states: nothing on air offers to show, the selected verse already on
        // air offers to hide, and a different verse on air offers to replace it.
        ShowButton.Content = Lang.T(showing is null ? "Show on air" : showing == CurrentVerse ? "Hide verse" : "Update on air");
    }

    // ---- Picking ----

    private void Select(Passage p, bool rebuildList)
    {
        // Worked out before _passage is replaced, so it compares the new pick with the old one; a
        // verse change within the same chapter keeps the list as it is.
        var moved = _passage is null || _passage.Book.Index != p.Book.Index || _passage.Chapter != p.Chapter;
        _passage = p;

        Store.BookIndex = p.Book.Index; Store.Chapter = p.Chapter; Store.Verse = p.Verse;
        Store.Save();

        _sync = true;
        BookPicker.SelectedIndex = p.Book.Index;
        ChapterPicker.ItemsSource = Enumerable.Range(1, p.Book.Chapters.Count).ToList();
        ChapterPicker.SelectedItem = p.Chapter;
        VersePicker.ItemsSource = Enumerable.Range(1, p.Verses.Count).ToList();
        VersePicker.SelectedItem = p.Verse;
        _sync = false;

        // While a search is active the list holds search hits, so only the highlight moves and the
        // hits are not swapped for the chapter.
        if (_search is null && (rebuildList || moved)) ShowChapter();
        else HighlightSelection();
        Refresh();
    }

    private void OnBookPicked(object sender, SelectionChangedEventArgs e)
    {
        if (_sync || BookPicker.SelectedIndex < 0) return;
        LeaveSearch();
        // A new book always starts at chapter 1, verse 1.
        Select(new Passage(_books[BookPicker.SelectedIndex], 1, 1), rebuildList: true);
    }

    private void OnChapterPicked(object sender, SelectionChangedEventArgs e)
    {
        if (_sync || _passage is null || ChapterPicker.SelectedItem is not int chapter) return;
        LeaveSearch();
        Select(_passage with { Chapter = chapter, Verse = 1 }, rebuildList: true);
    }

    private void OnVersePicked(object sender, SelectionChangedEventArgs e)
    {
        if (_sync || _passage is null || VersePicker.SelectedItem is not int verse) return;
        Select(_passage with { Verse = verse }, rebuildList: false);
    }

    // ---- Translation ----

    private async Task SwitchTranslationAsync(string id)
    {
        Store.Translation = id; Store.Save();
        var old = _passage;
        await LoadBooksAsync();

        // A looked-up verse re-locates in the new translation.
        if (old is not null && await _studio.Bible.InTranslationAsync(old, id) is { } p)
        {
            _passage = null;
            Select(p, rebuildList: true);
        }

        if (_search is not null)
            await RunSearchAsync(_query);

        // The graphic carries its own translation and reference, so a verse already on screen is
        // refreshed rather than left to disagree with the preview above it.
        if (_studio.Graphics.State.Verse is not null && CurrentVerse is { } v)
            _studio.Graphics.Update(g => g with { Verse = v });
    }

    // ---- Results ----

    /// <summary>Every verse of the chapter being read, each one a button to choose it.</summary>
    private void ShowChapter()
    {
        if (_passage is null) return;
        BackToChapter.Visibility = Visibility.Collapsed;
        ResultsHeader.Text = $"{_passage.Book.Name} {_passage.Chapter} · {Translation.Abbr}";
        Results.Children.Clear();

        var p = _passage;
        for (var v = 0; v < p.Verses.Count; v++)
        {
            var verse = v + 1;
            // verse is copied inside the loop so each button's click handler captures its own
            // verse number rather than the shared loop counter.
            Results.Children.Add(Row(verse.ToString(), p.Verses[v], -1, 0, () => Select(p with { Verse = verse }, rebuildList: false), verse));
        }
        HighlightSelection();
    }

    /// <summary>Marks the selected verse among the results.</summary>
    private void HighlightSelection()
    {
        if (_passage is null) return;
        foreach (var button in Results.Children.OfType<Button>())
        {
            // Chapter rows carry an int verse number and search rows carry their VerseHit, which
            // is how one pass can mark either kind of list.
            bool on = button.Tag switch
            {
                int i => _search is null && i == _passage.Verse,
                VerseHit h => h.Book.Index == _passage.Book.Index && h.Chapter == _passage.Chapter && h.Verse == _passage.Verse,
                _ => false
            };
            button.Background = on ? Ui.B("GoldTintBrush") : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            button.BorderBrush = on ? Ui.B("GoldBrush") : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            // Scrolls the highlighted row into view, so stepping through verses keeps the current
            // one visible.
            if (on) Ui.ScrollTo(ResultsScroll, button);
        }
    }

    /// <summary>One verse, set left to right with its reference in gold at the front.</summary>
    private static Button Row(string head, string text, int matchStart, int matchLength, Action onClick, object tag)
    {
        var line = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14.5, LineHeight = 19 };
        line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = head + "  ", FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = Ui.B("GoldTextBrush") });
        // A matchStart of -1 means no match to stress; otherwise the text splits into three runs,
        // e.g. "In the beginning" with start 7 and length 9 gives "In the ", a bold "beginning",
        // and an empty tail.
        if (matchStart >= 0)
        {
            line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = text[..matchStart], Foreground = Ui.B("Ink2Brush") });
            line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = text.Substring(matchStart, matchLength), FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = Ui.B("InkBrush") });
            line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = text[(matchStart + matchLength)..], Foreground = Ui.B("Ink2Brush") });
        }
        else line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = text, Foreground = Ui.B("Ink2Brush") });

        var button = new Button
        {
            Content = line, Tag = tag,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 8, 10, 8), CornerRadius = new(8), BorderThickness = new(1),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent)
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    // ---- Search ----

    private void OnSearchKey(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        // Marked handled so the Enter key goes no further than starting the search.
        e.Handled = true;
        OnSearch(sender, e);
    }

    private async void OnSearch(object sender, RoutedEventArgs e)
    {
        var q = SearchBox.Text.Trim();
        // An empty search returns to the chapter view of the current passage.
        if (q.Length == 0) { LeaveSearch(); ShowChapter(); return; }

        // A reference goes straight to the verse.
        if (q.Any(char.IsDigit) && await _studio.Bible.LookUpAsync(q, Store.Translation) is { } found)
        {
            LeaveSearch();
            _passage = null;
            Select(found, rebuildList: true);
            return;
        }
        await RunSearchAsync(q);
    }

    private async Task RunSearchAsync(string q)
    {
        _query = q;
        Busy.Visibility = Visibility.Visible;
        Busy.IsActive = true;
        // At most 200 hits are requested; Total may be larger, which the header reports as "first
        // N shown".
        try { _search = await _studio.Bible.SearchAsync(q, Store.Translation, 200); }
        finally { Busy.IsActive = false; Busy.Visibility = Visibility.Collapsed; }

        var result = _search;
        BackToChapter.Visibility = Visibility.Visible;
        ResultsHeader.Text = result.Total == 0 ? Lang.F("No verses contain \"{0}\" in the {1}.", q, Translation.Abbr)
            : result.Total == 1 ? Lang.F("1 verse contains \"{0}\"", q)
            : result.Total > result.Hits.Count ? Lang.F("{0} verses contain \"{1}\" (first {2} shown)", result.Total, q, result.Hits.Count)
            : Lang.F("{0} verses contain \"{1}\"", result.Total, q);

        Results.Children.Clear();
        foreach (var hit in result.Hits)
            Results.Children.Add(Row($"{hit.Book.Name} {hit.Chapter}:{hit.Verse}", hit.Text, hit.MatchStart, hit.MatchLength,
                () => Select(new Passage(hit.Book, hit.Chapter, hit.Verse), rebuildList: false), hit));

        // Jumps back to the top of the list for each new set of results.
        ResultsScroll.ChangeView(null, 0, null, true);
        HighlightSelection();
    }

    private void LeaveSearch() { _search = null; _query = ""; }

    private void OnBackToChapter(object sender, RoutedEventArgs e)
    {
        LeaveSearch();
        SearchBox.Text = "";
        ShowChapter();
    }

    // ---- Putting it up ----

    private void OnShow(object sender, RoutedEventArgs e)
    {
        if (CurrentVerse is not { } v) return;
        // Pressing show on the verse already on air takes it down instead.
        if (_studio.Graphics.State.Verse == v) { _studio.Graphics.Update(g => g with { Verse = null }); return; }
        ShowOnAir(v);
    }

    private void ShowOnAir(Verse v)
    {
        var placement = Store.VersePlacement;
        // The lyric is cleared so a verse and a lyric are never sent up together from here.
        _studio.Graphics.Update(g => g with { Verse = v, VersePlacement = placement, Lyric = null });
    }

    private void OnPrevious(object sender, RoutedEventArgs e) => Step(-1);
    private void OnNext(object sender, RoutedEventArgs e) => Step(1);

    /// <summary>Moves to the neighbouring verse, crossing chapter and book boundaries.</summary>
    private void Step(int by)
    {
        if (_passage is null) return;
        var p = _passage;
        // Worked example: at chapter 3 verse 1, Step(-1) goes to chapter 2 and its last verse; at
        // the last verse of a book's last chapter, Step(1) goes to the next book at 1:1; at either
        // end of the whole Bible it does nothing.
        int verse = p.Verse + by, chapter = p.Chapter, book = p.Book.Index;

        if (verse < 1)
        {
            if (chapter > 1) chapter--;
            else if (book > 0) { book--; chapter = _books[book].Chapters.Count; }
            else return;
            verse = _books[book].Chapters[chapter - 1].Count;
        }
        else if (verse > p.Verses.Count)
        {
            if (chapter < p.Book.Chapters.Count) chapter++;
            else if (book < _books.Count - 1) { book++; chapter = 1; }
            else return;
            verse = 1;
        }

        // Read before Select so that a verse that was live follows the operator to the next one.
        var onAir = _studio.Graphics.State.Verse is not null;
        // A step that stays within the chapter keeps the search list and only moves the highlight;
        // leaving the chapter drops the search so the new chapter is shown.
        if (_search is not null && (book != p.Book.Index || chapter != p.Chapter)) { LeaveSearch(); SearchBox.Text = ""; }

        Select(new Passage(_books[book], chapter, verse), rebuildList: false);
        if (onAir && CurrentVerse is { } v) ShowOnAir(v);
    }

    /// <summary>The selected verse goes into the running service.</summary>
    public void AddCue()
    {
        if (CurrentVerse is not { } v) return;
        // The cue keeps the placement in force when it is added, so later placement changes do not
        // alter it.
        _studio.Show.Add(new Cue { Kind = CueKind.Verse, Title = v.Reference, Verse = v, Placement = Store.VersePlacement });
    }

    private void OnCue(object sender, RoutedEventArgs e) => AddCue();
}
