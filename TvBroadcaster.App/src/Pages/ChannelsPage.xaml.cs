/*
 * Shows the signed-in account's channels as clickable cards in a three-column grid and moves on to
 * the Studio for the chosen channel, or signs out. LoadAsync runs when the page loads. It reuses
 * the channel list handed over by sign-in when there is one, and fetches it otherwise. Each card's
 * click goes to Open, which saves the choice and sets Studio.Current.Target before navigating,
 * because the Studio page needs that target. Load and navigation failures are shown in ErrorText
 * rather than thrown.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using TvBroadcaster.App.Services;

namespace TvBroadcaster.App.Pages;

/// <summary>Sign in stops here: pick a channel's keys, then go to the Studio. A token alone can't broadcast.</summary>
public sealed partial class ChannelsPage : Page
{
    public ChannelsPage()
    {
        InitializeComponent();
        // Loading waits for the Loaded event, so the named Loading, ErrorText and Cards elements
        // already exist.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var studio = Studio.Current;

        // Adopt the channels the sign-in itself fetched — a second request just to draw the picture is what
        // made signing in feel slow. A hand-pasted token has none, and asks once, here.
        var channels = studio.SignedInChannels;
        if (channels is null)
        {
            // The progress ring turns on only when a network fetch is needed; the finally block
            // turns it off whether the fetch succeeds or fails.
            Loading.IsActive = true;
            // On failure the message is shown and no cards are built.
            try { channels = await studio.Api.ChannelsAsync(); }
            catch (Exception e) { ErrorText.Text = "Couldn't load the channels: " + e.Message; ErrorText.Visibility = Visibility.Visible; return; }
            finally { Loading.IsActive = false; }
        }
        // The handed-over list is used once, so any later load of this page fetches a fresh list.
        studio.SignedInChannels = null;

        // An empty list shows the message, and the loop below then adds nothing.
        if (channels.Count == 0)
        {
            ErrorText.Text = "This account has no channels yet. Create one in the panel, then come back.";
            ErrorText.Visibility = Visibility.Visible;
        }

        for (int i = 0; i < channels.Count; i++)
        {
            // Three cards fit in a row. Channel index 4 goes to row 1, column 1.
            if (i % 3 == 0) Cards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var card = Card(channels[i]);
            Grid.SetRow(card, i / 3);
            Grid.SetColumn(card, i % 3);
            Cards.Children.Add(card);
        }
    }

    private Button Card(Core.Panel.Channel c)
    {
        var res = Microsoft.UI.Xaml.Application.Current.Resources;
        Brush B(string k) => (Brush)res[k];

        // Takes the first letter of up to two words: "morning news desk" gives "MN", and a
        // one-word name gives one letter.
        string initial = string.Concat(c.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));

        // Row 1: initial badge + name.
        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.Children.Add(new Border
        {
            Width = 48, Height = 48, CornerRadius = new CornerRadius(12),
            Background = B(c.CanGoLive ? "GoldTintBrush" : "Surface3Brush"),
            Child = new TextBlock { Text = initial, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Foreground = B(c.CanGoLive ? "GoldTextBrush" : "Ink2Brush") },
        });
        var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        nameStack.Children.Add(new TextBlock { Text = c.Name, FontSize = 17, FontWeight = Microsoft.UI.Text.FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis });
        if (c.WatchUrl is not null)
            nameStack.Children.Add(new TextBlock { Text = c.WatchUrl.Replace("https://", ""), FontSize = 14.5, Foreground = B("MuteBrush"), TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(nameStack, 1);
        head.Children.Add(nameStack);

        // Row 2: the floor and ceiling, and why it can't always go live.
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // LiveNow is tested first, so a channel that is on air shows "Live now" whatever CanGoLive
        // says.
        var (liveText, liveBack, liveFore) = c.LiveNow ? ("Live now", "LiveBrush", "InkBrush")
            : c.CanGoLive ? ("Ready", "Surface3Brush", "GoodBrush")
            : ("Can't go live right now", "Surface3Brush", "WarnBrush");
        chips.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(999), Padding = new Thickness(10, 4, 10, 4), Background = B(liveBack),
            Child = new TextBlock { Text = liveText, FontSize = 13.5, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = B(liveFore) },
        });
        // For example, Height 1080 and Fps 30 read "1080p · 30 fps".
        chips.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(999), Padding = new Thickness(10, 4, 10, 4), Background = B("Surface3Brush"),
            Child = new TextBlock { Text = $"{c.Encoding.Height}p · {c.Encoding.Fps} fps", FontSize = 13.5, Foreground = B("Ink2Brush") },
        });

        // Row 3: what happens here.
        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(head);
        stack.Children.Add(chips);
        stack.Children.Add(new TextBlock
        {
            Text = c.CanGoLive ? "Open Studio ›" : "Check it in the panel.",
            FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = B(c.CanGoLive ? "GoldTextBrush" : "MuteBrush"),
        });

        // Every card is clickable, even one that can't go live. CanGoLive changes only its styling
        // here and is passed on inside MainTarget.
        var card = new Button
        {
            Content = stack, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(20), CornerRadius = new CornerRadius(16),
            Background = B("SurfaceBrush"),
            BorderBrush = B(c.CanGoLive ? "GoldBrush" : "Line2Brush"),
            BorderThickness = new Thickness(c.CanGoLive ? 2 : 1),
        };
        card.Click += (_, _) => Open(c);
        return card;
    }

    private void Open(Core.Panel.Channel c)
    {
        var studio = Studio.Current;
        // The chosen channel is saved before navigating, so it is recorded even if opening the
        // Studio fails.
        studio.Settings.LastChannelId = c.Id;
        studio.Settings.Save();
        // The target must be set before Navigate, because the Studio page reads it from
        // Studio.Current.
        studio.Target = new MainTarget(c.Name, c.ServerUrl, c.StreamKey, c.Encoding, c.Id, c.CanGoLive);
        try
        {
            Frame.Navigate(typeof(StudioPage));
        }
        catch (Exception e)
        {
            App.Log("Open Studio: " + e);
            ErrorText.Text = Lang.F("Couldn't open the Studio: {0}", e.Message);
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        var studio = Studio.Current;
        // A failed server logout is ignored; the local sign-out still goes ahead.
        try { await studio.Api.LogoutAsync(); } catch { /* cosmetic */ }
        // The token is cleared both in memory and in saved settings, and Mode is set to "none"
        // before the settings are saved.
        studio.Api.Token = null;
        studio.Settings.Token = null;
        studio.Settings.Mode = "none";
        studio.Settings.Save();
        Frame.Navigate(typeof(WelcomePage));
    }

}
