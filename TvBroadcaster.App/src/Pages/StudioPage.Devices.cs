/*
 * Drives the studio's source controls: the camera and microphone pickers, the list of extra
 * cameras with their add and remove actions, and the source box that shows the on-air state and
 * the controls for the current scene. Two WinRT device watchers report hot-plug events, which are
 * debounced through a settle timer into one refresh of both pickers. That refresh diffs the raw
 * camera list to post a timed on-screen notice. Studio events rebuild the camera list and the
 * source box. Both rebuilds compare against a cached key string and redo their work only when that
 * key changes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Windows.Devices.Enumeration;
using TvBroadcaster.Media;
using TvBroadcaster.Media.Audio;
using TvBroadcaster.App.Services;
using TvBroadcaster.App.Panels;
using Lib = Microsoft.UI.Xaml.Controls.Primitives;

namespace TvBroadcaster.App.Pages;

public sealed partial class StudioPage
{
    /// <summary>
    /// Undoes the page's hookups to the studio and switcher, then stops the thumbnails and both
    /// device watchers, so no handler fires on a page that is going away.
    /// </summary>
    private void DetachSources()
    {
        _studio.CamerasChanged -= OnCamerasChanged;
        _studio.Switcher.Changed -= OnSwitcherChanged;
        StopThumbs(); StopDeviceWatch();
    }

    // ---- Source box -------------------------------------------------------

    /// <summary>Autofill the pickers. Phones join the camera list: they are
    /// devices, and the picker greys any option not in its list.</summary>
    private void FillDevicePickers()
    {
        var cams = Ffmpeg.VideoDevices();
        // The watcher's diff and OnDevicePickerOpened both compare against this field, so it must
        // hold only what FFmpeg reports, never phones.
        _knownCams = cams;   // the raw list only, for the watcher's diff
        cams = WithPhones(cams);
        CameraPicker.ItemsSource = cams;
        // The current camera is selected only if it is in the new list; otherwise the picker shows
        // no selection rather than a stale name.
        CameraPicker.SelectedItem = cams.Contains(_studio.Camera?.Device ?? "")
            ? _studio.Camera!.Device : null;

        var mics = AudioEngine.Microphones();
        MicPicker.ItemsSource = mics;
        // A saved mic that is no longer attached falls back to the system default, then to the
        // first mic listed, and stays null when no mic is attached.
        MicPicker.SelectedItem = mics.Contains(_studio.Settings.MicName ?? "")
            ? _studio.Settings.MicName
            : AudioEngine.DefaultMicrophone() ?? mics.FirstOrDefault();
    }

    /// <summary>Cameras plus every entered phone.</summary>
    private List<string> WithPhones(List<string> cams) =>
        cams.Concat(_studio.ExtraCameras.Append(_studio.Camera)
                      .Where(c => c is { IsPhone: true })
                      .Select(c => c.Device))
            .Distinct().ToList();

    /// <summary>Refresh the camera list the moment its dropdown opens. The watcher
    /// keeps it current anyway; this just closes the gap before it arrives.</summary>
    private void OnDevicePickerOpened(object sender, object e)
    {
        if (sender == CameraPicker)
        {
            var cams = Ffmpeg.VideoDevices();
            // The lists are compared in order, so a reordered device list also counts as a change
            // and rebuilds the items.
            if (!cams.SequenceEqual(_knownCams))
            {
                _knownCams = cams;
                CameraPicker.ItemsSource = WithPhones(cams);
                CameraPicker.SelectedItem = _studio.Camera?.Device;
            }
        }
        else if (sender == MicPicker)
        {
            var mics = AudioEngine.Microphones();
            var shown = MicPicker.ItemsSource as List<string>;
            // A null or non-list ItemsSource counts as changed, so the first opening always fills
            // the picker.
            if (shown == null || !mics.SequenceEqual(shown))
            {
                var keep = MicPicker.SelectedItem;   // a mere picker cannot lose the mic
                MicPicker.ItemsSource = mics;
                MicPicker.SelectedItem = keep;
            }
        }
    }

    // ---- Plug a camera, get a picture ------------------------------------
    //
    // WinRT's DeviceWatcher is the change feed FFmpeg never was.

    private void StartDeviceWatch()
    {
        // A second call while watching does nothing. The tick handlers are removed before being
        // added, so stopping and restarting the watch never subscribes them twice.
        if (_camWatcher is not null) return;
        _deviceSettle.Tick -= OnDevicesSettled; _deviceSettle.Tick += OnDevicesSettled;
        _noticeTimer.Tick -= OnNoticeTimeout;   _noticeTimer.Tick += OnNoticeTimeout;

        try
        {
            _camWatcher = DeviceInformation.CreateWatcher(DeviceClass.VideoCapture);
            _micWatcher = DeviceInformation.CreateWatcher(DeviceClass.AudioCapture);
            foreach (var w in new[] { _camWatcher, _micWatcher })
            {
                // Each watcher gets its own flag, because the variable is declared inside the
                // loop. Added events raised during the initial enumeration are ignored, so only
                // real hot-plugs after it completes trigger a refresh.
                var ready = false;
                w.EnumerationCompleted += (_, _) => ready = true;
                w.Added   += (_, _) => { if (ready) DeviceListChanged(); };
                w.Removed += (_, _) => { if (ready) DeviceListChanged(); };
                w.Start();
            }
        }
        catch (Exception ex) { App.Log($"Device watch: {ex.Message}"); }
    }

    private void StopDeviceWatch()
    {
        foreach (var w in new[] { _camWatcher, _micWatcher })
            try { if (w is { Status: DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted }) w.Stop(); } catch { }
        // Clearing the fields lets StartDeviceWatch create fresh watchers later.
        _camWatcher = _micWatcher = null;
        _deviceSettle.Stop();
    }

    private void DeviceListChanged()
    {
        // WinRT's watcher wakes partway through the hardware change. The add and
        // the remove of one drive reach us microseconds apart, so a refresh fired
        // for either of them can miss the other and rebuild the list with a device
        // missing. The wait coalesces a gesture into one refresh, long enough for
        // the hardware to have finished the swap; FFmpeg is asked once, after.
        DispatcherQueue.TryEnqueue(() => { _deviceSettle.Stop(); _deviceSettle.Start(); });
    }

    private void OnDevicesSettled(object sender, object e)
    {
        // The settle timer repeats, so stopping it here makes each burst refresh exactly once.
        _deviceSettle.Stop();
        var beforeCams = _knownCams;
        FillDevicePickers();

        // The diff uses raw FFmpeg names. For example, before [A, B] and after [A, C] give added
        // [C] and removed [B]. Only the connect notice is shown then, because an addition takes
        // precedence.
        var added   = _knownCams.Except(beforeCams).ToList();
        var removed = beforeCams.Except(_knownCams).ToList();
        _studio.OnDevicesChanged();
        BuildCameraList();

        if (added.Count > 0)
        {
            // Only the first added name is checked. If it is already the on-screen camera, the
            // hint to add it is left off.
            var auto = added[0] == _studio.Camera?.Device;   // ffmpeg reopened it already
            Notice($"{Lang.F("Camera connected: {0}", string.Join(", ", added))}"
                 + (auto ? "" : " · " + Lang.T("Use Add camera to put it on screen.")));
        }
        else if (removed.Count > 0)
            Notice(Lang.F("Camera disconnected: {0}", string.Join(", ", removed)));
    }

    private void Notice(string text)
    {
        App.Log($"Devices: {text}");
        DeviceNotice.Text = text;
        DeviceNotice.Visibility = Visibility.Visible;
        // Restarting the timer gives every new notice its full display time, even if it replaces
        // one still showing.
        _noticeTimer.Stop(); _noticeTimer.Start();
    }

    private void OnNoticeTimeout(object sender, object e)
    { _noticeTimer.Stop(); DeviceNotice.Visibility = Visibility.Collapsed; }

    /// <summary>Rebuild the camera list and the source box when the cameras change.</summary>
    private void OnCamerasChanged() => Ui.OnUi(this, () =>
    {
        BuildCameraList();
        // The raw list is reused here instead of asking FFmpeg again, so phones added or removed
        // are reflected without a device scan.
        CameraPicker.ItemsSource = WithPhones(_knownCams);
        // Clearing the cached key forces RefreshSourceBox to rebuild even if nothing in its key
        // changed.
        _sourceBoxKey = null; RefreshSourceBox();
        if (CameraPicker.SelectedItem as string != _studio.Camera?.Device)
            CameraPicker.SelectedItem = _studio.Camera?.Device;
    });

    private void RefreshCameraList()
    {
        // This key must be built exactly as in BuildCameraList; if the two drift apart, the list
        // would rebuild on every refresh or never.
        var key = string.Join("|", _studio.ExtraCameras.Select(c =>
            $"{c.Device}:{c.Connected}:{c.Latest != null}:{c.Error}"));
        // The list is rebuilt only when a camera's name, connection, first-frame arrival or error
        // changes.
        if (key != _cameraListKey) BuildCameraList();
    }

    private void BuildCameraList()
    {
        // The key is stored before the rows are built, so a RefreshCameraList right after this
        // finds nothing to do.
        _cameraListKey = string.Join("|", _studio.ExtraCameras.Select(c =>
            $"{c.Device}:{c.Connected}:{c.Latest != null}:{c.Error}"));
        ExtraCameraList.Children.Clear();
        // The first extra camera is labelled CAM 2, the next CAM 3, and so on in list order.
        var number = 2;   // camera 1 is the one on screen
        foreach (var cam in _studio.ExtraCameras)
        {
            // The name is copied per camera so that the pairing and remove handlers act on their
            // own row.
            var name = cam.Device;
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            row.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 2, 6, 2),
                Background = B("Surface3Brush"), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = $"CAM {number++}", FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = B("MintBrush"),
                },
            });
            var label = new TextBlock
            {
                Text = name, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // A camera with an error keeps its row; its name changes colour and the error text
            // appears as a tooltip.
            if (cam.Error != null)
            {
                label.Foreground = B("LiveTextBrush");
                ToolTipService.SetToolTip(label, cam.Error);
            }
            FrameworkElement info = label;
            // For a phone, the name and its connection status are stacked inside a borderless
            // button that opens the pairing code.
            if (cam.IsPhone)
            {
                var status = new TextBlock
                {
                    Text = Lang.T(cam.Connected ? "Connected" : "Waiting for the phone…"),
                    FontSize = 12, Foreground = B(cam.Connected ? "MintBrush" : "WarnBrush"),
                };
                var lines = new StackPanel();
                lines.VerticalAlignment = VerticalAlignment.Center;
                lines.Children.Add(label);
                lines.Children.Add(status);
                // The name is the code, and the code is what opens on the phone.
                var pairing = new Button
                {
                    Content = lines, Padding = new Thickness(0),
                    Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                };
                ToolTipService.SetToolTip(pairing, Lang.T("Show the pairing code"));
                pairing.Click += async (_, _) => await UseAPhoneAsCamera(name);
                info = pairing;
            }
            Grid.SetColumn(info, 1);
            row.Children.Add(info);
            var remove = new Button
            {
                Content = new FontIcon { Glyph = "\uE711", FontSize = 10 },
                Width = 28, Height = 28, Padding = new Thickness(0),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
            };
            ToolTipService.SetToolTip(remove, Lang.T("Remove"));
            Ui.AutomationName(remove, Lang.T("Remove") + " " + name);
            // Removal goes by device name and only asks the studio; the row disappears when the
            // studio's camera change rebuilds the list.
            remove.Click += (_, _) => _studio.RemoveCamera(name);
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);
            ExtraCameraList.Children.Add(new Border
            {
                Child = row, Padding = new Thickness(8, 4, 4, 4),
                CornerRadius = new CornerRadius(8), Background = B("Surface2Brush"),
                BorderBrush = B("Line2Brush"), BorderThickness = new Thickness(1),
            });
        }
    }

    private void OnAddCamera(object sender, RoutedEventArgs e)
    {
        // With no on-screen camera, an empty name goes into the set, so the menu offers only
        // devices not already in use.
        var used = _studio.ExtraCameras.Select(c => c.Device).Append(_studio.Camera?.Device ?? "").ToHashSet();
        var options = Ffmpeg.VideoDevices().Where(d => !used.Contains(d)).ToList();

        // A phone flows in over the network, not from FFmpeg, so it cannot come from
        // the device list: add one, and its code is the way to reopen it.
        var menu = new MenuFlyout { Placement = Lib.FlyoutPlacementMode.Bottom };
        foreach (var name in options)
        {
            // Each item keeps its own device name for its click handler.
            var n = name;
            var item = new MenuFlyoutItem
            {
                Text = name,
                Icon = new FontIcon { Glyph = "\uE714" },   // camera
            };
            item.Click += (_, _) => _studio.AddCamera(n);
            menu.Items.Add(item);
        }
        // A disabled entry keeps an empty menu from looking broken.
        if (options.Count == 0)
            menu.Items.Add(new MenuFlyoutItem
                { Text = Lang.T("No other camera found"), IsEnabled = false });

        menu.Items.Add(new MenuFlyoutSeparator());
        var addPhone = new MenuFlyoutItem
        {
            Text = Lang.T("Phone camera (over Wi-Fi)…"),
            Icon = new FontIcon { Glyph = "\uE8EA" },   // cell phone
        };
        addPhone.Click += (_, _) => OnAddPhoneCamera();
        menu.Items.Add(addPhone);

        // The pairing-code entries cover every phone, the on-screen one included; the null camera
        // is skipped by the pattern test.
        foreach (var p in _studio.ExtraCameras.Append(_studio.Camera).Where(c => c is { IsPhone: true }))
        {
            var n = p.Device;
            var show = new MenuFlyoutItem
            {
                Text = Lang.F("Pairing code for {0}", n),
                Icon = new FontIcon { Glyph = "\uED14" },   // QR code
            };
            show.Click += async (_, _) => await UseAPhoneAsCamera(n);
            menu.Items.Add(show);
        }
        menu.ShowAt(AddCameraButton);
    }

    /// <summary>Rebuild the source box when something it shows changes.</summary>
    private void RefreshSourceBox()
    {
        var live = _studio.IsLive;
        var d = _studio.Deck;
        // The key holds every input the built controls depend on, the UI language included, so a
        // language switch rebuilds the text. Timing-only state is left to TickSourceBox.
        var key = $"{_deckOpen}|{_studio.Scene}|{live}|{_studio.Screen?.Target.Name}|{d.Current?.Id}|{d.HasPicture}|{_studio.ExtraCameras.Count}|{SwitcherKey()}|{Lang.Current.Tag}";
        if (key != _sourceBoxKey)
        {
            _sourceBoxKey = key;
            SourceBoxState.Background = B(live ? "LiveBrush" : "GoodBrush");
            SourceBoxStateText.Text = Lang.T(live ? "ON AIR" : "PREVIEW");
            SourceBoxStateText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                live ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black);
            // The references to the old controls are cleared before building, so later ticks never
            // update controls that are no longer shown.
            _boxSeek = null; _boxPlay = null; _ftbButton = null;
            SourceBoxActions.Content = null;
            DeckActions.Content = null;
            StopThumbs();
            // An open deck always shows camera controls. A scene whose source is missing falls
            // back to them too; for example, Scene.Screen with no screen set shows camera
            // controls.
            if (_deckOpen) BuildCameraControls();
            else switch (_studio.Scene)
            {
                case Scene.Screen when _studio.Screen != null: BuildScreenControls(); break;
                case Scene.Media when d.HasPicture: BuildMediaControls(); break;
                default: BuildCameraControls(); break;
            }
        }
        // This runs on every call, rebuild or not, so the live values stay current between
        // rebuilds.
        TickSourceBox();
    }

    private void Header(string glyph, string brush, string title)
    {
        SourceBoxIcon.Glyph = glyph;
        SourceBoxIcon.Foreground = B(brush);
        SourceBoxTitle.Text = title;
        DeckTitle.Text = title;   // the two always say the same thing
    }

    private static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        foreach (var item in items) row.Children.Add(item);
        return row;
    }

    private static StackPanel Labeled(string label, UIElement content)
    {
        var s = new StackPanel { Spacing = 4 };
        // Labeled returns a vertical stack holding a translated section label above the content,
        // so callers pass the untranslated label text.
        s.VerticalAlignment = VerticalAlignment.Center;   // stretching it widened the ComboBox with it
        s.Children.Add(new TextBlock
        {
            Text = Lang.T(label), Style = (Style)Application.Current.Resources["SectionLabel"],
        });
        s.Children.Add(content);
        return s;
    }

    /// <summary>
    /// Builds a button with an icon and translated text. The same translated text is used as its
    /// automation name, so screen readers hear what is shown.
    /// </summary>
    private static Button IconText(string glyph, string text, RoutedEventHandler click,
        string style = "QuietButton")
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(new FontIcon { Glyph = glyph, FontSize = 13 });
        content.Children.Add(new TextBlock { Text = Lang.T(text) });
        var b = new Button { Content = content, Style = (Style)Application.Current.Resources[style] };
        b.VerticalAlignment = VerticalAlignment.Bottom;
        b.Height = 36;        // match the ComboBoxes
        b.Click += click;
        Ui.AutomationName(b, Lang.T(text));
        return b;
    }
}
