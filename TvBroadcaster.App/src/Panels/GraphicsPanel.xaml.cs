/*
 * Edits four on-air graphics kept in the shared studio store and pushes them to the graphics
 * engine's on-air state. Each edit goes through an Edit helper that rebuilds the record with
 * `with`, saves the store and calls Refresh, which compares what is on air with the stored design
 * to set the on-air pills and button captions. The lower third and ticker read their text boxes
 * live through their Current properties, so the store, the air and new cues always get the typed
 * text, trimmed. The _loading flag mutes change handlers while the constructor fills the controls
 * and while Refresh resyncs the clock switch. Engine events are only subscribed while the panel is
 * loaded.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using TvBroadcaster.App.Graphics;
using TvBroadcaster.App.Services;
using TvBroadcaster.Media.Video;
using WinRT.Interop;

namespace TvBroadcaster.App.Panels;

/// <summary>
/// The Graphics box — a lower-third name card with four styles, a brand colour, a size and a position; a
/// scrolling ticker with a header label, a bar colour and a speed; a clock; and a corner logo. The lower-third
/// preview is the same picture the audience sees.
/// </summary>
public sealed partial class GraphicsPanel : UserControl
{
    StudioStore Store => _studio.Store;
    readonly Studio _studio = Studio.Current;
    /// <summary>
    /// Starts true because assigning Text, Value or IsOn below raises the change handlers, which
    /// would otherwise save the store and push to air during setup.
    /// </summary>
    bool _loading = true;

    public GraphicsPanel()
    {
        InitializeComponent();

        // The lower third.
        var lt = Store.LowerThird;
        LtName.Text = lt.Name;
        LtTitle.Text = lt.Title;
        // The chip labels follow the order of the enum values, because the selected index and the
        // callback both convert by casting to and from int.
        LtStyleHost.Content = Ui.Chips(["News", "Gold", "Minimal", "Boxed"], (int)lt.Style,
            i => EditLowerThird(l => l with { Style = (LowerThirdStyle)i }), 0);
        LtColourHost.Content = Ui.Swatches(Ui.AccentSwatches, (int)lt.Accent,
            i => EditLowerThird(l => l with { Accent = (Accent)i }));
        LtSizeHost.Content = Ui.Chips(["S", "M", "L"], (int)lt.Size,
            i => EditLowerThird(l => l with { Size = (LowerThirdSize)i }), 0);
        LtPositionHost.Content = Ui.Chips(["Left", "Centre", "Right"], (int)lt.Position,
            i => EditLowerThird(l => l with { Position = (LowerThirdPosition)i }), 0);

        // The ticker.
        var tk = Store.Ticker;
        TkLabel.Text = tk.Label;
        TkText.Text = tk.Text;
        TkLabelColourHost.Content = Ui.Swatches(Ui.AccentSwatches, (int)tk.LabelColour,
            i => EditTicker(t => t with { LabelColour = (Accent)i }));
        TkBarHost.Content = Ui.Swatches(Ui.BarSwatches, (int)tk.Bar,
            i => EditTicker(t => t with { Bar = (TickerBar)i }));
        TkSpeedHost.Content = Ui.Chips(["Slow", "Normal", "Fast"], (int)tk.Speed,
            i => EditTicker(t => t with { Speed = (TickerSpeed)i }), 0);

        ClockSwitch.IsOn = Store.Clock;

        // The logo and the bug that goes with it.
        var logo = Store.Logo;
        // As with the other chips, the four labels must stay in LogoPosition order, and the
        // animation labels in LogoAnimation order.
        LogoPositionHost.Content = Ui.Chips(["Top left", "Top right", "Bottom left", "Bottom right"],
            (int)logo.Position, i => EditLogo(l => l with { Position = (LogoPosition)i }), 2);
        LogoAnimationHost.Content = Ui.Chips(["Still", "Shine", "Pulse", "Fade in and out"],
            (int)logo.Animation, i => EditLogo(l => l with { Animation = (LogoAnimation)i }), 2);
        // These raise ValueChanged, which EditLogo ignores while _loading is still true.
        LogoSize.Value = logo.SizePercent;
        LogoOpacity.Value = logo.Opacity;
        ShowLogoPreview();

        _loading = false;

        // Subscribing on Loaded and dropping on Unloaded keeps the long-lived engine from holding
        // a removed panel. Refresh and RenderPreview run on each load to catch up on changes made
        // while it was away.
        Loaded += (_, _) =>
        {
            _studio.Graphics.Changed += OnGraphicsChanged;
            _studio.Graphics.LogoError += OnLogoError;
            Refresh();
            RenderPreview();
        };
        Unloaded += (_, _) =>
        {
            _studio.Graphics.Changed -= OnGraphicsChanged;
            _studio.Graphics.LogoError -= OnLogoError;
        };
    }

    void OnGraphicsChanged() => Ui.OnUi(this, Refresh);

    /// <summary>
    /// Captions rely on record equality: if the card on air and the stored card differ in any
    /// field, say a title edited after going to air, the button reads "Update on air" rather than
    /// "On air".
    /// </summary>
    void Refresh()
    {
        var air = _studio.Graphics.State;

        LtOnAir.Content = air.LowerThird is not null ? Ui.OnAirPill() : null;
        LtShow.Content = Lang.T(air.LowerThird is null ? "Show on air"
            : air.LowerThird == Store.LowerThird ? "On air" : "Update on air");

        TkOnAir.Content = air.Ticker is not null ? Ui.OnAirPill() : null;
        TkStart.Content = Lang.T(air.Ticker is null ? "Start scrolling"
            : air.Ticker == Store.Ticker ? "Scrolling" : "Update");

        // Rewritten only when it differs, with _loading raised, so OnClock doesn't save and
        // re-send the value just read back from air.
        if (ClockSwitch.IsOn != air.Clock)
        {
            _loading = true;
            ClockSwitch.IsOn = air.Clock;
            _loading = false;
        }

        LogoOnAir.Content = air.Logo is not null ? Ui.OnAirPill() : null;
        LogoShow.Content = Lang.T(air.Logo is null ? "Show logo" : "On air");
        // The percent labels are set only here, so slider moves reach them through EditLogo's
        // closing Refresh.
        LogoSizeText.Text = $"{(int)LogoSize.Value}%";
        LogoOpacityText.Text = $"{(int)LogoOpacity.Value}%";
    }

    /// <summary>
    /// Pictures are stored under <c>%LOCALAPPDATA%\TV Broadcaster\logos</c>. They're copied there rather than
    /// referenced where the user found them, so the logo still works after the original is moved or its share
    /// is unplugged.
    /// </summary>
    static string LogoFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TV Broadcaster", "logos");

    void EditLogo(Func<Logo, Logo> change)
    {
        // The edit is saved even when the logo isn't on air, and only sent to air when a logo is
        // showing and the edited one has a path.
        if (_loading) return;
        var logo = change(Store.Logo);
        Store.Logo = logo;
        Store.Save();

        // An edit while it's on air goes straight to air.
        if (_studio.Graphics.State.Logo is not null && logo.Path.Length > 0)
            _studio.Graphics.Update(g => g with { Logo = logo });

        Refresh();
    }

    void OnLogoSize(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        => EditLogo(l => l with { SizePercent = (int)e.NewValue });

    void OnLogoOpacity(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        => EditLogo(l => l with { Opacity = (int)e.NewValue });

    /// <summary>Shows the chosen logo, or the prompt when there isn't one yet.</summary>
    void ShowLogoPreview()
    {
        var path = Store.Logo.Path;
        // The store can hold a path whose file has since been deleted; that case shows the prompt
        // as if nothing were chosen.
        var present = path.Length > 0 && File.Exists(path);

        LogoPreview.Source = present ? new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path)) : null;
        LogoEmpty.Visibility = present ? Visibility.Collapsed : Visibility.Visible;
        LogoChooseText.Text = Lang.T(present ? "Change logo…" : "Choose logo…");
    }

    static readonly string[] LogoTypes = [".png", ".gif", ".jpg", ".jpeg", ".webp", ".bmp"];

    async void OnChooseLogo(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary, ViewMode = PickerViewMode.Thumbnail };
            foreach (var t in LogoTypes) picker.FileTypeFilter.Add(t);
            // A WinUI 3 desktop picker must be tied to the window handle before it is shown.
            InitializeWithWindow.Initialize(picker, App.Hwnd);

            var file = await picker.PickSingleFileAsync();
            // Cancelling changes nothing and leaves any earlier error visible.
            if (file is null) return;
            LogoError.Visibility = Visibility.Collapsed;

            // Loading runs off the UI thread before anything is copied or stored, so a picture
            // that fails here lands in the catch and the previous logo stays in place. The
            // smallest height will do: the load only proves that the file decodes.
            await Task.Run(() => LogoImage.Load(file.Path, 2));

            Directory.CreateDirectory(LogoFolder);
            // The name is the current time to the second plus the lowercased extension; two picks
            // in the same second overwrite one file, hence overwrite and the previous != target
            // check below, which stops the fresh copy being deleted.
            var target = Path.Combine(LogoFolder, $"logo-{DateTime.Now:yyyyMMdd-HHmmss}{Path.GetExtension(file.Path).ToLowerInvariant()}");
            File.Copy(file.Path, target, overwrite: true);

            var previous = Store.Logo.Path;
            Store.Logo = Store.Logo with { Path = target };
            Store.Save();

            // The one it replaces was our own copy; foreign files are never touched.
            if (previous.StartsWith(LogoFolder, StringComparison.OrdinalIgnoreCase) && previous != target)
                try { File.Delete(previous); } catch { }

            ShowLogoPreview();
            // Choosing a picture never puts the logo on air by itself; it only replaces one
            // already showing.
            if (_studio.Graphics.State.Logo is not null)
                _studio.Graphics.Update(g => g with { Logo = Store.Logo });
            Refresh();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The same text block also receives LogoError messages from the engine, so both kinds
            // of failure appear under the logo section.
            OnLogoError(Lang.T("Couldn't use that picture:") + " " + ex.Message);
        }
    }

    void OnLogoError(string message) => Ui.OnUi(this, () =>
    {
        LogoError.Text = message;
        LogoError.Visibility = Visibility.Visible;
    });

    void OnShowLogo(object sender, RoutedEventArgs e)
    {
        // With no usable file the picker opens instead; after choosing, the operator presses Show
        // again to go to air.
        if (Store.Logo.Path.Length == 0 || !File.Exists(Store.Logo.Path)) { OnChooseLogo(sender, e); return; }
        LogoError.Visibility = Visibility.Collapsed;
        // LogoOn is kept in the store apart from the engine's on-air state and is saved on both
        // show and hide.
        Store.LogoOn = true;
        Store.Save();
        _studio.Graphics.Update(g => g with { Logo = Store.Logo });
    }

    void OnHideLogo(object sender, RoutedEventArgs e)
    {
        Store.LogoOn = false;
        Store.Save();
        _studio.Graphics.Update(g => g with { Logo = null });
    }

    // ---- the lower third ------------------------------------------------

    /// <summary>What's in the boxes right now, with the field text included.</summary>
    LowerThird CurrentLowerThird => Store.LowerThird with { Name = LtName.Text.Trim(), Title = LtTitle.Text.Trim() };

    void OnLowerThirdEdited(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        // The identity change still saves, because EditLowerThird starts from CurrentLowerThird,
        // which carries the new text.
        if (!_loading) EditLowerThird(l => l);
    }

    void EditLowerThird(Func<LowerThird, LowerThird> change)
    {
        // The change is applied to the live design, so a chip click also saves whatever is typed
        // in the Name and Title boxes.
        Store.LowerThird = change(CurrentLowerThird);
        Store.Save();
        RenderPreview();
        Refresh();
    }

    /// <summary>
    /// Draws the design into a 16:9 picture and shows it — the same picture that goes to the bigscreen, so
    /// what's on the operator's screen is what the audience sees, not a few labels arranged to resemble it.
    /// A monotonic version number drops a render that a newer edit has overtaken, so a slow draw can't land
    /// after it and put stale work on screen.
    /// </summary>
    int _previewVersion;

    void RenderPreview()
    {
        var lt = CurrentLowerThird;

        // An empty box still gets drawn, with the prompt, so there's something to see before typing.
        if (lt.Name.Length == 0 && lt.Title.Length == 0)
            lt = lt with { Name = Lang.T("Your name here"), Title = Lang.T("Title or role") };

        // Each call takes a fresh number. If edits 5 and 6 both render and 5 finishes last, 5 no
        // longer equals 6 and its picture is dropped.
        var version = ++_previewVersion;

        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // Drawing runs on the thread pool; only showing the result goes back through
                // Ui.OnUi.
                var art = GraphicsEngine.PreviewLowerThird(lt);
                Ui.OnUi(this, () =>
                {
                    if (version == _previewVersion) Ui.ShowArt(LtPreview, art);
                });
            }
            catch (Exception e) { App.Log("Lower third preview: " + e); }
        });
    }

    void OnShowLowerThird(object sender, RoutedEventArgs e)
    {
        var lt = CurrentLowerThird;
        // An empty card is not sent; focus moves to Name instead.
        if (lt.Name.Length == 0 && lt.Title.Length == 0) { LtName.Focus(FocusState.Programmatic); return; }
        _studio.Graphics.Update(g => g with { LowerThird = lt });
    }

    void OnHideLowerThird(object sender, RoutedEventArgs e) => _studio.Graphics.Update(g => g with { LowerThird = null });

    /// <summary>
    /// Queues the lower third in the live rundown, captured now: putting it to air never disturbs the
    /// designer, and the show keeps it even after the next one is edited.
    /// </summary>
    public void AddLowerThirdCue()
    {
        var lt = CurrentLowerThird;
        if (lt.Name.Length == 0 && lt.Title.Length == 0)
        {
            LtName.Focus(FocusState.Programmatic);
            return;
        }

        // The cue holds its own copy of the design; its title is the name, or the title when no
        // name was typed.
        _studio.Show.Add(new Cue
        {
            Kind = CueKind.LowerThird,
            Title = lt.Name.Length > 0 ? lt.Name : lt.Title,
            LowerThird = lt,
        });
    }

    void OnCueLowerThird(object sender, RoutedEventArgs e) => AddLowerThirdCue();

    // ---- the ticker -----------------------------------------------------

    Ticker CurrentTicker => Store.Ticker with { Label = TkLabel.Text.Trim(), Text = TkText.Text.Trim() };

    void OnTickerEdited(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        if (!_loading) EditTicker(t => t);
    }

    void EditTicker(Func<Ticker, Ticker> change)
    {
        Store.Ticker = change(CurrentTicker);
        Store.Save();
        // Any ticker edit clears the "type the message" error.
        TkError.Visibility = Visibility.Collapsed;
        Refresh();
    }

    /// <summary>
    /// A ticker with no words in it would scroll nothing and record an empty cue, so the operator is asked
    /// for the message first.
    /// </summary>
    bool TickerReady()
    {
        // Only the message is required; a label with no message is still refused.
        if (CurrentTicker.Text.Length > 0) return true;
        TkError.Text = "Type the message to scroll first.";
        TkError.Visibility = Visibility.Visible;
        TkText.Focus(FocusState.Programmatic);
        return false;
    }

    void OnStartTicker(object sender, RoutedEventArgs e)
    {
        if (!TickerReady()) return;
        var tk = CurrentTicker;
        // The design is captured before the lambda, so air gets exactly what was checked.
        _studio.Graphics.Update(g => g with { Ticker = tk });
    }

    void OnStopTicker(object sender, RoutedEventArgs e) => _studio.Graphics.Update(g => g with { Ticker = null });

    public void AddTickerCue()
    {
        if (!TickerReady()) return;

        var tk = CurrentTicker;
        _studio.Show.Add(new Cue
        {
            Kind = CueKind.Ticker,
            Title = tk.Label.Length > 0 ? tk.Label + ": " + tk.Text : tk.Text,
            Ticker = tk,
        });
    }

    void OnCueTicker(object sender, RoutedEventArgs e) => AddTickerCue();

    // ---- the clock ------------------------------------------------------

    void OnClock(object sender, RoutedEventArgs e)
    {
        // Both the store and the air follow the switch; Refresh can move the switch back if the
        // air reports otherwise.
        if (_loading) return;
        Store.Clock = ClockSwitch.IsOn;
        Store.Save();
        _studio.Graphics.Update(g => g with { Clock = ClockSwitch.IsOn });
    }
}
