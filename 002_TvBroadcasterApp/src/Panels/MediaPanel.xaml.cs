/*
 * The Media tab: the media deck's active playlist, one row an item with its name, kind and length
 * and a Play and a Remove button, the two ways to add files, and the deck's error. The list is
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
        PlaylistName.Text = list.Name;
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
            row.Children.Add(text);
            var play = Ui.Quiet("Play", (_, _) => Deck.Play(item));
            Grid.SetColumn(play, 1);
            row.Children.Add(play);
            var remove = Ui.Quiet("Remove", (_, _) => Deck.Remove(item));
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);
            Items.Children.Add(row);
        }
    }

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
