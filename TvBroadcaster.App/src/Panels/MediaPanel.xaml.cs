/*
 * The Media tab: the media deck's playlists (pick, new, rename, delete), the active one's items, one
 * row an item with its name, kind and length and buttons to move it, play it and remove it, the
 * transport of the item on the deck, the two ways to add files, and the deck's error. It is all
 * drawn again on every Deck.Changed, on the UI thread, while the panel is loaded.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using TvBroadcaster.App.Services;
using WinRT.Interop;

namespace TvBroadcaster.App.Panels;

/// <summary>The media deck's playlist: add videos, pictures and music, and put one on the programme.</summary>
public sealed partial class MediaPanel : UserControl
{
    readonly Studio _studio = Studio.Current;
    MediaDeck Deck => _studio.Deck;

    public MediaPanel()
    {
        InitializeComponent();
        Loaded += (_, _) => { Deck.Changed += OnDeckChanged; Draw(); };
        Unloaded += (_, _) => Deck.Changed -= OnDeckChanged;
    }

    void OnDeckChanged() => Ui.OnUi(this, Draw);

    void Draw()
    {
        var list = Deck.Active;
        var lists = Deck.Playlists;
        Lists.Content = Ui.Chips(lists.Select(p => p.Name).ToList(), lists.ToList().FindIndex(p => p.Id == list.Id),
            i => Deck.SelectPlaylist(lists[i]), 3);
        PlaylistName.Text = list.Name;
        // The transport shows while an item is on the deck, paused or not.
        Transport.Visibility = Deck.Current is null ? Visibility.Collapsed : Visibility.Visible;
        PauseButton.Content = Deck.Paused ? "Resume" : "Pause";
        DeckError.Text = Deck.Error ?? "";
        DeckError.Visibility = Deck.Error is null ? Visibility.Collapsed : Visibility.Visible;
        Items.Children.Clear();
        if (list.Items.Count == 0)
            Items.Children.Add(new TextBlock { Text = Lang.T("Nothing here yet. Add videos, pictures or music."), Foreground = Ui.B("MuteBrush"), TextWrapping = TextWrapping.Wrap });
        foreach (var item in list.Items.ToList())
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = item.Name, TextTrimming = TextTrimming.CharacterEllipsis });
            // A length of 95 seconds reads "Video · 1:35"; a picture or an unprobed file has none.
            text.Children.Add(new TextBlock
            {
                Text = Lang.T(item.Kind.ToString()) + (item.Seconds > 0 ? " · " + TimeSpan.FromSeconds(item.Seconds).ToString(item.Seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss") : ""),
                FontSize = 12.5, Foreground = Ui.B(Deck.Current?.Id == item.Id ? "LiveTextBrush" : "MuteBrush"),
            });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(text);
            var up = Ui.Quiet("↑", (_, _) => Deck.Move(item, -1));
            Ui.AutomationName(up, "Move up");
            var down = Ui.Quiet("↓", (_, _) => Deck.Move(item, +1));
            Ui.AutomationName(down, "Move down");
            var play = Ui.Quiet("Play", (_, _) => Deck.Play(item));
            var remove = Ui.Quiet("Remove", (_, _) => Deck.Remove(item));
            Button[] buttons = [up, down, play, remove];
            for (int i = 0; i < buttons.Length; i++)
            {
                Grid.SetColumn(buttons[i], i + 1);
                row.Children.Add(buttons[i]);
            }
            Items.Children.Add(row);
        }
    }

    /// <summary>A small dialog with a name box; null when it is cancelled.</summary>
    async Task<string?> AskNameAsync(string title, string name)
    {
        var box = new TextBox { Header = "Name", Text = name, PlaceholderText = "e.g. Sunday morning", Width = 320 };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = box,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? box.Text : null;
    }

    // A blank name gives the deck's own "Playlist n".
    async void OnNewPlaylist(object sender, RoutedEventArgs e)
    {
        if (await AskNameAsync("New playlist", "") is { } name) Deck.NewPlaylist(name);
    }

    async void OnRenamePlaylist(object sender, RoutedEventArgs e)
    {
        var list = Deck.Active;
        if (await AskNameAsync("Rename playlist", list.Name) is { } name) Deck.RenamePlaylist(list, name);
    }

    void OnDeletePlaylist(object sender, RoutedEventArgs e) => Deck.DeletePlaylist(Deck.Active);

    void OnPrevious(object sender, RoutedEventArgs e) => Deck.Previous();
    void OnPause(object sender, RoutedEventArgs e) => Deck.TogglePause();
    void OnStop(object sender, RoutedEventArgs e) => Deck.Stop();
    void OnNext(object sender, RoutedEventArgs e) => Deck.Next();

    async void OnAddFiles(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.VideosLibrary };
        foreach (var t in MediaDeck.Extensions) picker.FileTypeFilter.Add(t);
        // A WinUI 3 desktop picker must be tied to the window handle before it is shown.
        InitializeWithWindow.Initialize(picker, App.Hwnd);
        var files = await picker.PickMultipleFilesAsync();
        if (files.Count > 0) await Deck.AddFilesAsync(files.Select(f => f.Path));
    }

    async void OnAddFolder(object sender, RoutedEventArgs e)
    {
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.VideosLibrary };
        picker.FileTypeFilter.Add("*");
        InitializeWithWindow.Initialize(picker, App.Hwnd);
        var folder = await picker.PickSingleFolderAsync();
        if (folder is not null) await Deck.AddFolderAsync(folder.Path);
    }
}
