/*
 * Builds the whole settings screen in code: Show redraws the section list on the left and clears
 * the content panel, then calls one builder per section. The builders assemble controls from the
 * Card, Row, Titled, Heading and Note helpers. Each control writes its change into the shared
 * AppSettings and saves at once, then pushes it to the running studio (engine, audio mixer or
 * target) where that can take effect. Busy, meaning live or recording, locks the changes that
 * cannot apply mid-session. The static section name outlives page instances, so OpenAt can choose
 * the section before the next navigation and OnNavigatedTo shows it.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using TvBroadcaster.App.Panels;
using TvBroadcaster.App.Services;
using TvBroadcaster.Core.Settings;
using TvBroadcaster.Media.Audio;

namespace TvBroadcaster.App.Pages;

/// <summary>Settings with a section list. Each section is its own page:
/// streaming, video, audio, recording, keyboard, account, language and about.</summary>
public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// The studio instance is read once, when the page is constructed; every section reads and
    /// writes settings through it.
    /// </summary>
    private readonly Services.Studio _studio = Studio.Current;
    private AppSettings S => _studio.Settings;
    /// <summary>
    /// Static, so returning to this page reopens the last section shown, or the one set by OpenAt.
    /// </summary>
    private static string _section = "Streaming";
    /// <summary>
    /// Order sets the order of the list buttons, and each string must match a case in the switch
    /// inside Show, or that section falls through to About.
    /// </summary>
    private static readonly string[] Sections = { "Streaming", "Video & encoder", "Audio", "Recording", "Keyboard shortcuts", "Account & channel", "Language", "About & updates" };

    /// <summary>Chooses the section the settings page opens on next time;
    /// unknown sections fall back to Streaming.</summary>
    public static void OpenAt(string section) => _section = Sections.Contains(section) ? section : "Streaming";

    public SettingsPage() => InitializeComponent();

    /// <inheritdoc />
    protected override void OnNavigatedTo(NavigationEventArgs e) => Show(_section);

    private void OnBack(object sender, RoutedEventArgs e)
    {
        // With no back history, such as when the page was reached without a prior page, it goes to
        // the studio page instead.
        if (Frame.CanGoBack) Frame.GoBack(); else Frame.Navigate(typeof(StudioPage));
    }

    private void Show(string section)
    {
        // Remembered so the next visit reopens this section.
        _section = section;
        // The whole list is rebuilt on every call so the highlighted button follows the current
        // section.
        SectionList.Children.Clear();
        foreach (var item in Sections)
        {
            var selected = item == section;
            var button = new Button
            {
                Content = item, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(14, 10, 14, 10), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(0),
                Background = selected ? Ui.B("GoldTintBrush") : new SolidColorBrush(Colors.Transparent),
                Foreground = Ui.B(selected ? "GoldTextBrush" : "Ink2Brush"),
                FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
            };
            var name = item;
            // Clicking a section runs Show again, which redraws both panels.
            button.Click += (_, _) => Show(name);
            SectionList.Children.Add(button);
        }

        // The title and the section's cards replace everything shown before.
        Section.Children.Clear();
        Section.Children.Add(new TextBlock
        {
            Text = section, FontFamily = (FontFamily)Application.Current.Resources["DisplayFont"],
            FontSize = 26, FontWeight = FontWeights.Bold,
        });
        // Any name not matched, including "About & updates", ends in About.
        switch (section)
        {
            case "Streaming": Streaming(); break;
            case "Video & encoder": Video(); break;
            case "Audio": AudioSection(); break;
            case "Recording": Recording(); break;
            case "Keyboard shortcuts": Shortcuts(); break;
            case "Account & channel": Account(); break;
            case "Language": LanguageSection(); break;
            default: About(); break;
        }
    }

    // --- building blocks ---

    private Border Card(params UIElement[] children)
    {
        // Children are stacked in the order given, 10 pixels apart.
        var stack = new StackPanel { Spacing = 10 };
        foreach (var child in children) stack.Children.Add(child);
        return new Border
        {
            Style = (Style)Application.Current.Resources["Card"],
            CornerRadius = new CornerRadius(12), Padding = new Thickness(18), Child = stack,
        };
    }

    private static TextBlock Heading(string t) =>
        new TextBlock { Text = t, Style = (Style)Application.Current.Resources["Heading"] };

    private static TextBlock Note(string t) => new TextBlock
    {
        Text = t, FontSize = 14.5, Foreground = Ui.B("MuteBrush"), TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// The left element fills the star-sized column; the right one takes only the width it needs.
    /// </summary>
    private static Grid Row(UIElement left, UIElement right)
    {
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(left);
        // The right element must be a FrameworkElement, or this cast throws.
        Grid.SetColumn((FrameworkElement)right, 1);
        grid.Children.Add(right);
        return grid;
    }

    private static StackPanel Titled(string title, string sub)
    {
        var stack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 15 });
        // An empty subtitle adds no second line, so the title stands alone.
        if (sub.Length > 0) stack.Children.Add(new TextBlock { Text = sub, FontSize = 14.5, Foreground = Ui.B("MuteBrush"), TextWrapping = TextWrapping.Wrap });
        return stack;
    }

    /// <summary>
    /// True while live or recording; sections use it to disable controls whose changes cannot apply
    /// mid-session.
    /// </summary>
    private bool Busy => _studio.IsLive || _studio.IsRecording;

    // --- streaming ---

    private void Streaming()
    {
        var list = new StackPanel { Spacing = 12 };

        // Destinations: your channel always gets the stream; these go live
        // alongside it and each can be switched on or off.
        void Rebuild()
        {
            // Rebuilds the destination rows from the settings each time; the editor callbacks call
            // this again after a change.
            list.Children.Clear();
            foreach (var dest in S.Destinations.ToList())
            {
                // A null key counts as empty, so the destination counts as having no key.
                var hasKey = (S.KeyOf(dest) ?? "").Length > 0;
                // Without a key the switch is shown off and disabled, even when the destination is
                // saved as enabled.
                var toggle = new ToggleSwitch
                {
                    IsOn = dest.Enabled && hasKey, IsEnabled = hasKey,
                    OnContent = "On", OffContent = "Off", MinWidth = 0,
                };
                Ui.AutomationName(toggle, dest.Name + " on or off");
                // Attached after IsOn is set, so building the row does not trigger a change.
                toggle.Toggled += (_, _) => _studio.SetDestinationEnabled(dest, toggle.IsOn);
                var edit = Ui.Quiet(hasKey ? "Edit key" : "Add key", async (_, _) =>
                {
                    await DestinationEditor.EditAsync(XamlRoot, dest, isNew: false);
                    Rebuild();                       // add/edit/remove may have changed the list
                });
                edit.HorizontalAlignment = HorizontalAlignment.Right;
                var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                right.Children.Add(edit);
                right.Children.Add(toggle);
                list.Children.Add(Row(
                    Titled(dest.Kind == "custom" ? dest.Name : "Stream to " + dest.Name,
                        hasKey ? Lang.T(dest.Enabled ? "Key saved · goes live with you" : "Key saved · off") : Lang.F("Add your stream key to go live on {0} too", dest.Name)),
                    right));
            }
            list.Children.Add(Ui.Quiet("+ Add destination (Twitch, custom RTMP)", async (_, _) =>
            {
                // A new destination is added to the settings only when the editor reports success;
                // cancelling leaves the list unchanged.
                var d = new Destination { Kind = "custom" };
                if (await DestinationEditor.EditAsync(XamlRoot, d, isNew: true))
                {
                    S.Destinations.Add(d); S.Save();
                }
                Rebuild();
            }));
        }
        Rebuild();
        Section.Children.Add(Card(Heading("Also stream to"),
            Note("Your channel always gets the stream. These go live at the same time, and you can switch them on or off while live."),
            list));

        // Fixed bitrate: pick which bitrate is sent when Fixed is chosen.
        var mode = Ui.Chips(new[] { "Auto", "Fixed" }, S.FixedKbps > 0 ? 1 : 0, _ => { }, 0);
        // Declared before ShowFixed so it can capture them; ShowFixed must not run until both are
        // assigned below.
        ComboBox fixedPicker = null;
        TextBlock explain = null;
        void ShowFixed(bool isFixed)
        {
            // Maps the picker index to kbps; index 2 and an unselected picker (-1) both give 2500.
            // Example: index 3 gives 4000. Auto gives 0.
            var kbps = isFixed ? fixedPicker.SelectedIndex switch
            {
                0 => 800, 1 => 1500, 3 => 4000, 4 => 6000, _ => 2500,
            } : 0;
            // Saved on every call, including the call made when the section opens.
            S.FixedKbps = kbps;
            S.Save();
            // Zero is passed as null, which hands bitrate control back to the engine; with no
            // engine running only the setting changes.
            _studio.Engine?.SetFixedBitrate(kbps > 0 ? kbps : null);
            fixedPicker.Visibility = isFixed ? Visibility.Visible : Visibility.Collapsed;
            explain.Text = isFixed
                ? "Always sends this bitrate. Choose one your connection can keep up with."
                : "Adapts to your network: lowers the quality when your connection struggles and raises it again when it recovers.";
        }
        // Reverse of the mapping in ShowFixed. A saved value not in the list, say 3000, selects
        // 2.5 Mbps, and the opening call to ShowFixed then saves 2500.
        fixedPicker = new ComboBox(){ItemsSource=new[]{"800 kbps","1.5 Mbps","2.5 Mbps","4.0 Mbps","6.0 Mbps"}, Width=200, SelectedIndex = S.FixedKbps switch {800=>0,1500=>1,4000=>3,6000=>4,_=>2}, Visibility = S.FixedKbps>0?Visibility.Visible:Visibility.Collapsed};
        explain = Note("");
        mode = Ui.Chips(new[] { "Auto", "Fixed" }, S.FixedKbps > 0 ? 1 : 0, i => ShowFixed(i == 1), 0);
        mode.Width = 260; mode.HorizontalAlignment = HorizontalAlignment.Left;
        // Attached after the initial SelectedIndex, so only user picks fire it; any pick also
        // means Fixed mode.
        fixedPicker.SelectionChanged += (_, _) => ShowFixed(true);
        // Sets the text and visibility for the saved mode and reapplies its bitrate to the engine.
        ShowFixed(S.FixedKbps > 0);
        Section.Children.Add(Card(Heading("Stream quality"), mode, fixedPicker, explain));
    }

    // --- video ---

    private void Video()
    {
        // The target is captured once; ApplyEncoder builds a changed copy from this value.
        var target = _studio.Target;

        // Always saves, but replaces the studio target only when not busy and a target exists;
        // otherwise the new values wait in the settings.
        void ApplyEncoder()
        {
            S.Save();
            if (Busy || target == null) return;
            _studio.Target = target with { Encoding = Studio.ManualEncoding(S) };
        }

        // In this mode the channel's profile sets the encoding, so the settings are only
        // displayed.
        if (S.Mode == "meltarel")
        {
            var enc = target?.Encoding;
            Section.Children.Add(Card(Heading("Resolution & frame rate"),
                Note(enc == null ? "Set by your channel." : Lang.F("{0}×{1} at {2} fps, set by your channel's profile in the Meltarel panel.", enc.Width, enc.Height, enc.Fps))));
        }
        else
        {
            // Any height of 1080 or more shows the 1080p chip; smaller heights show 720p.
            var res = Ui.Chips(new[] { "720p", "1080p" }, S.ManualHeight >= 1080 ? 1 : 0,
                i => { S.ManualHeight = i == 1 ? 1080 : 720; ApplyEncoder(); }, 0);
            // Only 25 and 60 have their own chips; every other saved rate shows as 30, and
            // choosing that chip saves 30.
            var fps = Ui.Chips(new[] { "25 fps", "30 fps", "60 fps" },
                S.ManualFps switch { 25 => 0, 60 => 2, _ => 1 },
                i => { S.ManualFps = i switch { 0 => 25, 2 => 60, _ => 30 }; ApplyEncoder(); }, 0);
            res.Width = fps.Width = 330;
            res.HorizontalAlignment = fps.HorizontalAlignment = HorizontalAlignment.Left;
            var locked = Note(Busy ? "Changes apply after you end the broadcast or recording." : "1080p needs a good upload: about 5 Mbps or more.");
            Section.Children.Add(Card(Heading("Resolution"), res, Heading("Frame rate"), fps, locked));
            // Busy is read once here, when the section is built; the chips then ignore input and
            // appear dimmed.
            res.IsHitTestVisible = fps.IsHitTestVisible = !Busy;
            res.Opacity = fps.Opacity = Busy ? 0.5 : 1;
        }

        // Null when no engine exists or it has no stats yet; either case shows the general note.
        var encoder = _studio.Engine?.Stats.Encoder;
        Section.Children.Add(Card(Heading("Encoder"), Note(string.IsNullOrEmpty(encoder)
            ? "Picked when you go live: NVIDIA, Intel or AMD hardware first, then Windows' own encoder, then software."
            : Lang.F("Using {0}. The app picks the best one this PC has: NVIDIA, Intel or AMD hardware first, then Windows' own encoder, then software.",
                StudioPage.EncoderName(encoder)))));
    }

    // --- audio ---

    private void AudioSection()
    {
        // The list of device names fills the picker; when it is empty the placeholder shows.
        var mics = AudioEngine.Microphones();
        // Selects the saved microphone if it is still present, else the system default, else the
        // first device. A fallback is not saved until the user picks it.
        var picker = new ComboBox
        {
            ItemsSource = mics, Width = 360, PlaceholderText = "No microphone found",
            SelectedItem = mics.Contains(S.MicName ?? "") ? S.MicName : AudioEngine.DefaultMicrophone() ?? mics.FirstOrDefault(),
        };
        picker.SelectionChanged += (_, _) =>
        {
            // Ignores a cleared selection and a re-pick of the saved device, so neither saves nor
            // switches the mixer.
            if (picker.SelectedItem is not string mic || mic == S.MicName) return;
            S.MicName = mic; S.Save();
            _studio.Audio.SwitchMic(mic);
        };
        Section.Children.Add(Card(Heading("Microphone"), picker));

        var duck = new ToggleSwitch { IsOn = _studio.Store.DuckUnderVoice, OnContent = "On", OffContent = "Off" };
        duck.Toggled += (_, _) =>
        {
            // The running mixer and the stored setting are set together, and the store is saved on
            // its own, apart from AppSettings.
            _studio.Audio.DuckUnderVoice = _studio.Store.DuckUnderVoice = duck.IsOn;
            _studio.Store.Save();
        };
        Section.Children.Add(Card(Row(Titled("Lower music when I talk", "Media and PC audio dip under your voice, then come back up."), duck)));

        Section.Children.Add(Card(Heading("PC audio"), Note("PC audio is everything your computer plays: other apps, browser videos, music. Mute it in the Studio's Audio tab when you don't want viewers to hear it.")));
    }

    // --- recording ---

    private void Recording()
    {
        var always = new ToggleSwitch { IsOn = S.RecordBroadcasts, OnContent = "On", OffContent = "Off" };
        // Only the setting changes here; a recording in progress is not started or stopped.
        always.Toggled += (_, _) => { S.RecordBroadcasts = always.IsOn; S.Save(); };
        Section.Children.Add(Card(Row(Titled("Record every broadcast", "Starts a recording when you go live and stops it when you end. You can also record any time with the Record button."), always)));

        var where = Note(_studio.RecordingsFolder);
        var change = Ui.Quiet("Change…", async (_, _) =>
        {
            // Runs when Change… is clicked; the picker opens on the desktop folder.
            var picker = new Windows.Storage.Pickers.FolderPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop };
            picker.FileTypeFilter.Add("*");
            // WinUI desktop apps must tie the picker to a window handle before showing it.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, App.Hwnd);
            var folder = await picker.PickSingleFolderAsync();
            // A cancelled picker returns null and leaves the saved folder unchanged.
            if (folder != null) { S.RecordingsFolder = folder.Path; S.Save(); where.Text = folder.Path; }
        });
        var open = Ui.Quiet("Open folder", (_, _) =>
        {
            // Creates the folder if it does not exist yet, so Explorer has something to open.
            System.IO.Directory.CreateDirectory(_studio.RecordingsFolder);
            // Quotes the path so folders with spaces reach Explorer as one argument.
            System.Diagnostics.Process.Start("explorer.exe", "\"" + _studio.RecordingsFolder + "\"");
        });
        // Clears the saved folder, then shows the path the studio reports, not the setting, so the
        // label matches where recordings will go.
        var reset = Ui.Quiet("Use Videos\\TV Broadcaster", (_, _) => { S.RecordingsFolder = null; S.Save(); where.Text = _studio.RecordingsFolder; });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var b in new[] { change, open, reset }) { b.HorizontalAlignment = HorizontalAlignment.Left; buttons.Children.Add(b); }
        // Changing the folder is blocked while recording; opening it stays allowed.
        change.IsEnabled = reset.IsEnabled = !_studio.IsRecording;
        Section.Children.Add(Card(Heading("Saved in"), where, buttons,
            Note("Recordings are MP4 files your phone, TV and editing apps can open.")));
    }

    // --- keyboard ---

    private void Shortcuts()
    {
        // Pairs of key label and action, shown as text only; this method wires no key handling.
        var rows = new[]
        {
            ("Ctrl + R", "Start or stop recording"),
            ("Space  or  →", "Next lyric slide"),
            ("Backspace  or  ←", "Previous lyric slide"),
            ("Esc", "Hide the lyrics"),
        };
        var stack = new StackPanel { Spacing = 10 };
        foreach (var (keys, what) in rows)
            stack.Children.Add(Row(new TextBlock { Text = what, FontSize = 15 },
                new Border
                {
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 4, 10, 4),
                    Background = Ui.B("Surface3Brush"),
                    Child = new TextBlock { Text = keys, FontWeight = FontWeights.SemiBold, FontSize = 14.5 },
                }));
        // The same card shows every row plus a usage note.
        Section.Children.Add(Card(stack, Note("The lyric keys work in the Studio whenever a song is open, except while you're typing.")));
    }

    // --- account ---

    private void Account()
    {
        var target = _studio.Target;
        if (S.Mode == "meltarel")
        {
            // Channel switching leaves this page for the channel list.
            var switchChannel = Ui.Quiet("Switch channel", (_, _) => Frame.Navigate(typeof(ChannelsPage)));
            var signOut = Ui.Quiet("Sign out", async (_, _) =>
            {
                // Logout errors are swallowed, so signing out still clears the local token when
                // the server call fails.
                try { await _studio.Api.LogoutAsync(System.Threading.CancellationToken.None); } catch { }
                _studio.Api.Token = null;
                // Resets the mode to "none" and saves before leaving for the welcome page.
                S.Token = null; S.Mode = "none"; S.Save();
                Frame.Navigate(typeof(WelcomePage));
            });
            // Both buttons are locked while busy, matching the note below.
            switchChannel.IsEnabled = signOut.IsEnabled = !Busy;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(switchChannel);
            row.Children.Add(signOut);
            // An empty note keeps the same card layout when not busy.
            Section.Children.Add(Card(Heading("Meltarel account"),
                Note(Lang.F("Going live on {0}.", target?.Name ?? Lang.T("your channel"))),
                row,
                Busy ? Note("End the broadcast or recording to switch channel or sign out.") : Note("")));
        }
        else
        {
            // Outside account mode the stream goes to a server URL and key typed in by hand.
            var editInfo = Ui.Quiet("Change server or stream key", (_, _) => Frame.Navigate(typeof(StreamKeyPage)));
            var signIn = Ui.Quiet("Sign in with an Meltarel account", (_, _) => Frame.Navigate(typeof(WelcomePage)));
            editInfo.IsEnabled = signIn.IsEnabled = !Busy;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(editInfo);
            row.Children.Add(signIn);
            Section.Children.Add(Card(Heading("Your own stream key"),
                Note(Lang.F("Going live on {0}.", target?.Name ?? Lang.T("your server")) + " (" + S.ManualServerUrl + ")"), row));

            // Someone without a station of their own is pointed at the
            // hosting plans.
            Section.Children.Add(Card(Heading("Don't have a TV station?"),
                Note("Order one from meltaRel Hosting: your own channel, website player and apps."),
                Ui.Quiet("See plans", (_, _) => Launch(Support.OrderStationUri))));
        }
    }

    // --- language ---

    private void LanguageSection()
    {
        // The "settings" parameter tells the language page where it was opened from.
        var change = Ui.Quiet(Lang.T("Change language"), (_, _) => Frame.Navigate(typeof(LanguagePage), "settings"));
        change.HorizontalAlignment = HorizontalAlignment.Left;
        // Shows the current language's native name, with its English name below.
        Section.Children.Add(Card(Heading(Lang.Current.Native), Note(Lang.Current.English), change));
    }

    // --- about ---

    private void About()
    {
        var status = Note("");
        var update = Ui.Quiet("Check for updates", async (s, _) =>
        {
            // The sender is the update button itself; it is disabled while the check runs so
            // repeated clicks don't start overlapping checks.
            var button = (Button)s;
            button.IsEnabled = false;
            status.Text = "Checking…";
            var release = await Updater.CheckAsync();
            button.IsEnabled = true;
            // A null release means no newer version was found.
            if (release == null) { status.Text = "You have the latest version."; return; }
            status.Text = Lang.F("Version {0} is available.", release.Version);
            // While busy it only says how to install later; otherwise the update dialog opens.
            if (Busy) status.Text += " " + Lang.T("Install it after you end the broadcast or recording.");
            else await Updater.ShowDialogAsync(XamlRoot, release);
        });
        update.HorizontalAlignment = HorizontalAlignment.Left;

        Section.Children.Add(Card(Heading("TV Broadcaster"),
            Note(Lang.F("Version {0} (build {1})", "2.0.0", 30) + " · " + Lang.T("Powered by Meltarel")),
            update, status));

        var whatsapp = Ui.Quiet("Open WhatsApp", (_, _) => Launch(Support.WhatsAppUri));
        whatsapp.HorizontalAlignment = HorizontalAlignment.Left;
        Section.Children.Add(Card(Heading("Message us"), Note("Chat with our support team on WhatsApp."), whatsapp));
        Section.Children.Add(Card(Heading("Open-source parts"), Note("Video and audio by FFmpeg (LGPL 2.1), graphics by Win2D (MIT), sound devices by NAudio (MIT).")));
    }

    private static void Launch(System.Uri uri)
    {
        // UseShellExecute makes the system open the URI with its default handler, such as the
        // browser for web links.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    }
}
