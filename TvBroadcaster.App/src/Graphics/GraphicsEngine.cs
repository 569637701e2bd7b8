/*
 * Keeps one on-air graphics state and turns it into up to seven compositor overlays sized to the
 * current output. Set and Update swap the state under a lock and call Schedule, which runs at most
 * one background render loop; the loop repeats until a pass finishes with no new change, so a
 * burst of edits collapses into few redraws. RenderAll lays layers out from the bottom edge
 * upwards: logo and ticker first, then the caption above the ticker, then the verse bar above
 * that. Each layer goes through the keyed Update, which calls SetOverlay only when that layer's
 * key tuple differs from the last one. A one-second timer schedules a pass when the clock is on
 * and the minute text differs from what was drawn, and nothing is drawn until Attach supplies a
 * compositor.
 */
using TvBroadcaster.Media.Video;

namespace TvBroadcaster.App.Graphics;

/// <summary>
/// Draws graphics onto the programme output as compositor overlays. Art is sized to the
/// current output, and an overlay is rebuilt only when its item or the output size changes.
/// </summary>
public sealed class GraphicsEngine
{
    public event Action<string>? LogoError;

    public OnAirGraphics State
    {
        get { lock (_gate) return _state; }
    }

    private OnAirGraphics _state = new(null, null, null, TextPlacement.Full, null, false, null);

    private readonly object _gate = new();
    private Compositor? _compositor;
    private readonly System.Threading.Timer _clock;
    /// <summary>
    /// Overlay ids, also used as indices into _keys; Count sizes that array.
    /// </summary>
    private const int IdVerse = 0, IdLyric = 1, IdLowerThird = 2, IdTicker = 3, IdClock = 4, IdTickerLabel = 5, IdLogo = 6, Count = 7;

    /// <summary>Renders are serialised: the compositor overlay array and its rebuild must
    /// not interleave, and keeping the CPU text art off the UI thread keeps editing snappy.</summary>
    private bool _dirty, _rendering;

    public GraphicsEngine()
    {
        _clock = new System.Threading.Timer(_ =>
        {
            if (State.Clock && DateTime.Now.ToString("HH:mm") != _clockShown) Schedule();
        }, null, 1000, 1000);
    }

    /// <summary>
    /// Last key each overlay was rendered with, indexed by overlay id; null means the overlay is
    /// absent, so clearing the array makes every present layer render again on the next pass.
    /// </summary>
    private readonly object[] _keys = new object[Count];

    public void Attach(Compositor compositor)
    {
        lock (_gate)
        {
            // Re-attaching the same compositor does nothing, so existing overlays are not rebuilt.
            if (ReferenceEquals(_compositor, compositor)) return;
            _compositor = compositor;
            Array.Clear(_keys);
        }
        Schedule();
    }

    public void Set(OnAirGraphics g)
    {
        lock (_gate)
        {
            if (g == _state) return;  // record equality: no churn, no redraw when unchanged
            _state = g;
        }
        // Raised outside the lock, and only when the state really changed.
        Changed?.Invoke();
        Schedule();
    }

    /// <summary>Raised after every state change.</summary>
    public event Action? Changed;

    public void Update(Func<OnAirGraphics, OnAirGraphics> change)
    {
        OnAirGraphics next;
        // The change function runs under the lock against the latest state; its result then goes
        // through Set, which ignores an equal state.
        lock (_gate) next = change(_state);
        Set(next);
    }

    private void Schedule()
    {
        lock (_gate)
        {
            // Always mark dirty first; a loop already running picks the change up on its next
            // pass, so only one render task ever exists.
            _dirty = true;
            if (_rendering) return;
            _rendering = true;
        }
        Task.Run(() =>
        {
            while (true)
            {
                Compositor? c; OnAirGraphics g;
                lock (_gate)
                {
                    if (!_dirty)
                    {
                        _rendering = false;
                        return;
                    }
                    // Cleared before rendering, so a change that arrives mid-render sets it again
                    // and forces another pass.
                    _dirty = false;
                    c = _compositor;
                    g = _state;
                }
                // With no compositor the pass is dropped and the loop then exits because dirty is
                // false; Attach schedules again.
                if (c is null) continue;
                // Failures are logged inside the loop, so it keeps going and still clears
                // _rendering when it exits.
                try { RenderAll(c, g); }
                catch (Exception ex) { App.Log("Graphics: " + ex); }
            }
        });
    }

    private void RenderAll(Compositor c, OnAirGraphics g)
    {
        // A pass still running for a replaced compositor may have written keys after Attach
        // cleared them, so the first pass for a compositor starts from no keys.
        if (!ReferenceEquals(c, _keysFor)) { Array.Clear(_keys); _keysFor = c; }
        int cw = c.Width, ch = c.Height;
        // Scale against 720 lines: a 1080-line output gives 1.5, so the 40 px inset becomes 60.
        float s = ch / 720f;
        int inset = (int)(40 * s);
        // Running baseline: each lower layer moves it up so the next one stacks above.
        int bottom = ch - (int)(14 * s);

        // Lowest edge allowed for a bottom logo: 18 scaled px above the ticker when one is shown,
        // otherwise 28 from the bottom.
        int logoBottom = g.Ticker is not null
            ? ch - GraphicArt.TickerHeight(s) - (int)(18 * s) : ch - (int)(28 * s);
        var logo = PlaceLogo(g.Logo, cw, ch, s, logoBottom);
        // The key includes position, so a moved logo is re-sent; no logo or a failed load removes
        // the overlay.
        Update(c, IdLogo, g.Logo is null || logo is null ? null : (g.Logo, cw, ch, logo.Value.X, logo.Value.Y),
            () =>
        {
            var (img, _, _) = logo!.Value;
            return LogoLayer(g.Logo!, img, logo.Value.X, logo.Value.Y);
        });

        var tk = g.Ticker;

        if (tk is not null)
            bottom = ch - GraphicArt.TickerHeight(s) - (int)(8 * s);
        Update(c, IdTicker, tk is null ? null : (tk, cw, ch),
            () =>
        {
            // The label sits over the left edge, so the band starts after it
            // and only the body scrolls.
            int mask = GraphicArt.TickerLabelBodyWidth(tk!, s, cw);
            // For example cw 1920 and a 300 px label gives a 1620 px band starting at x 300.
            int bandW = cw - mask;
            var band = GraphicArt.TickerBand(tk!, s, bandW);
            // At least one pixel per second after scaling.
            int speed = Math.Max(1, (int)(Palette.PxPerSecAt720(tk!.Speed) * s));
            return new Compositor.Overlay(band.Bgra, band.Width, band.Height, mask,
                ch - GraphicArt.TickerHeight(s), bandW, speed);
        });
        // Keyed on label, colour and size only, so changing the ticker text does not rebuild the
        // label.
        Update(c, IdTickerLabel, tk is null || string.IsNullOrWhiteSpace(tk.Label) ? null : (tk.Label, tk.LabelColour, cw, ch),
            () =>
        {
            var lab = GraphicArt.TickerLabel(tk!, s, cw);
            return new Compositor.Overlay(lab.Bgra, lab.Width, lab.Height, 0, ch - GraphicArt.TickerHeight(s));
        });

        var lt = g.LowerThird;
        Art? ltArt = null;
        if (lt is not null)
        {
            var key = (lt, cw, ch);
            // The caption art is cached on its own key because its height is needed for layout on
            // every pass, even when the overlay is not rebuilt.
            if (!key.Equals(_lowerThirdArtKey)) { _lowerThirdArt = GraphicArt.LowerThird(lt, s, cw); _lowerThirdArtKey = key; }
            ltArt = _lowerThirdArt;
        }
        int arm = lt is not null ? GraphicArt.Inset(lt, s) : 0;
        int ltX = 0, ltY = 0;
        if (ltArt is not null)
        {
            // The art sits arm pixels below the baseline; for example bottom 650, height 120 and
            // arm 10 give ltY 540.
            ltY = Math.Max(0, bottom - ltArt.Height + arm);
            ltX = Math.Max(0, lt!.Position switch
            {
                LowerThirdPosition.Centre => (cw - ltArt.Width) / 2,
                LowerThirdPosition.Right => cw - inset - ltArt.Width + arm,
                _ => inset - arm
            });
            // Layers above the caption start 14 scaled px over its top edge plus arm.
            bottom = ltY + arm - (int)(14 * s);
        }

        Art? verseBar = null;
        // Only Lower placement uses the bar; other placements draw a centred card whose position
        // ignores bottom.
        if (g.Verse is not null && g.VersePlacement == TextPlacement.Lower)
        {
            var key = (g.Verse, cw, ch);
            if (!key.Equals(_verseBarArtKey)) { _verseBarArt = GraphicArt.VerseBar(g.Verse, s, cw); _verseBarArtKey = key; }
            verseBar = _verseBarArt;
        }
        int verseTop = verseBar is null ? 0 : Math.Max(0, bottom - verseBar.Height);

        // verseTop is in the key so the bar moves when the ticker or caption changes height.
        Update(c, IdVerse, g.Verse is null ? null : (g.Verse, g.VersePlacement, cw, ch, verseTop),
            () => verseBar is not null
            ? new Compositor.Overlay(verseBar.Bgra, verseBar.Width, verseBar.Height, (int)(24 * s) & ~1, verseTop & ~1)
            : Centred(GraphicArt.Card(g.Verse!.Text, g.Verse.Reference, s, cw, ch), cw, ch, s));

        Update(c, IdLyric, g.Lyric is null ? null : (g.Lyric, cw, ch),
            () => Centred(GraphicArt.Card(g.Lyric, null, s, cw, ch), cw, ch, s));

        Update(c, IdLowerThird, ltArt is null ? null : (lt, cw, ch, ltX, ltY),
            () => new Compositor.Overlay(ltArt!.Bgra, ltArt.Width, ltArt.Height, ltX & ~1, ltY & ~1));

        // Wall-clock time; the timer above redraws it when the minute changes.
        string? time = g.Clock ? DateTime.Now.ToString("HH:mm") : null;
        // Remembers the minute drawn so the timer schedules a pass only when the text changes.
        _clockShown = time;
        // Under a top-right logo the clock goes 10 scaled px below it, otherwise 28 from the top;
        // it is always right-aligned.
        int clockY = logo is not null && g.Logo!.Position == LogoPosition.TopRight
            ? logo.Value.Y + logo.Value.Image.Height + (int)(10 * s) : (int)(28 * s);
        Update(c, IdClock, time is null ? null : (time, cw, ch, clockY),
            () =>
        {
            var ck = GraphicArt.Clock(time!, s);
            return new Compositor.Overlay(ck.Bgra, ck.Width, ck.Height,
                (cw - ck.Width - (int)(32 * s)) & ~1, clockY & ~1);
        });
    }

    private ( LogoImage Image, int X, int Y)? PlaceLogo(Logo? logo, int cw, int ch, float s, int bottomLimit)
    {
        if (logo is null || string.IsNullOrEmpty(logo.Path)) return null;
        // Percent of output height, clamped to 16..half height and made even: 1080 at 8 percent
        // gives 86.
        int height = Math.Clamp(ch * logo.SizePercent / 100, 16, ch / 2) & ~1;
        // The cache key includes the file's write time and the wanted height, so an
        // edited file rebuilds instead of serving the stale image.
        DateTime stamp;
        // If the write time can't be read, default is used and the key still compares path and
        // height.
        try { stamp = File.GetLastWriteTimeUtc(logo.Path); } catch { stamp = default; }
        var key = (logo.Path, stamp, height);
        if (!key.Equals(_logoImageKey))
        {
            try
            {
                _logoImage = LogoImage.Load(logo.Path, height);
                _logoImageKey = key;
                _logoFailed = null;
            }
            catch (Exception ex)
            {
                // An error is reported once per path; a successful load resets this.
                if (_logoFailed != logo.Path)
                {
                    // The logo is optional; a bad file must never stop the programme.
                    // The operator is told once per attempted path.
                    _logoFailed = logo.Path;
                    App.Log("Logo: " + ex.Message);
                    LogoError?.Invoke(ex.Message);
                }
                // On failure the cache key is left alone, so every later pass tries the load again
                // while the overlay stays removed.
                return null;
            }
        }
        var img = _logoImage!;
        // Width is capped at two fifths of the output: with cw 1920 the cap is 768, so a 1000 px
        // wide image at height 200 reloads at 200*768/1000 = 153, made even to 152.
        if (img.Width > cw * 2 / 5)
        {
            int newHeight = Math.Max(16, height * (cw * 2 / 5) / img.Width) & ~1;
            key = (logo.Path, stamp, newHeight);
            if (!key.Equals(_logoImageKey))
            {
                _logoImage = LogoImage.Load(logo.Path, newHeight);
                _logoImageKey = key;
            }
            img = _logoImage!;
        }
        int inset = (int)(32 * s), top = (int)(28 * s);
        int x = logo.Position is LogoPosition.TopLeft or LogoPosition.BottomLeft ? inset : cw - inset - img.Width;
        int y = logo.Position is LogoPosition.TopLeft or LogoPosition.TopRight
            ? top : bottomLimit - img.Height;
        return (img, Math.Max(0, x) & ~1, Math.Max(0, y) & ~1);
    }

    private static Compositor.Overlay LogoLayer(Logo logo, LogoImage img, int x, int y)
    {
        // Percent to 0–255: 50 becomes 127.
        int baseOpacity = Math.Clamp(logo.Opacity, 0, 100) * 255 / 100;
        const long ShineEveryUs = 6_000_000;
        const long ShineSweepUs = 900_000;
        const long FadeInUs = 500_000;
        // Shine frames are built once per layer, so per-frame work is only a lookup.
        var shine = logo.Animation == LogoAnimation.Shine && !img.Animated ? ShineFrames(img) : null;
        return new Compositor.Overlay(img.Frames[0], img.Width, img.Height, x, y)
        {
            Animate = t =>
            {
                var frame = img.FrameAt(t);
                // t counts microseconds, as the constants measure it; opacity ramps up over the
                // first half second.
                double scale = Math.Min(1.0, t / (double)FadeInUs);
                switch (logo.Animation)
                {
                    case LogoAnimation.Pulse:
                        // Three-second cycle swinging opacity between 60 and 100 percent.
                        scale *= 0.8 + 0.2 * Math.Cos(2 * Math.PI * (t % 3_000_000) / 3_000_000.0);
                        break;
                    case LogoAnimation.FadeInOut:
                    {
                        double u = (t % 30_000_000) / 1_000_000.0;  // 0–20 shown, 20–21 out, 21–29 hidden, 29–30 in
                        scale *= u < 20 ? 1 : u < 21 ? (21 - u) : u < 29 ? 0 : u - 29;
                        break;
                    }
                    case LogoAnimation.Shine when shine is not null:
                    {
                        // Sweep starts 5.1 s into each 6 s cycle and fills its last 0.9 s; 0.45 s
                        // into the sweep picks frame 450000*27/900000 = 13.
                        long into = t % ShineEveryUs - 5_100_000;
                        if (into >= 0)
                            frame = shine[Math.Min(shine.Length - 1, (int)(into * shine.Length / ShineSweepUs))];
                        break;
                    }
                }
                // The animation only scales opacity and swaps the frame buffer.
                return (frame, (int)(baseOpacity * scale));
            }
        };
    }

    /// <summary>Bright band crossing the artwork on a diagonal, brightening each pixel
    /// no further than its alpha; 27 frames cover the 0.9 s sweep.</summary>
    private static byte[][] ShineFrames(LogoImage img)
    {
        var baseFrame = img.Frames[0];
        int w = img.Width, h = img.Height;
        // Band half-width: at least 12 px, else 12 percent of width plus height.
        double band = Math.Max(12, (w + h) * 0.12);
        var frames = new byte[27][];
        for (int f = 0; f < frames.Length; f++)
        {
            // Each frame starts from a copy, so the base frame stays unchanged.
            var px = (byte[])baseFrame.Clone();
            // Centre runs from -band to w+h+band, so the first and last frames have the band fully
            // off the image.
            double centre = -band + (w + h + 2 * band) * f / (frames.Length - 1.0);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int o = (y * w + x) * 4;
                    int a = px[o + 3];
                    if (a == 0) continue;
                    // Diagonal distance from the moving band.
                    double d = Math.Abs(x + y * 0.6 - centre) / band;
                    if (d >= 1) continue;
                    // Quadratic falloff: at d 0.5 and alpha 255 the add is 0.25*0.65*255 = 41.
                    int add = (int)((1 - d) * (1 - d) * 0.65 * a);
                    px[o] = (byte)Math.Min(a, px[o] + add);
                    px[o + 1] = (byte)Math.Min(a, px[o + 1] + add);
                    px[o + 2] = (byte)Math.Min(a, px[o + 2] + add);
                }
            frames[f] = px;
        }
        return frames;
    }

    /// <summary>
    /// Horizontally centred, and vertically 20 scaled px above centre, not above the top edge.
    /// </summary>
    private static Compositor.Overlay Centred(Art a, int cw, int ch, float s) =>
        new(a.Bgra, a.Width, a.Height, (cw - a.Width) / 2 & ~1, Math.Max(0, (ch - a.Height) / 2 - (int)(20 * s)) & ~1);

    /// <summary>Replace an overlay only when its key changed; a null key removes it.</summary>
    private void Update(Compositor c, int id, object? key, Func<Compositor.Overlay> render)
    {
        // Equals handles nulls on both sides, and tuples and records compare by value.
        if (Equals(key, _keys[id])) return;
        _keys[id] = key!;
        // render is called only for a non-null key, so the lambdas may assume their inputs are
        // present.
        c.SetOverlay(id, key is null ? null : render());
    }

    /// <summary>
    /// Caches used only inside RenderAll, which runs on one render loop at a time.
    /// </summary>
    private string? _clockShown;
    private Compositor? _keysFor;
    private Art? _lowerThirdArt, _verseBarArt;
    private object? _lowerThirdArtKey, _verseBarArtKey;
    private LogoImage? _logoImage;
    private (string Path, DateTime Stamp, int Height)? _logoImageKey;
    private string? _logoFailed;

    /// <summary>Preview helper: the same art the stream uses, rendered at 720p scale.</summary>
    public static Art PreviewLowerThird(LowerThird lt) => GraphicArt.LowerThird(lt, 1f, 1280);
}
