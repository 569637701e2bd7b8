/*
 * Runs the studio page's monitor, quality controls and camera deck on top of the shared Studio
 * object. A 33 ms timer copies each new programme frame into one bitmap shown by both monitors,
 * and a 500 ms timer refreshes status and mirrors the live badge onto the deck; navigation starts
 * and stops both timers. Camera tiles register their TileParts in _tiles so UpdateTallies can
 * recolour them later. A 200 ms thumbnail timer paints only the cameras listed in _thumbCams.
 * StopThumbs clears both that list and the tiles, so tiles must be rebuilt before they show
 * thumbnails or tallies again.
 */
namespace TvBroadcaster.App.Pages;

using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using TvBroadcaster.App.Panels;
using TvBroadcaster.App.Services;
using TvBroadcaster.Media.Video;
using Windows.System;
using Math = System.Math;

/// <summary>
/// The control room: the monitor, the quality choice and the camera deck.
/// Everything the studio needs comes from Services/Studio.
/// </summary>
public sealed partial class StudioPage
{
    /// <summary>
    /// Taken once at construction, so every handler on this page works against the same Studio
    /// instance.
    /// </summary>
    readonly Studio _studio = Studio.Current;
    /// <summary>
    /// Each tick redraws the programme. DrawProgram returns early when the frame has not changed,
    /// so a fast tick costs little between frames.
    /// </summary>
    readonly DispatcherTimer _frameTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    readonly DispatcherTimer _deviceSettle = new() { Interval = TimeSpan.FromSeconds(1.2) };
    readonly DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Drives OnThumbTick, and only after StartThumbs has attached it.
    /// </summary>
    readonly DispatcherTimer _thumbTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    List<string> _knownCams = new();
    /// <summary>
    /// Thumbnail bitmaps keyed by camera name. OnThumbTick removes any entry whose camera is not in
    /// _thumbCams.
    /// </summary>
    readonly Dictionary<string, WriteableBitmap> _thumbs = new();
    readonly List<string> _thumbCams = new();
    readonly Dictionary<string, TileParts> _tiles = new();

    public StudioPage()
    {
        InitializeComponent();
        MenuSettings.KeyboardAccelerators.Add(new KeyboardAccelerator
            { Modifiers = VirtualKeyModifiers.Control, Key = (VirtualKey)188 });
        _frameTimer.Tick += (_, _) => DrawProgram();
        // The status tick also mirrors the deck, so the deck badge lags the main badge by at most
        // one 500 ms tick.
        _statusTimer.Tick += (_, _) => { UpdateStatus(); MirrorDeck(); };
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        var target = _studio.Target;
        ChannelName.Text = target.Name;
        // A failed open is shown in the camera error banner, but the rest of the page is still set
        // up and the timers still start.
        try { _studio.Open(target); } catch (Exception ex) { ShowCameraError(ex.Message); }
        ProgramChip.Text = $"{Lang.T("PROGRAM")} {target.Encoding.Height}p{target.Encoding.Fps}";

        FillDevicePickers();
        // Each placement runs OnQuality, which saves what the pickers show, so the saved rate is
        // read first and the rate is placed before the mode that reads it.
        var fixedKbps = _studio.Settings.FixedKbps;
        // Known rates map to their picker positions. Any other value, including 0 for the
        // automatic choice, falls to index 2.
        FixedPicker.SelectedIndex = fixedKbps switch
        { 800 => 0, 1500 => 1, 4000 => 3, 6000 => 4, _ => 2 };
        QualityChoice.SelectedIndex = fixedKbps > 0 ? 1 : 0;
        FixedPicker.Visibility = _studio.Settings.FixedKbps > 0 ? Visibility.Visible : Visibility.Collapsed;
        AttachShowTools();
        _frameTimer.Start();
        _statusTimer.Start();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _frameTimer.Stop();
        _statusTimer.Stop();
        DetachShowTools();
    }

    /// <summary>
    /// Paints the latest programme frame. The monitor shows what viewers get, not the local
    /// camera, so it follows Studio.Program and does nothing when no new frame arrived.
    /// </summary>
    void DrawProgram()
    {
        var p = _studio.Program;
        var comp = _studio.Compositor;
        // The check is by reference, so the same frame object is never copied twice. A new frame
        // object with identical bytes is still drawn.
        if (p == null || comp == null || p == _shown) return;
        _shown = p;
        // The bitmap is rebuilt only when the compositor size changes. Both monitors are then
        // pointed at the new bitmap, so they always share one picture.
        if (_bitmap == null || _bitmap.PixelWidth != comp.Width || _bitmap.PixelHeight != comp.Height)
        {
            _bitmap = new WriteableBitmap(comp.Width, comp.Height);
            ProgramImage.Source = _bitmap;
            DeckImage.Source = _bitmap;
        }
        using (var stream = _bitmap.PixelBuffer.AsStream())
            stream.Write(p, 0, Math.Min(p.Length, (int)stream.Length));
        _bitmap.Invalidate();
    }

    // ---- The camera deck ------------------------------------------------

    void OnToggleCameraDeck(object sender, RoutedEventArgs e)
    {
        _deckOpen = !_deckOpen;
        CameraDeck.Visibility = _deckOpen ? Visibility.Visible : Visibility.Collapsed;
        CameraDeckIcon.Glyph = _deckOpen ? "\uE80F" : "\uE714";
        CameraDeckText.Text = Lang.T(_deckOpen ? "Back to Studio" : "Camera deck");
        Ui.AutomationName(CameraDeckButton, CameraDeckText.Text);
        // A control has one parent, so the pile of real controls is moved between the two
        // places rather than copied: whichever is shown, most of the studio does not appear
        // twice and its events stay on the right controls.
        SourceBoxHost.Content = DeckHost.Content = null;
        // Clearing both hosts and the cached key first detaches the controls, so RefreshSourceBox
        // can parent them again; a WinUI element that still has a parent cannot be added
        // elsewhere.
        _sourceBoxKey = null;
        RefreshSourceBox();
        // Copies the badge at once instead of waiting for the next status tick.
        MirrorDeck();
    }

    /// <summary>What one camera tile has to show for itself.</summary>
    Button CameraTile(int index, string name)
    {
        var picture = new Grid { Width = ThumbW, Height = ThumbH, Background = new SolidColorBrush(Colors.Black) };
        picture.Children.Add(new Image { Source = Thumb(name), Stretch = Stretch.UniformToFill });
        var pillText = new TextBlock { FontSize = 11, FontWeight = FontWeights.Bold };
        var pill = new Border
        {
            CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(5),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Child = pillText
        };
        picture.Children.Add(pill);
        // Only the first nine tiles get a number badge, matching the 1 to 9 keys bound in
        // AddSwitcherKeys.
        if (index < 9)
            picture.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(5),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(176, 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = (index + 1).ToString(), FontSize = 11, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Colors.White)
                }
            });

        var caption = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(6, 4, 6, 5) };
        var cam = new TextBlock { Text = $"CAM {index + 1}", FontSize = 12, FontWeight = FontWeights.Bold };
        caption.Children.Add(cam);
        caption.Children.Add(new TextBlock
        {
            Text = name, FontSize = 12, MaxWidth = 74, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = B("Ink2Brush")
        });
        var stack = new StackPanel();
        stack.Children.Add(picture);
        stack.Children.Add(caption);
        var frame = new Border
        {
            Child = stack, BorderThickness = new Thickness(3), CornerRadius = new CornerRadius(8),
            Background = B("Surface2Brush")
        };
        // A tile rebuilt for the same camera replaces the earlier entry, so UpdateTallies only
        // ever recolours the newest tile.
        _tiles[name] = new TileParts(frame, pill, pillText, cam);

        var tile = new Button
        {
            Content = frame, Padding = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0)
        };
        var sw = _studio.Switcher;
        // Read once while the tile is built, so the tooltip and the double-tap wiring keep this
        // mode until the tile is rebuilt. The click handler reads the mode again each time.
        bool previewFirst = _studio.Store.PreviewFirst;
        ToolTipService.SetToolTip(tile, Lang.T(previewFirst
            ? "Click: line up in preview · Double-click: straight to air"
            : "Click to put this camera on air"));
        Ui.AutomationName(tile, $"CAM {index + 1} {name}");
        tile.Click += (_, _) =>
        {
            sw.Select(name);
            // In direct mode on the open deck, a click also switches the scene to the camera.
            if (_deckOpen && !_studio.Store.PreviewFirst) _studio.SetScene(Scene.Camera);
        };
        if (previewFirst)
            tile.DoubleTapped += (_, _) => sw.Take(name, TransitionKind.Cut);
        return tile;
    }

    /// <summary>A small picker for one program slot.</summary>
    ComboBox SlotPicker(int slot, List<string> cams, Shot program)
    {
        var box = new ComboBox
        {
            Width = _deckOpen ? 150 : 190,
            ItemsSource = cams.Select((c, i) => $"CAM {i + 1} · {c}").ToList()
        };
        // This gives -1 when the slot is beyond the programme's slots or its camera is not in the
        // list. It is set before the handler is attached, so building the picker never calls
        // SetSlot.
        box.SelectedIndex = slot < program.Slots.Count ? cams.IndexOf(program.Slots[slot]) : -1;
        box.SelectionChanged += (_, _) =>
        {
            // A cleared selection (-1) leaves the slot unchanged.
            if (box.SelectedIndex >= 0) _studio.Switcher.SetSlot(slot, cams[box.SelectedIndex]);
        };
        return box;
    }

    Button SwapButton()
    {
        var button = new Button
        {
            Content = new FontIcon { Glyph = "\uE8AB", FontSize = 14 },
            Style = (Style)Application.Current.Resources["QuietButton"],
            Height = 36,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        ToolTipService.SetToolTip(button, Lang.T("Swap"));
        Ui.AutomationName(button, Lang.T("Swap"));
        button.Click += (_, _) => _studio.Switcher.SwapMain();
        return button;
    }

    /// <summary>Copies the live badge and the monitor frame onto the camera deck while it is open.</summary>
    void MirrorDeck()
    {
        // Does nothing while the deck is closed. OnToggleCameraDeck calls it again on opening.
        if (!_deckOpen) return;
        DeckLiveBadge.Background = LiveBadge.Background;
        DeckLiveDot.Fill = LiveBadgeDot.Fill;
        DeckLiveText.Text = LiveBadgeText.Text;
        DeckMonitor.BorderBrush = Monitor.BorderBrush;
    }

    // ---- The camera picture, watched over time ---------------------------

    void CheckCameraPicture()
    {
        var camera = _studio.Camera;
        // The checks run in order of precedence: a camera error, then a phone that is not
        // connected, and only then the brightness test.
        if (camera?.Error != null)
        { ShowCameraError(camera.Error); return; }
        if (camera is { IsPhone: true, Connected: false })
        { ShowCameraError(Lang.T("Waiting for the phone… Open TV Broadcaster on the phone and choose \"Use this phone as a camera\".")); return; }
        var f = camera?.Latest;
        if (f == null) return;
        long sum = 0;
        int n = 0;
        // Samples spread across the buffer are summed three channel bytes at a time, and n counts
        // the bytes. For example, a sum of 210 over n = 30 gives a mean of 7, which counts as
        // black.
        for (int i = 0; i < f.Bgra.Length; i += 3988) { sum += f.Bgra[i] + f.Bgra[i + 1] + f.Bgra[i + 2]; n += 3; }
        bool black = n > 0 && sum / n < 8;
        _darkTicks = black ? _darkTicks + 1 : 0;
        // Six dark checks in a row raise the warning. Any bright check resets the count and hides
        // the banner; a dark check below six leaves the banner as it was.
        if (_darkTicks >= 6)
            ShowCameraError("The camera picture is almost black. Is the lens covered or the privacy shutter closed?");
        else if (!black)
            CameraError.Visibility = Visibility.Collapsed;
    }

    // ---- Camera thumbnails ----------------------------------------------

    WriteableBitmap Thumb(string name)
    {
        // A cached bitmap whose width no longer matches ThumbW is replaced. A tile already holding
        // the old bitmap keeps showing it.
        if (!_thumbs.TryGetValue(name, out var bmp) || bmp.PixelWidth != ThumbW)
            _thumbs[name] = bmp = new WriteableBitmap(ThumbW, ThumbH);
        return bmp;
    }

    void StartThumbs()
    {
        // Removing before adding keeps exactly one handler attached, however often StartThumbs is
        // called.
        _thumbTimer.Tick -= OnThumbTick;
        _thumbTimer.Tick += OnThumbTick;
        _thumbTimer.Start();
        // Paints the thumbnails at once instead of after the first 200 ms.
        OnThumbTick(null, null);
    }

    void StopThumbs()
    {
        _thumbTimer.Stop();
        _thumbCams.Clear();
        // With _tiles empty, UpdateTallies has nothing to recolour until tiles are built again.
        _tiles.Clear();
    }

    /// <summary>One tick for every visible thumbnail; thumbnails of cameras no longer shown are dropped.</summary>
    void OnThumbTick(object sender, object e)
    {
        foreach (var cam in _thumbCams)
        {
            var frame = _studio.FindCamera(cam)?.Latest;
            if (frame != null && _thumbs.TryGetValue(cam, out var bmp))
                DrawThumb(frame, bmp);
        }
        // The keys are copied to a list first, because removing from a dictionary while
        // enumerating its keys would throw.
        foreach (var stale in _thumbs.Keys.Where(k => !_thumbCams.Contains(k)).ToList())
            _thumbs.Remove(stale);
    }

    /// <summary>Paints one camera frame into its thumbnail, with a centre crop.</summary>
    void DrawThumb(VideoFrame f, WriteableBitmap bmp)
    {
        int w = bmp.PixelWidth;
        int h = bmp.PixelHeight;
        // Frames smaller than 2 pixels, or with fewer bytes than four per pixel, are skipped and
        // the thumbnail keeps its last picture.
        if (f.Width < 2 || f.Height < 2 || f.Bgra.Length < f.Width * f.Height * 4) return;
        // One scratch buffer is shared by all thumbnails and is reallocated only when the
        // thumbnail size changes.
        if (_thumbBuf == null || _thumbBuf.Length != w * h * 4) _thumbBuf = new byte[w * h * 4];
        var dst = _thumbBuf;

        double thumbAspect = (double)w / h;
        double frameAspect = (double)f.Width / f.Height;
        int cropW = f.Width, cropH = f.Height, cropX = 0, cropY = 0;
        // The crop trims the frame to the thumbnail's shape. For example, a 1280x960 frame in a
        // 160x90 thumbnail has the wider thumbnail, so cropH = 720 and cropY = 120, which trims
        // 120 rows top and bottom.
        if (frameAspect > thumbAspect)
        {
            cropW = (int)(f.Height * thumbAspect);
            cropX = (f.Width - cropW) / 2;
        }
        else
        {
            cropH = (int)(f.Width / thumbAspect);
            cropY = (f.Height - cropH) / 2;
        }

        var src = f.Bgra;
        for (int y = 0; y < h; y++)
        {
            // Nearest-neighbour scaling: thumbnail row y reads source row cropY + y*cropH/h, with
            // no blending.
            int row = (cropY + y * cropH / h) * f.Width;
            int o = y * w * 4;
            for (int x = 0; x < w; x++, o += 4)
            {
                int s = (row + cropX + x * cropW / w) * 4;
                dst[o] = src[s];
                dst[o + 1] = src[s + 1];
                dst[o + 2] = src[s + 2];
                // Alpha is forced opaque whatever the source byte held.
                dst[o + 3] = 255;
            }
        }
        using (var stream = bmp.PixelBuffer.AsStream())
            stream.Write(dst, 0, dst.Length);
        bmp.Invalidate();
    }

    void ShowCameraError(string text)
    {
        CameraError.Text = text;
        CameraError.Visibility = Visibility.Visible;
    }

    static Brush B(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Redraws the programme and preview marks on the camera tiles from the current switcher state.
    /// </summary>
    void UpdateTallies()
    {
        var sw = _studio.Switcher;
        var onAir = sw.Program.Slots;
        foreach (var (cam, tile) in _tiles)
        {
            bool live = onAir.Contains(cam);
            // Programme wins: a camera on air is never also marked as preview, and preview marks
            // appear only in preview-first mode.
            bool preview = !live && sw.PreviewFirst && sw.PreviewCamera == cam;
            var brush = live ? B("LiveBrush") : preview ? B("GoodBrush") : B("Line2Brush");
            tile.Frame.BorderBrush = brush;
            tile.Pill.Visibility = live | preview ? Visibility.Visible : Visibility.Collapsed;
            tile.Pill.Background = brush;
            tile.PillText.Text = live ? "PGM" : "PVW";
            tile.PillText.Foreground = new SolidColorBrush(live ? Colors.White : Colors.Black);
            tile.Cam.Foreground = live ? B("LiveTextBrush") : preview ? B("GoodBrush") : B("MintBrush");
        }
    }

    Button FtbButton()
    {
        var sw = _studio.Switcher;
        // The label is fixed from the black state when the button is made. After that, only
        // TickSwitcher's colours show the state.
        _ftbButton = IconText("\uE708", sw.Black ? "Back from black" : "Fade to black", (_, _) => sw.ToggleBlack(), "QuietButton");
        ToolTipService.SetToolTip(_ftbButton, Lang.T("Fades the whole programme, graphics included, to black (B)"));
        return _ftbButton;
    }

    void TickSwitcher()
    {
        // Nothing happens until FtbButton has created the button.
        if (_ftbButton == null) return;
        // Flips on every call, so while black the button alternates between two colour pairs.
        _ftbBlink = !_ftbBlink;
        if (_studio.Switcher.Black)
        {
            _ftbButton.Background = _ftbBlink ? B("LiveBrush") : B("LiveTintBrush");
            _ftbButton.Foreground = _ftbBlink ? new SolidColorBrush(Colors.White) : B("LiveTextBrush");
            return;
        }
        // Clearing the local values hands the colours back to the button's style once the fade
        // ends.
        _ftbButton.ClearValue(Control.BackgroundProperty);
        _ftbButton.ClearValue(Control.ForegroundProperty);
    }

    void AddSwitcherKeys()
    {
        for (int i = 0; i < 9; i++)
        {
            // A per-iteration copy, so each key picks its own camera instead of sharing the loop
            // variable.
            int index = i;
            Action pick = () => OnCameraKey(index);
            // Both the top-row and the keypad 1 to 9 keys map to indices 0 to 8.
            Global(VirtualKey.Number1 + index, pick);
            Global(VirtualKey.NumberPad1 + index, pick);
        }
        // Cut and Auto do something only in preview-first mode, and the mode is checked when the
        // key is pressed.
        Global(VirtualKey.C, () => { if (_studio.Store.PreviewFirst) _studio.Switcher.Cut(); });
        Global(VirtualKey.A, () => { if (_studio.Store.PreviewFirst) _studio.Switcher.Auto(); });
        // The method group binds the Switcher instance that exists when the keys are added.
        Global(VirtualKey.B, _studio.Switcher.ToggleBlack);
    }

    /// <summary>Keys 1 to 9: the camera with that number in the switcher's list, as its tile's click.</summary>
    void OnCameraKey(int index)
    {
        var cams = _studio.Switcher.Cameras;
        if (index < cams.Count) _studio.Switcher.Select(cams[index]);
    }

    /// <summary>The on air / preview mark each tile wears, and the handles to change it cheaply.</summary>
    sealed class TileParts(Border frame, Border pill, TextBlock pillText, TextBlock cam)
    {
        public readonly Border Frame = frame, Pill = pill;
        public readonly TextBlock PillText = pillText, Cam = cam;
    }
}
