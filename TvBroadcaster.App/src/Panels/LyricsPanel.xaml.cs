/*
 * Lets the operator browse songs, open one into a verse view and drive the shared lyrics deck
 * (load, show, hide, step), plus write, edit and delete their own songs. The two views sit in one
 * grid and are swapped by visibility: ShowList reveals the search list, OpenSong reveals the slide
 * view and builds one button per slide. While the panel is loaded, deck and graphics change events
 * land in OnChanged, which either rebuilds the view for a different song or only restyles the
 * slides. Custom songs go through EditAsync, are written into _studio.Store.Songs under a lock on
 * the store, saved, converted with SongBook.FromCustom and loaded into the deck.
 */
using TvBroadcaster.App.Services;

namespace TvBroadcaster.App.Panels
{
    /// <summary>
    /// LYRICS — the hymn book the churches already have. Search a song, pick a verse, and it appears on
    /// every screen.
    ///
    /// New and Edit share ONE editor. It exists once; the heading and what saving means are what change.
    /// Saving an edit reflows the slides and, if the song is on air, snaps the screen to the first one.
    /// </summary>
    public sealed partial class LyricsPanel : Microsoft.UI.Xaml.Controls.UserControl
    {
        /// <summary>
        /// Captured once at construction; all song and on-air state lives in the studio, and this
        /// panel holds only its widgets.
        /// </summary>
        private readonly Studio _studio = Studio.Current;
        /// <summary>
        /// Read through a property each time, so it always follows the studio's current Lyrics.
        /// </summary>
        private TvBroadcaster.App.Services.LyricsDeck Deck => _studio.Lyrics;

        public LyricsPanel()
        {
            InitializeComponent();
            // Handlers are attached only while the panel is in the tree, and each load restores
            // the view from the deck, so returning to the panel lands on the song already loaded.
            Loaded += (_, _) =>
            {
                Deck.Changed += OnChanged;
                _studio.Graphics.Changed += OnChanged;
                if (Deck.Song is not null) OpenSong(Deck.Song);
                else ShowList();
            };
            Unloaded += (_, _) =>
            {
                Deck.Changed -= OnChanged;
                _studio.Graphics.Changed -= OnChanged;
            };
        }

        /// <summary>
        /// Deck and graphics changes share this handler, and its body runs through Ui.OnUi with
        /// this panel.
        /// </summary>
        private void OnChanged() => Ui.OnUi(this, () =>
        {
            // SongTitle.Tag holds the Id of the song OpenSong last built. A different Id, or a
            // null Tag before the first open, rebuilds the view; the same Id only restyles, and
            // RefreshSlides does nothing while the list is showing.
            if (Deck.Song is not null && (string)SongTitle.Tag != Deck.Song.Id) OpenSong(Deck.Song);
            else RefreshSlides();
        });

        // ---- the hymn book ----

        private void OnFind(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e) => ShowList();

        private void ShowList()
        {
            SongsView.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            SongView.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

            // An empty query matches every song; otherwise a song matches on its title or on any
            // slide's text, ignoring case. Typing "grace" finds "Amazing Grace" and any song with
            // "grace" in a verse. At most 80 rows are built.
            string q = FindBox.Text.Trim();
            var hits = _studio.Songs.All
                .Where(s => q.Length == 0 || s.Title.Contains(q, System.StringComparison.OrdinalIgnoreCase)
                    || s.Slides.Any(sl => sl.Text.Contains(q, System.StringComparison.OrdinalIgnoreCase)))
                .Take(80).ToList();

            SongList.Children.Clear();
            // The empty message depends on whether a query was typed, and only then does it
            // suggest adding the song.
            if (hits.Count == 0)
                SongList.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = q.Length == 0 ? TvBroadcaster.App.Services.Lang.T("No songs yet.") : TvBroadcaster.App.Services.Lang.F("No song matches \"{0}\". Add it with + New song.", q),
                    Margin = new Microsoft.UI.Xaml.Thickness(10),
                    TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                    Foreground = Ui.B("MuteBrush"),
                });

            foreach (Song s in hits)
            {
                Song song = s;
                var row = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 2 };
                row.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = s.Title,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    FontSize = 15,
                    TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
                });
                // Second line: source, slide count in singular or plural, and an ON AIR marker
                // when this is the deck's song and the deck is on air, coloured to match.
                row.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = TvBroadcaster.App.Services.Lang.T(s.Custom ? "My songs" : "Hymn book") + " · " + TvBroadcaster.App.Services.Lang.F(s.Slides.Count == 1 ? "{0} slide" : "{0} slides", s.Slides.Count) + (Deck.Song?.Id == s.Id && Deck.OnAir ? " · " + TvBroadcaster.App.Services.Lang.T("ON AIR") : ""),
                    FontSize = 13.5,
                    Foreground = Ui.B(Deck.Song?.Id == s.Id && Deck.OnAir ? "LiveTextBrush" : "MuteBrush"),
                });
                var hit = new Microsoft.UI.Xaml.Controls.Button
                {
                    Content = row,
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
                    Padding = new Microsoft.UI.Xaml.Thickness(10, 8, 10, 8),
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
                    BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                    Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                };
                // The deck is loaded before the view is built, so Deck.Song is this song when
                // OpenSong and RefreshSlides read it; the clicked song always starts from its
                // first position rather than keeping the old slide.
                hit.Click += (_, _) => { Deck.Load(song, reload: true); OpenSong(song); };
                SongList.Children.Add(hit);
            }
        }

        private void OnBack(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => ShowList();

        private void OpenSong(Song s)
        {
            SongsView.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            SongView.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            SongTitle.Text = s.Title;
            SongTitle.Tag = s.Id;
            // Hymn book songs show their author when one is set; custom songs always show "My
            // songs".
            SongInfo.Text = (s.Custom ? TvBroadcaster.App.Services.Lang.T("My songs") : s.Author.Length > 0 ? s.Author : TvBroadcaster.App.Services.Lang.T("Hymn book")) + " · " + TvBroadcaster.App.Services.Lang.F("{0} slides", s.Slides.Count);

            // Edit and Delete appear only for custom songs, because only those exist in the store
            // they act on.
            CustomTools.Visibility = s.Custom ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

            Slides.Children.Clear();
            for (int i = 0; i < s.Slides.Count; i++)
            {
                // A per-iteration copy of the index; the for loop's i is shared, so capturing it
                // directly would give every button the value s.Slides.Count.
                int index = i;
                var label = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    FontSize = 12.5,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    CharacterSpacing = 60,
                };
                var col = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 4 };
                col.Children.Add(label);
                col.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = s.Slides[i].Text,
                    FontSize = 14.5,
                    TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                    LineHeight = 19,
                });
                // The button's Tag keeps its label TextBlock, so RefreshSlides can rewrite the
                // label without walking the content tree.
                var b = new Microsoft.UI.Xaml.Controls.Button
                {
                    Content = col,
                    Tag = label,
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
                    Padding = new Microsoft.UI.Xaml.Thickness(12, 10, 12, 10),
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
                    BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
                };
                // Clicking a slide puts that slide on air at once.
                b.Click += (_, _) => Deck.Show(index);
                Slides.Children.Add(b);
            }

            RefreshSlides();
        }

        /// <summary>Which slide is up, and which is next — visibly, because the operator reads this panel
        /// with a fader in the other hand and the lyrics glance is the whole job.</summary>
        private void RefreshSlides()
        {
            Song? song = Deck.Song;
            // Nothing to style without a song or while the list view is showing.
            if (song is null || SongView.Visibility != Microsoft.UI.Xaml.Visibility.Visible) return;

            bool live = Deck.OnAir;
            // Bounded by both counts, so a slide list and a button row of different lengths never
            // index past either.
            for (int i = 0; i < Slides.Children.Count && i < song.Slides.Count; i++)
            {
                var b = (Microsoft.UI.Xaml.Controls.Button)Slides.Children[i];
                var label = (Microsoft.UI.Xaml.Controls.TextBlock)b.Tag;
                // Live at index 2: slide 2 is ON AIR and slide 3 is NEXT. Not live at index 2:
                // nothing is on air and slide 2 is NEXT, the slide the Show button would put up.
                bool on = live && i == Deck.Index;
                bool next = live ? i == Deck.Index + 1 : i == Deck.Index;
                label.Text = SlideLabel(song.Slides[i].Label)
                    + (on ? " · " + TvBroadcaster.App.Services.Lang.T("ON AIR") : next ? " · " + TvBroadcaster.App.Services.Lang.T("NEXT") : "");
                label.Foreground = Ui.B(on ? "LiveTextBrush" : next ? "GoldTextBrush" : "MuteBrush");
                b.Background = on ? Ui.B("LiveTintBrush") : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
                b.BorderBrush = on ? Ui.B("LiveBrush") : next ? Ui.B("GoldBrush") : Ui.B("LineBrush");

                // The slide that is up is the one on the screen. An operator with thirty verses and a
                // fader must see it without scrolling.
                if (on) Ui.ScrollTo(SlidesScroll, b);
            }
            // The button text follows the deck, so it always names the action a press will take.
            ShowButton.Content = TvBroadcaster.App.Services.Lang.T(live ? "Hide lyrics" : "Show on air");
        }

        /// <summary>"VERSE 2" is translated as a whole, and continuation chunks keep their "(CONT.)" — a slide
        /// being split is information the operator is entitled to, not a bug to hide.</summary>
        private static string SlideLabel(string label)
        {
            // "VERSE 2 (CONT.)" sets cont, leaves bare "VERSE 2", splits into "VERSE" and "2",
            // formats "VERSE {0}" with "2", then appends the translated "(CONT.)". "CHORUS", or a
            // lone "VERSE" with no number, is translated whole.
            bool cont = label.EndsWith(" (CONT.)");
            string bare = cont ? label[..^" (CONT.)".Length] : label;
            string[] parts = bare.Split(' ', 2);
            string translated = parts[0] == "VERSE" && parts.Length == 2
                ? TvBroadcaster.App.Services.Lang.F("VERSE {0}", parts[1])
                : TvBroadcaster.App.Services.Lang.T(bare);
            return cont ? translated + " " + TvBroadcaster.App.Services.Lang.T("(CONT.)") : translated;
        }

        /// <summary>Show puts the song on air; pressing it again takes it off. One button, no lie about state.</summary>
        private void OnShowHide(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Showing again reuses the deck's current index, so hiding and showing returns to the
            // same slide.
            if (Deck.OnAir) Deck.Hide();
            else Deck.Show(Deck.Index);
        }
        private void OnNext(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => Deck.Next();
        private void OnPrevious(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => Deck.Previous();

        /// <summary>Appends the open song to THE SHOW as a lyric cue — so the whole service is built from
        /// songs, announcements and Bible passages: find it in a hundred, one click, next.</summary>
        public void AddCue()
        {
            // Public so it can be called from outside the panel; it does nothing when no song is
            // loaded. The cue keeps the song's Id as well as its title.
            Song? song = Deck.Song;
            if (song is null) return;
            _studio.Show.Add(new Cue { Kind = CueKind.Song, Title = song.Title, SongId = song.Id });
        }

        private void OnCue(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => AddCue();

        // ---- CUSTOM songs ----

        private async void OnNewSong(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The search text is offered as the title, so a song not found can be created straight
            // from the query.
            CustomSong? d = await EditAsync(new CustomSong { Title = FindBox.Text.Trim() }, "New song");
            if (d is null) return;
            // New songs go to the front of the store list; only the insert is under the lock, and
            // saving runs after it.
            lock (_studio.Store) _studio.Store.Songs.Insert(0, d);
            _studio.Store.Save();
            Song ns = SongBook.FromCustom(d);
            Deck.Load(ns, reload: true);
            OpenSong(ns);
        }

        private async void OnEditSong(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Looks up the deck's song among stored custom songs; a hymn book song is not there,
            // so the handler returns.
            CustomSong? existing = _studio.Store.Songs.FirstOrDefault(c => c.Id == Deck.Song?.Id);
            if (existing is null) return;
            // The dialog edits a copy, so cancelling leaves the stored song untouched.
            CustomSong? edited = await EditAsync(new CustomSong { Id = existing.Id, Title = existing.Title, Text = existing.Text }, "Edit song");
            if (edited is null) return;
            existing.Title = edited.Title;
            existing.Text = edited.Text;
            _studio.Store.Save();
            Song s = SongBook.FromCustom(existing);
            // The on-air state is read before reloading; if the song was live, the first reflowed
            // slide is put up, because the old index may point into different text.
            bool onAir = Deck.OnAir;
            Deck.Load(s, reload: true);
            if (onAir) Deck.Show(0);
            OpenSong(s);
        }

        /// <summary>Deletes a song OF MY OWN — and the two books are never offered this button. Confirms,
        /// because a song cannot take back having been deleted.</summary>
        private async void OnDeleteSong(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Only a song present in the store can be deleted; any other song returns here without
            // a prompt.
            CustomSong? mine = _studio.Store.Songs.FirstOrDefault(c => c.Id == Deck.Song?.Id);
            if (mine is null) return;

            var confirm = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = TvBroadcaster.App.Services.Lang.F("Delete \"{0}\"?", mine.Title),
                Content = "This removes the song from My songs. It can't be undone.",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
            };
            // Cancel is the default button, so pressing Enter in the dialog does not delete.
            if (await confirm.ShowAsync() != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;

            if (Deck.OnAir) Deck.Hide();                 // never show a song that has been cut away
            lock (_studio.Store) _studio.Store.Songs.Remove(mine);
            _studio.Store.Save();
            Deck.Unload();
            // Returns to the list, which is rebuilt from _studio.Songs.
            ShowList();
        }

        /// <summary>New and Edit — one dialog, because it was one editor.</summary>
        private async System.Threading.Tasks.Task<CustomSong?> EditAsync(CustomSong song, string heading)
        {
            var title = new Microsoft.UI.Xaml.Controls.TextBox { Header = "Title", Text = song.Title, PlaceholderText = "Song title" };
            var text = new Microsoft.UI.Xaml.Controls.TextBox
            {
                Header = "Lyrics",
                Text = song.Text,
                AcceptsReturn = true,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                Height = 300,
                PlaceholderText = "Type or paste the words.\nLeave an empty line between verses.\nEvery two lines become one slide.",
            };
            Microsoft.UI.Xaml.Controls.ScrollViewer.SetVerticalScrollBarVisibility(text, Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto);

            var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12, Width = 460 };
            panel.Children.Add(title);
            panel.Children.Add(text);

            var d = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = heading,
                Content = panel,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
            };
            // Empty or whitespace-only lyrics keep the dialog open and move focus to the lyrics
            // box; an empty title is allowed.
            d.PrimaryButtonClick += (_, a) =>
            {
                if (text.Text.Trim().Length == 0) { a.Cancel = true; text.Focus(Microsoft.UI.Xaml.FocusState.Programmatic); }
            };

            if (await d.ShowAsync() != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return null;
            // The box marks line breaks with "\r"; they are stored as "\n", which the title and
            // the slides split on.
            var lyrics = text.Text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            // With a blank title, the first line of the lyrics is used: "Holy, holy\nLord God"
            // gives the title "Holy, holy".
            song.Title = title.Text.Trim().Length > 0 ? title.Text.Trim() : lyrics.Split('\n')[0].Trim();
            // The same object passed in is filled and returned; null means the dialog was
            // cancelled.
            song.Text = lyrics;
            return song;
        }
    }
}
