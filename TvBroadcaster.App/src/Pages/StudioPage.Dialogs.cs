/*
 * Builds two studio dialogs in code. UseAPhoneAsCamera reads the PC's network addresses and shows
 * a QR code of a pairing link with numbered steps. While the dialog is open it polls the phone
 * camera every 400 ms, so a coloured dot and a status line follow pairing and connection;
 * choosing the secondary button removes that phone camera. PickScreen lists shareable screens and
 * windows and lets the user pick one, a layout and whether PC audio is included. It then writes
 * the audio choice back to the mute button and starts sharing through the studio. Both rely on
 * _studio being set, and each acts on its dialog's result only after the dialog closes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using TvBroadcaster.App.Capture;
using TvBroadcaster.App.Panels;
using TvBroadcaster.App.Services;
using TvBroadcaster.Media.Video;

namespace TvBroadcaster.App.Pages;

public sealed partial class StudioPage : Page
{
    /// Lets a phone act as a camera without waiting for someone to type an address and a
    /// code. Pairing travels as an ordinary link, so a QR code normally makes it instant; typing all
    /// three (address, port and code) still works, and the troubleshooting section offers a firewall rule.
    async System.Threading.Tasks.Task UseAPhoneAsCamera(string name)
    {
        // Addresses are read once, and both the QR link and the typed-in fallback text further
        // down reuse this same list, so the two ways of pairing show the same addresses.
        List<string> addresses = PhoneCamera.LocalAddresses();
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Lang.T("Use a phone as a camera"),
            CloseButtonText = Lang.T("Close"),
            SecondaryButtonText = Lang.T("Remove this phone camera"),
            DefaultButton = ContentDialogButton.Close,
        };

        // No network means no code, and a code containing the address "0.0.0.0" would be wrong.
        // Say so instead.
        if (addresses.Count == 0)
        {
            // In this branch no link, QR code or watcher is built at all.
            dlg.Content = new TextBlock
            {
                Text = Lang.T("This PC isn't connected to a network. Connect it to Wi-Fi (the same one as the phone) and try again."),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 520
            };
            // Here the dialog result is discarded and the method simply ends.
            await dlg.ShowAsync();
        }
        else
        {
            // The link is built from the camera name, every local address and the PC's name, and
            // this exact string is what the QR image below encodes.
            string link = PhoneCamera.PairingLink(name, addresses, Environment.MachineName);
            // The Auto column fits the bordered code: 232 plus 12 padding on each side is 256
            // wide. The star column takes the rest of the 640 minimum for the steps.
            var grid = new Grid { ColumnSpacing = 24, MinWidth = 640 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // A white square behind the code, because QR decoders need light modules around the modules
            // themselves, and "light modules" means literally that: a white background on the phone's
            // screen, not a lack of one.
            grid.Children.Add(new Border
            {
                Background = new SolidColorBrush(Microsoft.UI.Colors.White),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new Image { Source = QrImage(link), Width = 232, Height = 232 }
            });

            // Column 1 stacks the name, the numbered steps, the store link, the live status and
            // the troubleshooting expander, in that order.
            var steps = new StackPanel { Spacing = 10 };
            Grid.SetColumn(steps, 1);
            grid.Children.Add(steps);
            steps.Children.Add(new TextBlock { Text = name, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            // n is incremented inside the badge initializer, so the three rows read 1, 2 and 3.
            int n = 1;
            foreach (string step in new[]{
                     "Connect the phone to the same Wi-Fi as this PC.",
                     "Open TV Broadcaster on the phone and choose \"Use this phone as a camera\".",
                     "Scan this code with the phone."})
            {
                var row = new Grid { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                // A corner radius of 12 on a 24 by 24 border makes the number badge a circle.
                row.Children.Add(new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                    Background = Ui.B("GoldBrush"), VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock { Text = (n++).ToString(), FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                        Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black),
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
                // The English sentence is the key passed to Lang.T, so translations are looked up
                // by these exact three strings.
                var text = new TextBlock { Text = Lang.T(step), TextWrapping = TextWrapping.Wrap, FontSize = 14.5 };
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                steps.Children.Add(row);
            }
            // A phone without the app gets a way to install it.
            var playStore = new HyperlinkButton { Content = Lang.T("No TV Broadcaster on the phone? Get it on Google Play"), Padding = new Thickness(0) };
            // The click only opens the mobile app entry through Support.Open; nothing in the
            // dialog changes.
            playStore.Click += (_, _) => Support.Open(Support.MobileApp);
            steps.Children.Add(playStore);

            // The phone does not cast anything until someone taps Start on the phone, so once it
            // has been paired live the dialog keeps watching instead of sitting there failing.
            var dot = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center };
            // The dot and status are created once and changed in place by Watch, so they always
            // show the latest reading.
            var status = new TextBlock { FontSize = 14.5, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            // Holds whether the previous Watch call saw the link paired (it is set from paired,
            // not from live).
            var wasConnected = false;
            // The phone camera is looked up by name on every call, so a removed one reads as
            // waiting. States rank live over paired over waiting: a camera with pictures is live,
            // one no longer listening for its phone is paired. For example, a paired camera gives
            // a gold dot and its own error, or the default paired text when it has none.
            void Watch()
            {
                var phone = _studio.FindCamera(name);
                bool live = phone is not null && phone.Connected;
                bool paired = phone is not null && !phone.Waiting;
                dot.Fill = Ui.B(live ? "GreenBrush" : paired ? "GoldBrush" : "MuteBrush");
                status.Text = Lang.T(live ? "Connected. It will show on air when you start a camera on the phone." :
                    paired ? (phone!.Error ?? "Paired. Choose the camera option on the phone to go live.") :
                    "Waiting for the phone.");
                // The phone never casts on its own: someone has to turn the camera on there too. If
                // it pairs and then sits here, say what is missing instead of leaving a dialog doing
                // nothing at all.
                if (paired && !wasConnected)
                    ShowToast(
                        Lang.T("Paired. Now open the camera on the phone:") + "\n" +
                        Lang.T("tap the menu (the three lines), \"Allow camera and microphone\", then \"START CASTING\". It also picks up \"Send to TV Broadcaster\" on a video you are watching."));
                // With paired stored here, the banner is raised once per pairing. On the next tick
                // paired and wasConnected are both true, so it stays quiet unless the link first
                // drops back to unpaired.
                wasConnected = paired;
            }

            var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            statusRow.Children.Add(dot);
            statusRow.Children.Add(status);
            steps.Children.Add(new Border { Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(8),
                Background = Ui.B("Surface2Brush"), Child = statusRow });

            var how = new StackPanel { Spacing = 8 };
            how.Children.Add(new TextBlock { Text = Lang.T("Both devices must be on the same Wi-Fi (not mobile data or a guest network). If Windows asked about the firewall, choose Allow."),
                               TextWrapping = TextWrapping.Wrap, FontSize = 13.5, Foreground = Ui.B("MuteBrush") });
            // Starts collapsed, so it takes no space in the expander.
            var firewallNote = new TextBlock { FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
            // Runs the firewall step and shows how it went in the note, then calls Watch at once
            // so the status does not wait up to 400 ms for the next tick.
            void AddFirewallRule()
            {
                var allowed = AllowThroughFirewall();
                firewallNote.Text = Lang.T(allowed ? "The firewall now lets the phone cameras in."
                    : "The firewall rule wasn't added. Allow the prompt from Windows, or add it as an administrator.");
                firewallNote.Foreground = Ui.B(allowed ? "GoodBrush" : "WarnBrush");
                firewallNote.Visibility = Visibility.Visible;
                Watch();
            }
            // Every click runs AddFirewallRule again; the handler ignores its arguments.
            var addRule = Ui.Quiet("Allow through firewall", (_, _) => AddFirewallRule());
            addRule.HorizontalAlignment = HorizontalAlignment.Left;
            how.Children.Add(addRule);
            how.Children.Add(firewallNote);
            // Several addresses are joined with " / ", so two adapters read "address A / B". The
            // port is looked up by camera name, and the text is selectable so it can be copied.
            how.Children.Add(new TextBlock { Text = Lang.F("To type it in on the phone instead: address {0} · port {1} · code {2}",
                               string.Join(" / ", addresses), PhoneCamera.PortFor(name), PhoneCamera.Key),
                               TextWrapping = TextWrapping.Wrap, FontSize = 13.5, Foreground = Ui.B("Ink2Brush"), IsTextSelectionEnabled = true });

            steps.Children.Add(new Expander { Header = Lang.T("Phone not connecting?"), Content = how, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch });

            dlg.Content = grid;
            // Watch several times a second the whole time the dialog is open: actually connecting
            // can take a while, and a status nobody re-reads just leaves the dialog frozen on
            // "Waiting for the phone".
            var timer = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            // Watch runs once before the timer starts, so the first frame already shows a status,
            // then about 2.5 times a second after that.
            timer.Tick += (_, _) => Watch();
            Watch();
            timer.Start();
            var choice = await dlg.ShowAsync();
            // ShowAsync completes only when the dialog closes, so stopping here ends the polling
            // of elements nobody can see.
            timer.Stop();
            // Only the secondary button removes the camera; closing the dialog keeps it.
            if (choice == ContentDialogResult.Secondary) RemoveAnyCamera(name);
        }
    }

    async System.Threading.Tasks.Task PickScreen()
    {
        // An unsupported system gets an explanation and returns before any targets are listed.
        if (!ScreenSource.Supported)
        {
            var no = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Screen sharing isn't available",
                CloseButtonText = "OK",
                Content =
                    "This version of Windows can't share the screen. Update Windows 10 to version 1903 or later.",
            };
            await no.ShowAsync();
            return;
        }
        // Targets are listed once and split by IsWindow. The tabs switch between these two lists
        // without asking again, so a window opened while the dialog is up does not appear.
        var all = ScreenSource.Targets(App.Hwnd);
        var screens = all.Where(t => !t.IsWindow).ToList();
        var windows = all.Where(t => t.IsWindow).ToList();
        // Defaults to the first screen, so Share works without a click; it is null only when there
        // are no screens.
        var picked = screens.FirstOrDefault();

        var list = new StackPanel { Spacing = 4 };
        // The list keeps a fixed 260 height whichever tab shows and scrolls beyond that.
        var scroll = new ScrollViewer { Content = list, Height = 260 };
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Share your screen",
            PrimaryButtonText = "Share", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        // Chip 0 is screens and 1 is windows; each switch retitles the dialog and rebuilds the
        // list through Fill.
        var tabs = Ui.Chips(new[] { "Screens", "Windows" }, 0, i =>
        { dlg.Title = i == 0 ? "Share your screen" : "Share a window"; Fill(i == 1 ? windows : screens); });

        // The chip index is cast straight to SourceLayout and back, so chip order must match that
        // enum. Each click saves the store at once, even if the dialog is then cancelled.
        var layouts = Ui.Chips(new[] { "Screen only", "Side by side", "Camera in corner" },
            (int)_studio!.Store.ScreenLayout,
            i => { _studio!.Store.ScreenLayout = (SourceLayout)i; _studio.Store.Save(); });

        // Starts as the inverse of the current mute state; it is applied only if Share is chosen.
        var audio = new ToggleSwitch
        {
            Header = "Include PC audio",
            OnContent = "Viewers hear what your computer plays",
            OffContent = "PC audio stays muted",
            IsOn = !_studio!.Audio.PcAudio.Muted,
        };

        var pickColumn = new StackPanel { Spacing = 12, Width = 480 };
        pickColumn.Children.Add(tabs);
        pickColumn.Children.Add(scroll);
        pickColumn.Children.Add(Ui.Label("LAYOUT"));
        pickColumn.Children.Add(layouts);
        pickColumn.Children.Add(audio);
        dlg.Content = pickColumn;

        // Rebuilds the list from scratch; an empty list gets a placeholder line instead of
        // buttons.
        void Fill(List<ShareTarget> targets)
        {
            list.Children.Clear();
            if (targets.Count == 0)
                list.Children.Add(new TextBlock
                {
                    Text = "Nothing to show here.",
                    Foreground = Ui.B("DimBrush")
                });
            foreach (var t in targets)
            {
                var item = new Button
                {
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(8),
                    Tag = t,
                    Content = new StackPanel { Spacing = 6 }.Also(s =>
                    {
                        // Keep the source's own shape: a 16:9 screen against a 4:3 window in the
                        // same box would make both read as the wrong screen.
                        const double width = 200;
                        // Height follows the thumbnail's ratio: 1920 by 1080 gives 1080 × 200 /
                        // 1920 = 112.5. Math.Max(1, …) keeps a zero width from dividing by zero.
                        double height = Math.Max(1, t.Thumb.Height) * width / Math.Max(1, t.Thumb.Width);
                        s.Children.Add(t.Thumb.Width > 0
                            ? new Border
                            {
                                Width = width, Height = height,
                                CornerRadius = new CornerRadius(6), Child = new Image { Source = t.Thumb },
                            }
                            : new TextBlock
                                { Text = t.IsWindow ? "▭" : "🖥", FontSize = 36, HorizontalAlignment = HorizontalAlignment.Center });
                        // The detail goes on a second line only when it is non-empty.
                        s.Children.Add(new TextBlock
                        {
                            Text = t.Name + (t.Detail is { Length: > 0 } d ? "\n" + d : ""),
                            TextWrapping = TextWrapping.Wrap, FontSize = 13
                        });
                    })
                };
                // The target comes from the button's Tag. Every item is reset to the plain
                // surface and its own text colour, then this one is highlighted in gold.
                item.Click += (_, _) =>
                {
                    picked = (ShareTarget)item.Tag;
                    foreach (Button b in list.Children) { b.Background = Ui.B("SurfaceBrush"); b.ClearValue(Control.ForegroundProperty); }
                    item.Background = Ui.B("GoldBrush");
                    item.Foreground = Ui.B("Surface2Brush");
                };
                list.Children.Add(item);
            }
            MarkPicked(list);
        }
        // The target picked so far, the first screen to begin with, wears the same gold as a
        // clicked one.
        void MarkPicked(StackPanel shown)
        {
            foreach (var b in shown.Children.OfType<Button>().Where(b => Equals(b.Tag, picked)))
            {
                b.Background = Ui.B("GoldBrush");
                b.Foreground = Ui.B("Surface2Brush");
            }
        }
        // The first fill shows screens, matching the tab selected at index 0.
        Fill(screens);

        var choice = await dlg.ShowAsync();
        // Cancel, or having nothing to pick, returns before audio or sharing change.
        if (choice != ContentDialogResult.Primary || picked is null) return;
        // Audio is applied before StartShare, and the mute button's check state and label are
        // brought in line with the new value.
        _studio!.Audio.PcAudio.Muted = !audio.IsOn;
        PcMute.IsChecked = _studio.Audio.PcAudio.Muted;
        PcMute.Content =
            Lang.T(_studio.Audio.PcAudio.Muted ? "Muted" : "Mute");
        // If StartShare throws, the full exception is logged and only its message is shown; the
        // audio change made above stays.
        try
        { _studio!.StartShare(picked); }
        catch (Exception e)
        {
            App.Log($"Share screen: {e}");
            await new ContentDialog
            {
                XamlRoot = XamlRoot, Title = "Couldn't share that", Content = e.Message,
                CloseButtonText = "OK"
            }.ShowAsync();
        }
    }
}
