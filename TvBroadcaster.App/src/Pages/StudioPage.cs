/*
 * Runs the studio's control room on the shared Studio object. Event handlers switch scenes, share
 * the screen, toggle recording and remove cameras. Other methods rebuild the visible tiles, record
 * indicator and destination chips from that object's state. AttachProducerDeck subscribes to
 * scene and media-deck changes and DetachProducerDeck removes those subscriptions, so the two calls
 * must stay paired. The scene and destination refreshes each compare a text key built from the current
 * state, and they rebuild their panels only when that key has changed.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using TvBroadcaster.App.Panels;
using TvBroadcaster.App.Services;
using TvBroadcaster.Core.Settings;
using TvBroadcaster.Media;
using TvBroadcaster.Media.Engine;
namespace TvBroadcaster.App.Pages;

/// <summary>
/// The control room. Every bit of state lives in the run-time <see cref="Studio"/>,
/// so moving between Control / Clips / Settings can never tear the broadcast down.
/// </summary>
public sealed partial class StudioPage
{
    /// <summary>Remove a camera. If it is the one on air, switch to another camera — an extra
    /// one or the first device found — or close the camera when none is left.</summary>
    void RemoveAnyCamera(string name)
    {
        // Only the on-air camera needs a replacement; any other camera is simply removed from the
        // studio.
        if (_studio.Camera?.Device == name)
        {
            // The first extra camera wins over the device list, where the removed camera itself
            // is passed over. If neither yields a name, next is null.
            var next = _studio.ExtraCameras.FirstOrDefault()?.Device
                    ?? Ffmpeg.VideoDevices().FirstOrDefault(d => d != name);
            // The choice is saved before switching, even when it is null, so the stored camera
            // always matches what happens next.
            _studio.Settings.CameraName = next;
            _studio.Settings.Save();
            if (next is not null) _studio.SwitchCamera(next);
            else _studio.CloseCamera();
        }
        else _studio.RemoveCamera(name);
    }

    /// <summary>
    /// Open Windows Firewall for the phone camera's ports: the named rule is deleted and
    /// added again for this executable, with elevation.
    /// </summary>
    static bool AllowThroughFirewall()
    {
        try
        {
            // The rule is bound to this executable's path as well as to the ports.
            var program = Environment.ProcessPath;
            var first = 19350;
            var last = 19353;
            // UseShellExecute must be true for the runas verb to ask for elevation. If the user
            // declines the prompt, Process.Start throws, and the catch below logs it and returns
            // false. The & makes cmd run the add even when the delete fails because no rule exists
            // yet, and a rerun replaces the rule instead of stacking duplicates. The port range
            // 19350-19353 is inclusive, so four ports are opened.
            using var process = Process.Start(new ProcessStartInfo(
                "cmd.exe",
                $"/c netsh advfirewall firewall delete rule name=\"{FirewallRule}\" & " +
                $"netsh advfirewall firewall add rule name=\"{FirewallRule}\" dir=in action=allow program=\"{program}\" protocol=TCP localport={first}-{last} profile=any")
            {
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            // Waits at most 15 seconds. The result is true only if cmd exited within that time
            // with code 0, which is the exit code of the add command that runs last.
            process?.WaitForExit(15000);
            return process is not null && process.HasExited && process.ExitCode == 0;
        }
        catch (Exception ex) { App.Log($"Firewall rule: {ex.Message}"); return false; }
    }

    async void OnRecord(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // A click while a start or stop is still running (it can wait seconds for the encoder) is
        // ignored, so a second recorder never opens on the same path.
        if (_recBusy) return;
        _recBusy = true;
        try
        {
            // A click stops a running recording, or starts one.
            if (_studio.IsRecording) { await _studio.StopRecordingAsync(); return; }
            try { await _studio.StartRecordingAsync(); }
            catch (Exception ex) { ShowToast(ex.Message); return; }
            // ffmpeg may reject the encoder a second after it was accepted — say so,
            // and do not bill the failure against the disk.
            await Task.Delay(1500);
            if (_studio.Engine?.RecordingError is { } error)
            {
                // The failed recording is stopped again and the error is shown.
                await _studio.StopRecordingAsync();
                ShowToast(error);
            }
        }
        finally { _recBusy = false; }
    }

    void UpdateRecording()
    {
        if (_studio.IsRecording && _studio.RecordingSince is { } since)
        {
            // Elapsed time under an hour shows as mm:ss, so 75 seconds reads "REC 01:15". From one
            // hour the hour is added, so 3725 seconds reads "REC 1:02:05".
            var elapsed = DateTime.Now - since;
            RecText.Text = Lang.T("REC") + " " + (elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"mm\:ss"));
            RecButton.Background = B("LiveTintBrush");
            RecButton.BorderBrush = B("LiveBrush");
            RecText.Foreground = B("LiveTextBrush");
            // The dot blinks by clock second: full opacity on even seconds and 0.35 on odd ones.
            RecDot.Opacity = DateTime.Now.Second % 2 == 0 ? 1 : 0.35;
            // _recErrorShown latches, so an engine error raises one toast per recording instead of
            // one on every update.
            if (_studio.Engine?.RecordingError is { } error && !_recErrorShown)
            {
                _recErrorShown = true;
                ShowToast(error);
            }
        }
        else
        {
            // The latch is cleared whenever recording stops, so the next recording can report its
            // own error.
            _recErrorShown = false;
            RecText.Text = Lang.T("Record");
            RecButton.Background = B("Surface2Brush");
            RecButton.BorderBrush = B("Line2Brush");
            RecText.Foreground = B("InkBrush");
            RecDot.Opacity = 1;
        }
    }

    void OnOpenClips(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => Frame.Navigate(typeof(ClipsPage));
    void OnOpenSettings(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => Frame.Navigate(typeof(SettingsPage));

    void ShowToast(string text)
    {
        // The tip points at the record button and is added to the page's root panel only when that
        // root is a Panel.
        var tip = new TeachingTip { Title = text, IsLightDismissEnabled = true, PreferredPlacement = TeachingTipPlacementMode.Bottom, Target = RecButton, XamlRoot = XamlRoot };
        (Content as Panel)?.Children.Add(tip);
        tip.IsOpen = true;
        // The timer stops itself on its first tick, so it closes and removes the tip once, after 6
        // seconds.
        var close = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        close.Tick += (_, _) => { close.Stop(); tip.IsOpen = false; (Content as Panel)?.Children.Remove(tip); };
        close.Start();
    }

    // ── The producer's deck ──────────────────────────────────────────────

    void AttachProducerDeck()
    {
        DuckSwitch.IsOn = _studio.Store.DuckUnderVoice;
        MediaVolume.Value = _studio.Audio.Media.Volume * 100;

        EnsurePlatformDestinations();
        _studio.SceneChanged += OnSceneChanged;
        _studio.Deck.Changed += OnSceneChanged;
        // Clearing both cached keys forces the next refresh to rebuild even if the state matches
        // the last page visit.
        _scenesKey = _destinationsKey = null;
        RefreshScenes();
        UpdateDestinations(null);
        AttachSources();
    }

    void DetachProducerDeck()
    {
        // These are the same handlers AttachProducerDeck added. Without removing them, studio
        // events would keep reaching a page that has been navigated away from.
        _studio.SceneChanged -= OnSceneChanged;
        _studio.Deck.Changed -= OnSceneChanged;
        DetachSources();
    }

    void OnSceneChanged() => Ui.OnUi(this, () => { RefreshScenes(); UpdateSignalPath(); RefreshSourceBox(); });

    // ── Scenes ───────────────────────────────────────────────────────────

    void RefreshScenes()
    {
        var live = _studio.IsLive;
        var screen = _studio.Screen;
        var media = _studio.Deck;
        // The key joins scene, live flag, camera, shared target, current media name and picture
        // flag, for example "Camera|True|USB Camera||clip.mp4|True".
        var key = $"{_studio.Scene}|{live}|{_studio.Camera?.Device}|{screen?.Target.Name}|{media.Current?.Name}|{media.HasPicture}";
        if (key == _scenesKey) return; // same state, nothing to rebuild
        _scenesKey = key;

        SceneTiles.Children.Clear();
        // The camera tile is always passed as ready, so it stays enabled even when no camera is
        // open.
        SceneTiles.Children.Add(SceneTile(Scene.Camera, "\uE714", "Camera", _studio.Camera?.Device ?? "No camera", true, live));
        SceneTiles.Children.Add(SceneTile(Scene.Screen, "\uE7F4", "Screen share", screen?.Target.Name ?? "Not sharing", screen is not null, live));
        SceneTiles.Children.Add(SceneTile(Scene.Media, "\uE8B2", "Media", media.HasPicture ? media.Current!.Name : "Play a video or picture", media.HasPicture, live));
        ShareButtonText.Text = screen is null ? "Share screen" : "Stop sharing";
    }

    Button SceneTile(Scene scene, string glyph, string title, string sub, bool ready, bool live)
    {
        var on = _studio.Scene == scene;
        // An active scene shows ON AIR while live and PREVIEW otherwise. An inactive scene shows
        // READY if its source exists, or OFF if it does not.
        var status = on ? (live ? "ON AIR" : "PREVIEW") : ready ? "READY" : "OFF";
        var statusBrush = on ? (live ? "LiveTextBrush" : "GoodBrush") : ready ? "Ink2Brush" : "MuteBrush";

        var body = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 10 };
        var thumb = new Border { Width = 56, Height = 34, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(5), Background = B("Surface3Brush") };
        var icon = new FontIcon { Glyph = glyph, FontSize = 16, Foreground = B(!ready ? "MuteBrush" : scene == Scene.Camera ? "MintBrush" : scene == Scene.Screen ? "SkyBrush" : "PurpleBrush") };
        thumb.Child = icon;
        body.Children.Add(thumb);
        var text = new StackPanel { VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center, Spacing = 1, MaxWidth = 140 };
        text.Children.Add(new TextBlock { Text = title, FontSize = 14.5, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        text.Children.Add(new TextBlock { Text = status, FontSize = 11.5, FontWeight = Microsoft.UI.Text.FontWeights.Bold, CharacterSpacing = 60, Foreground = B(statusBrush) });
        text.Children.Add(new TextBlock { Text = sub, FontSize = 12.5, Foreground = B("MuteBrush"), TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis });
        body.Children.Add(text);

        // A tile that is not ready is disabled, so its click can never set a scene that has no
        // source.
        var tile = new Button
        {
            Content = body,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            Padding = new Microsoft.UI.Xaml.Thickness(8),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(on ? 2 : 1),
            IsEnabled = ready,
            BorderBrush = B(on ? live ? "LiveBrush" : "GoodBrush" : "Line2Brush"),
            Background = on
                ? live ? B("LiveTintBrush") : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x16, 0x33, 0x2A))
                : B("Surface2Brush"),
        };
        ToolTipService.SetToolTip(tile, ready ? Lang.F("Put {0} on the programme", Lang.T(title)) : sub);
        Ui.AutomationName(tile, title + " scene");
        tile.Click += (_, _) => _studio.SetScene(scene);
        return tile;
    }

    async void OnShareScreen(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // While a share is running, the share button stops it instead of opening the picker.
        if (_studio.Screen is not null) { _studio.StopShare(true); return; }
        await PickScreen();
    }

    /// <summary>
    /// Text up to 28 characters is returned unchanged. A 30-character name becomes its first 26
    /// characters plus an ellipsis.
    /// </summary>
    static string Short(string s) => s.Length <= 28 ? s : s[..26] + "…";
    void OnDuck(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The switch value goes both to the live audio mix and to the stored settings, and then it
        // is saved.
        _studio.Audio.DuckUnderVoice = _studio.Store.DuckUnderVoice = DuckSwitch.IsOn;
        _studio.Store.Save();
    }

    // ── Destinations: one chip per live target, not one boolean ──────────

    /// <summary>
    /// Make sure YouTube and Facebook always have a destination row, pointing at their
    /// public ingest servers.
    /// </summary>
    void EnsurePlatformDestinations()
    {
        var list = _studio.Settings.Destinations;
        var changed = false;
        // YouTube is placed first and Facebook second. Each check looks at Kind, so an existing
        // row of that kind is kept as it is.
        if (!list.Any(d => d.Kind == "youtube"))
        {
            list.Insert(0, new Destination { Id = "yt", Kind = "youtube", Name = "YouTube", Url = "rtmp://a.rtmp.youtube.com/live2" });
            changed = true;
        }
        if (!list.Any(d => d.Kind == "facebook"))
        {
            // Index 1 is always valid here: if YouTube was missing it was just inserted, and
            // otherwise its row already exists, so the list holds at least one item.
            list.Insert(1, new Destination { Id = "fb", Kind = "facebook", Name = "Facebook", Url = "rtmps://live-api-s.facebook.com:443/rtmp/" });
            changed = true;
        }
        if (changed) _studio.Settings.Save();
    }

    void UpdateDestinations(StreamStats? s)
    {
        // The engine's targets are indexed by Id, and ToDictionary throws if two targets share an
        // Id. Without stats, every row gets a null status.
        var status = s?.Targets.ToDictionary(t => t.Id) ?? new Dictionary<string, TargetStatus>();
        // Only the length of the protected key goes into the change key, so the key itself is
        // never part of the compared text.
        var state = string.Join("|", _studio.Settings.Destinations.Select(d => $"{d.Id}:{d.Enabled}:{d.Name}:{d.KeyProtected?.Length}"))
                  + "#" + string.Join("|", status.Values.Select(t => $"{t.Id}:{t.State}:{t.Error}"));
        if (state == _destinationsKey) return;
        _destinationsKey = state;

        DestinationChips.Children.Clear();
        DestinationList.Children.Clear();

        var main = _studio.Target;
        // The main target always appears first under the status id "main". Its row has no
        // destination object, so it cannot be edited like the others.
        status.TryGetValue("main", out var mainStatus);
        DestinationChips.Children.Add(Chip(main?.Name ?? "Channel", mainStatus));
        DestinationList.Children.Add(DestinationRow("TV", "GoldTintBrush", "GoldTextBrush", main?.Name ?? "Channel",
            mainStatus?.Error ?? (main?.ChannelId is not null ? "Your Meltarel channel · always on" : "Your stream server · always on"), mainStatus, null));

        foreach (var d in _studio.Settings.Destinations)
        {
            status.TryGetValue(d.Id, out var st);
            var hasKey = _studio.Settings.KeyOf(d) is { Length: > 0 };
            // A chip is shown only for destinations that are enabled and have a non-empty key.
            // Every destination still gets a row in the list below.
            if (d.Enabled && hasKey) DestinationChips.Children.Add(Chip(d.Name, st));

            var (letter, c, ct) = d.Kind switch
            {
                "youtube" => ("▶", "LiveBrush", "InkBrush"),
                "facebook" => ("f", "BlueBrush", "InkBrush"),
                _ => ("RTMP", "Surface3Brush", "Ink2Brush"),
            };
            // A target's error takes priority over the key hint, and the key hint takes priority
            // over the on/off label.
            var sub = st?.Error ?? (!hasKey ? "Add your stream key" : d.Enabled ? "Key saved · on" : "Key saved · off");
            DestinationList.Children.Add(DestinationRow(letter, c, ct, d.Name, sub, st, d));
        }
    }

    static Border Chip(string text, TargetStatus? st)
    {
        // A null status or an unlisted state falls back to a muted dot with no suffix.
        // Reconnecting and connecting share the warning colour but have different text.
        var (dot, suffix) = st?.State switch
        {
            TargetState.Live => ("GoodBrush", ""),
            TargetState.Retrying => ("WarnBrush", " · retrying"),
            TargetState.Failed => ("LiveBrush", " · failed"),
            TargetState.Connecting => ("WarnBrush", " · connecting"),
            _ => ("MuteBrush", ""),
        };
        var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 8, Height = 8, Fill = B(dot), VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = text + suffix, FontSize = 13.5 });
        // The very large corner radius rounds the chip's ends fully, whatever its width.
        return new Border { CornerRadius = new Microsoft.UI.Xaml.CornerRadius(999), Padding = new Microsoft.UI.Xaml.Thickness(10, 5, 10, 5), Background = B("Surface2Brush"), Child = row };
    }
}
