/*
 * Turns each on-air graphic into a transparent pixel image with Win2D. Every public method first
 * measures its text with Layout and derives the image size from those measurements, scaled by s
 * (and, for lower thirds, by the size preset). It then passes a drawing callback to Draw, which
 * renders it into a fresh target on the shared device and returns the bytes as an Art. Shadows are
 * always drawn through Shadow before the fills they sit under. The ticker methods share
 * TickerHeight and TickerLabelBodyWidth, so the chip and the band come out the same height and the
 * chip's fitting matches its size.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.UI;

namespace TvBroadcaster.App.Graphics;

// Draws the on-air graphics to pixels with Win2D, matching the browser's drawing
// (shared-devices/broadcast/graphic-art.js): the condensed-chip ticker label and band, four
// lower-third styles, the news piece with its mirrored side, scripture bar/card and the studio
// clock. Win2D's CanvasDevice is the shared GPU device.
public static class GraphicArt
{
    /// <summary>
    /// Fully transparent, so every new target starts empty around the drawn shapes.
    /// </summary>
    private static readonly Color Clear = Color.FromArgb(0, 0, 0, 0);
    private const string Ui = "Segoe UI";
    private const string Condensed = "Bahnschrift"; // the WinUI app font - condensed display mark

    /// <summary>
    /// One shared device means layouts, geometries, command lists and targets can all be used
    /// together in the same drawing session.
    /// </summary>
    private static CanvasDevice Dev => CanvasDevice.GetSharedDevice();
    /// <summary>
    /// Rounds up to an even integer of at least 2, because + binds tighter than &amp;. For example,
    /// 37.2 gives ceil 38, then 39 &amp; ~1 = 38; 37.0 gives 38 &amp; ~1 = 38; 0 gives 0 and is
    /// raised to 2.
    /// </summary>
    private static int Even(double v) => Math.Max(2, (int)Math.Ceiling(v) + 1 & ~1);

    private static Art Draw(double w, double h, Action<CanvasDrawingSession> draw)
    {
        // The pixel size is rounded up to even, so a callback that fills exactly w by h can leave
        // up to about one transparent column or row at the far edge.
        int iw = Even(w), ih = Even(h);
        // At 96 DPI one device-independent unit is one pixel, so every coordinate the callbacks
        // use is in pixels.
        using var target = new CanvasRenderTarget(Dev, iw, ih, 96f);
        using (var ds = target.CreateDrawingSession())
        {
            ds.Clear(Clear);
            ds.Antialiasing = CanvasAntialiasing.Antialiased;
            ds.TextAntialiasing = CanvasTextAntialiasing.Grayscale;
            // The callback runs inside the session, so the session is closed before the bytes are
            // read back.
            draw(ds);
        }
        return new Art(target.GetPixelBytes(), iw, ih);
    }

    private static CanvasTextLayout Layout(string text, float size, double maxW, bool bold = true,
        string family = Ui, bool condensed = false, CanvasHorizontalAlignment align = CanvasHorizontalAlignment.Left,
        float spacing = 0, float lineSpacing = 1.1f)
    {
        var f = new CanvasTextFormat
        {
            FontFamily = family, FontSize = Math.Max(1, size),
            FontWeight = bold ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Normal,
            // A condensed display face for the name chips and tabs (the ratings-bar look).
            FontStretch = condensed ? Windows.UI.Text.FontStretch.Condensed : Windows.UI.Text.FontStretch.Normal,
            WordWrapping = CanvasWordWrapping.Wrap, HorizontalAlignment = align,
            // Line heights proportional to the font size, as the drawings assume.
            LineSpacingMode = CanvasLineSpacingMode.Proportional, LineSpacing = lineSpacing
        };
        // An empty string becomes a space so the layout still has one line's height. The height
        // limit is effectively unbounded, so only maxW (at least 1) makes text wrap.
        var l = new CanvasTextLayout(Dev, text.Length == 0 ? " " : text, f,
            (float)Math.Max(1, maxW), 100000f);
        // Adds trailing space after every character. Empty text has length 0, so this does nothing
        // there.
        if (spacing != 0) l.SetCharacterSpacing(0, text.Length, 0f, spacing, 0f);
        return l;
    }

    /// <summary>
    /// LayoutBounds includes the proportional line spacing, so W and H measure the line boxes the
    /// drawings are sized from, not the ink.
    /// </summary>
    private static float W(CanvasTextLayout l) => (float)l.LayoutBounds.Width;
    private static float H(CanvasTextLayout l) => (float)l.LayoutBounds.Height;

    /// <summary>
    /// A vertical gradient from y0 to y1 in whatever transform the drawing session has when the
    /// brush is used.
    /// </summary>
    private static CanvasLinearGradientBrush Gradient(ICanvasResourceCreator rc, Color top, Color bottom,
        float y0, float y1) => new(rc, top, bottom) { StartPoint = new(0, y0), EndPoint = new(0, y1) };

    private static CanvasGeometry Poly(ICanvasResourceCreator rc, params System.Numerics.Vector2[] pts)
        => CanvasGeometry.CreatePolygon(rc, pts);

    // One CSS drop shadow: capture the shape into a command list behind a shadow effect.
    private static void Shadow(CanvasDrawingSession ds, float blur, float dx, float dy, Color colour,
        Action<CanvasDrawingSession> shape)
    {
        using var list = new CanvasCommandList(Dev);
        // Only the shape's alpha feeds the shadow, so callers draw it in opaque black whatever its
        // final colour.
        using (var inner = list.CreateDrawingSession()) shape(inner);
        using var sh = new ShadowEffect { Source = list, BlurAmount = blur, ShadowColor = colour };
        // Drawing the effect under the session's current transform lets the shadow follow a
        // mirrored piece.
        ds.DrawImage(sh, dx, dy);
    }

    // Transparent margin the news piece's drop filter needs (0 for the other styles).
    public static int Inset(LowerThird lt, float s)
        => lt.Style == LowerThirdStyle.News ? (int)Math.Ceiling(12 * s * Palette.Scale(lt.Size)) : 0;

    // Raster of a lower third exactly as the HTML draws it (graphic-art.js lowerThirdArt)
    public static Art LowerThird(LowerThird lt, float s, int canvasW)
    {
        // k combines the frame scale with the size preset, and every length in the three inline
        // styles is a multiple of it.
        var k = s * Palette.Scale(lt.Size);
        // Caps the text wrap width, not the image width: 75% of the canvas for Large, 62%
        // otherwise.
        double maxW = canvasW * (lt.Size == LowerThirdSize.Large ? 0.75 : 0.62);
        // A blank name still yields a space, so the name row keeps its height. A null or blank
        // title becomes empty, and every style then skips its title row.
        var name = string.IsNullOrWhiteSpace(lt.Name) ? " " : lt.Name.Trim();
        var title = lt.Title?.Trim() ?? "";
        var accentLight = Palette.Light(lt.Accent);
        switch (lt.Style)
        {
            case LowerThirdStyle.News:
                return News(name, title, lt, k, maxW);
            case LowerThirdStyle.Gold:
            {
                var nl = Layout(name, 34 * k, maxW);
                var tl = title.Length > 0 ? Layout(title, 23 * k, maxW, false) : null;
                float padX = 18 * k, padY = 9 * k;
                // Name and title blocks each take their own width, and the image takes the wider
                // one. For example, a 200-pixel name at k = 1 gives nW = 236.
                float nW = W(nl) + 2 * padX, tW = tl != null ? W(tl) + 2 * padX : 0;
                float nH = H(nl) + 2 * padY, tH = tl != null ? H(tl) + 2 * padY : 0;
                return Draw(Math.Max(nW, tW), nH + tH, ds =>
                {
                    ds.FillRectangle(0, 0, nW, nH, accentLight);
                    ds.DrawTextLayout(nl, padX, padY, Palette.OnAccent(lt.Accent));
                    if (tl != null)
                    {
                        ds.FillRectangle(0, nH, tW, tH, Palette.Panel);
                        ds.DrawTextLayout(tl, padX, nH + padY, Palette.TitleText);
                    }
                });
            }
            case LowerThirdStyle.Minimal:
            {
                // Borderless: the text over a soft black drop shadow of the same text.
                var nl = Layout(name, 38 * k, maxW);
                var tl = title.Length > 0 ? Layout(title, 25 * k, maxW, false) : null;
                float pad = 10 * k;
                float cw = Math.Max(W(nl), tl != null ? W(tl) : 0) + 2 * pad;
                float h = H(nl) + (tl != null ? H(tl) : 0) + 2 * pad + 4 * k;
                // One routine draws both the shadow pass and the visible pass, so the two passes
                // land at identical positions.
                void Text(CanvasDrawingSession d, Color n, Color t)
                {
                    d.DrawTextLayout(nl, pad, pad, n);
                    if (tl != null) d.DrawTextLayout(tl, pad, pad + H(nl) + 4 * k, t);
                }
                return Draw(cw, h, ds =>
                {
                    var black = Color.FromArgb(255, 0, 0, 0);
                    // The shadow falls 2k lower than the text and is blurred by 3k. The visible
                    // text is drawn over it afterwards.
                    Shadow(ds, 3 * k, 0, 2 * k, Color.FromArgb(220, 0, 0, 0), d => Text(d, black, black));
                    Text(ds, Palette.Text, accentLight);
                });
            }
            default: // Panel card
            {
                var nl = Layout(name, 32 * k, maxW);
                var tl = title.Length > 0 ? Layout(title, 23 * k, maxW, false) : null;
                // The text's left padding includes the 6k accent stripe plus a 20k gap. The right
                // side gets a flat 24k.
                float accent = 6 * k, padL = accent + 20 * k, pad = 14 * k;
                float w = Math.Max(W(nl), tl != null ? W(tl) : 0) + padL + 24 * k;
                float h = H(nl) + (tl != null ? H(tl) + 4 * k : 0) + 2 * pad;
                return Draw(w, h, ds =>
                {
                    ds.FillRoundedRectangle(0, 0, w, h, 10 * k, 10 * k, Palette.Panel);
                    // The accent stripe stops 10k short of the top and bottom, the corner radius,
                    // so it stays inside the rounded corners.
                    ds.FillRectangle(0, 10 * k, accent, h - 20 * k, accentLight);
                    ds.DrawTextLayout(nl, padL, pad, Palette.Text);
                    if (tl != null) ds.DrawTextLayout(tl, padL, pad + H(nl) + 4 * k, accentLight);
                });
            }
        }
    }

    // The news piece (a condensed name, its role on a slanted navy tab) on a transparent canvas
    // with the broadcast drop filter (a flat black silhouette below, blur 5). A Right piece
    // mirrors the whole piece (scaleX(-1)), so a right-hand presenter's copy matches its frame.
    private static Art News(string name, string title, LowerThird lt, float k, double maxW)
    {
        // The name is upper-cased and drawn condensed with 1.1k letter spacing, and its width sets
        // the name tab's width.
        var nl = Layout(name.ToUpperInvariant(), 36 * k, maxW, true, Condensed, condensed: true,
            spacing: 1.1f * k);
        var tl = title.Length > 0 ? Layout(title, 24 * k, maxW, false) : null;
        // A 12k margin on every side leaves room for the 5k blur and 3k drop of the shadow.
        float inset = (float)Math.Ceiling(12 * k);
        float stripe = 9 * k, barGap = 4 * k;
        float padX = 22 * k;
        // The tab heights add 22k and 18k to the text heights. Text is later placed at half of
        // each (11k, 9k) so it sits vertically centred.
        float nameH = H(nl) + 22 * k;
        float titleH = tl != null ? H(tl) + 18 * k : 0;
        float slant = nameH * 0.42f;       // the fixed tab lean (.lt-name's clip-path in the HTML)
        // Scaling the lean by the height ratio keeps both sloped edges at the same angle. For
        // example, nameH 60 gives slant 25.2, and titleH 40 gives titleSlant 16.8, both 0.42 of
        // their heights.
        float titleSlant = slant * (titleH / nameH); // the tab shares the lean - parallel edges
        float bodyX = stripe + barGap;
        float nameW = W(nl) + 2 * padX + slant;
        // The title tab is never narrower than 55% of the name tab.
        float titleW = tl != null ? Math.Max(W(tl) + 2 * padX + titleSlant, nameW * 0.55f) : 0;
        float contentW = bodyX + Math.Max(nameW, titleW);
        float contentH = nameH + titleH;
        bool mirror = lt.Position == LowerThirdPosition.Right;
        var light = Palette.Light(lt.Accent);
        var deep = Palette.Deep(lt.Accent);
        // The text is drawn unmirrored, so its x is computed directly. In a mirrored piece the
        // text ends padX inside the flipped body edge; otherwise it starts padX past the stripe
        // and gap.
        float TextX(float w) => inset + (mirror ? contentW - bodyX - padX - w : bodyX + padX);
        return Draw(contentW + 2 * inset, contentH + 2 * inset, ds =>
        {
            var piece = System.Numerics.Matrix3x2.CreateTranslation(inset, inset);
            // Matrix3x2 products apply left to right: the piece is flipped about its own centre
            // first, then moved in by the inset.
            if (mirror) piece = System.Numerics.Matrix3x2.CreateScale(-1, 1, new(contentW / 2, 0)) * piece;
            ds.Transform = piece;
            // The paths are in piece coordinates, so the transform positions and mirrors them
            // along with the stripe.
            using var namePath = Poly(ds, new(bodyX, 0), new(bodyX + nameW, 0), new(bodyX + nameW - slant, nameH), new(bodyX, nameH));
            using var titlePath = tl != null ? Poly(ds, new(bodyX, nameH), new(bodyX + titleW, nameH),
                new(bodyX + titleW - titleSlant, contentH), new(bodyX, contentH)) : null;
            // The drop filter (blur 5, dy 3, translucent black) under the stripe and both tabs.
            var black = Color.FromArgb(255, 0, 0, 0);
            Shadow(ds, 5 * k, 0, 3 * k, Color.FromArgb(150, 0, 0, 0),
                d => { d.FillRectangle(0, 0, stripe, contentH, black); d.FillGeometry(namePath, black); if (titlePath != null) d.FillGeometry(titlePath, black); });
            using (var g = Gradient(ds, light, deep, 0, contentH))
                ds.FillRectangle(0, 0, stripe, contentH, g);
            using (var g = Gradient(ds, light, deep, 0, nameH)) ds.FillGeometry(namePath, g);
            // The sheen rectangle covers the top 48% of the tab's bounding box. The layer clips
            // off the part beyond the slanted edge.
            using (ds.CreateLayer(1f, namePath)) // the white sheen, clipped to the banner
            using (var g = Gradient(ds, Color.FromArgb(70, 255, 255, 255), Color.FromArgb(8, 255, 255, 255), 0, nameH * 0.48f))
                ds.FillRectangle(bodyX, 0, nameW, nameH * 0.48f, g);
            if (titlePath != null)
            {
                using (var g = Gradient(ds, Palette.NavyTop, Palette.NavyBottom, nameH, contentH)) ds.FillGeometry(titlePath, g);
                // A translucent white rule at least one pixel thick runs along the title tab's
                // top, stopping 0.5k short of its corner.
                ds.FillRectangle(bodyX, nameH, titleW - 0.5f * k, Math.Max(1, 1.5f * k), Color.FromArgb(90, 255, 255, 255));
            }
            // The transform is reset before the text so glyphs are never reversed.
            ds.Transform = System.Numerics.Matrix3x2.Identity;
            ds.DrawTextLayout(nl, TextX(W(nl)), inset + 11 * k, Palette.OnAccent(lt.Accent));
            if (tl != null) ds.DrawTextLayout(tl, TextX(W(tl)), inset + nameH + 9 * k, Palette.TitleText);
        });
    }

    // ── the ratings-bar treatment: a chip at the bar's left corner + the band ──

    public static int TickerHeight(float s) => (int)(52 * s) & ~1;

    /// <summary>
    /// How far the chip's bottom edge falls short of its top edge, which makes its right side
    /// slope.
    /// </summary>
    private static float TickerSlant(float s) => 22 * s;

    // The ticker's label: a hard-left, sloped-right chip filling the bar height
    // (graphic-art.js tickerLabelArt). Its body width is measured from the label text at its
    // letter spacing; an empty label collapses the chip away.
    private static CanvasTextLayout TickerLabelLayout(string text, float s) =>
        // Bahnschrift Condensed, not Impact (which Windows does not ship): the same face
        // the WinUI app uses for the chip mark.
        Layout(text, 26 * s, 100000, true, Condensed, condensed: true, spacing: 1.6f * s);

    /// <summary>
    /// The width is the label's measured width plus 48s (24s padding each side), at least 150s, at
    /// most 40% of the canvas, and rounded down to even. For example, s = 1 with 300-pixel text on
    /// a 1920 canvas gives 348.
    /// </summary>
    public static int TickerLabelBodyWidth(Ticker t, float s, int canvasW)
    {
        if (string.IsNullOrWhiteSpace(t.Label)) return 0;
        return (int)Math.Min(Math.Max(W(TickerLabelLayout(t.Label.Trim().ToUpperInvariant(), s)) + 48 * s, 150 * s),
                             canvasW * 0.4f) & ~1;
    }

    public static Art TickerLabel(Ticker t, float s, int canvasW)
    {
        int h = TickerHeight(s);
        float body = TickerLabelBodyWidth(t, s, canvasW);
        float slant = TickerSlant(s), pad = 24 * s;
        var light = Palette.Light(t.LabelColour);
        var deep = Palette.Deep(t.LabelColour);

        // Fit the name to the chip body like the band builder (banner-art.js label.js): step
        // characters off until it fits inside the parallelogram - the measured width counts the
        // language's own kerning and non-ASCII glyphs.
        string name = t.Label.Trim().ToUpperInvariant();
        var l = TickerLabelLayout(name, s);
        // The text may extend half the slant into the sloped edge. Each pass drops two characters
        // and adds an ellipsis, so after the first pass it nets one character shorter. Trimming
        // stops once one character is left.
        while (name.Length > 1 && W(l) > body - 2 * pad + slant / 2)
        {
            name = name[..^2].TrimEnd() + "…";
            l = TickerLabelLayout(name, s);
        }

        // The extra 10s on the right leaves room for the chip's sideways shadow, which is offset
        // 3s right with a 4s blur.
        return Draw(body + slant + 10 * s, h, ds =>
        {
            // The top edge runs body plus slant wide and the bottom edge body wide. With an empty
            // label body is 0, and only a thin sloped sliver remains.
            using var shape = Poly(ds, new(0, 0), new(body + slant, 0), new(body, h), new(0, h));
            // The drop filter blurs the silhouette before the gradient is applied (one CSS chain).
            Shadow(ds, 4 * s, 3 * s, 0, Color.FromArgb(160, 0, 0, 0), d => d.FillGeometry(shape, Color.FromArgb(255, 0, 0, 0)));
            using (var g = Gradient(ds, light, deep, 0, h)) ds.FillGeometry(shape, g);
            using (ds.CreateLayer(1f, shape)) // the top gloss, clipped to the chip
            using (var g = Gradient(ds, Color.FromArgb(80, 255, 255, 255), Color.FromArgb(8, 255, 255, 255), 0, h * 0.48f))
                ds.FillRectangle(0, 0, body + slant, h * 0.48f, g);
            ds.DrawTextLayout(l, pad, (h - H(l)) / 2, Palette.OnAccent(t.LabelColour));
        });
    }

    // The ticker band: the full-width bar the chip sits over, with its top rule, the message
    // on one line and the dot at its end.
    public static Art TickerBand(Ticker t, float s, int viewW)
    {
        int h = TickerHeight(s);
        var (top, bottom, textColour) = Palette.Bar(t.Bar);
        // Line breaks become spaces and wrapping is switched off below, so the message is always a
        // single line.
        string message = t.Text.Replace('\n', ' ').Replace('\r', ' ').Trim();
        // Shaped once here, not on every frame.
        var l = Layout(message, 25 * s, 1_000_000, false);
        l.WordWrapping = CanvasWordWrapping.NoWrap;
        float gap = 120 * s;
        // The band is the text width plus a 120s gap, but never narrower than the view.
        int w = Math.Max((int)Math.Ceiling(W(l) + gap), viewW);
        return Draw(w, h, ds =>
        {
            using (var g = Gradient(ds, top, bottom, 0, h)) ds.FillRectangle(0, 0, w, h, g);
            ds.FillRectangle(0, 0, w, 3 * s, Palette.Light(t.LabelColour));
            // Half the gap is left of the text. The 1.5s nudge down offsets the 3s top rule.
            ds.DrawTextLayout(l, gap / 2, (h - H(l)) / 2 + 1.5f * s, textColour);
            // The dot sits in the trailing gap, a quarter-gap from the right end.
            ds.FillCircle(w - gap / 4, h / 2 + 1.5f * s, 4 * s, Palette.Light(t.LabelColour)); // the fixed breaking-news dot
        });
    }

    // Raster of a scripture reference bar pinned to the visible bottom (verse-art.js)
    public static Art VerseBar(Verse v, float s, int canvasW)
    {
        // The bar is 48s narrower than the canvas, and both texts wrap inside its padding.
        float w = canvasW - 48 * s, pad = 18 * s;
        var tl = Layout(v.Text, 26 * s, w - 2 * pad, false);
        var rl = Layout(v.Reference, 20 * s, w - 2 * pad);
        float h = H(tl) + H(rl) + 6 * s + 2 * pad;
        return Draw(w, h, ds =>
        {
            ds.FillRoundedRectangle(0, 0, w, h, 10 * s, 10 * s, Palette.CardPanel);
            ds.DrawTextLayout(tl, pad, pad, Palette.Text);
            ds.DrawTextLayout(rl, pad, pad + H(tl) + 6 * s, Palette.Gold);
        });
    }

    // Raster of a centred scripture verse card (verse-art.js)
    public static Art Card(string? text, string? reference, float s, int canvasW, int canvasH)
    {
        float cap = canvasW * 0.82f, pad = 34 * s, inner = cap - 2 * pad;
        // With no reference, the text starts larger (38s instead of 34s).
        float textSize = (reference is null ? 38 : 34) * s;
        var tl = Layout(text!, textSize, inner, true, Ui, false, CanvasHorizontalAlignment.Center, spacing: 0, lineSpacing: 1.15f);
        // The text shrinks by 10% while it is taller than 62% of the canvas. Because the test
        // comes before each shrink, it can end just under 18s. For example, at s = 1: 38, 34.2,
        // 30.78, 27.7, 24.93, 22.44, 20.19, 18.17, then 16.36, where it stops.
        while (H(tl) > canvasH * 0.62f && textSize > 18 * s)
        {
            textSize *= 0.9f;
            tl = Layout(text!, textSize, inner, true, Ui, false, CanvasHorizontalAlignment.Center, 0, 1.15f);
        }
        var rl = reference is not null ? Layout(reference, 24 * s, inner, true, Ui, false, CanvasHorizontalAlignment.Center) : null;
        float textW = Math.Max(W(tl), rl != null ? W(rl) : 0);
        // The card shrinks to the wider text plus padding, up to 82% of the canvas width.
        float w = Math.Min(cap, textW + 2 * pad);
        float h = H(tl) + (rl != null ? H(rl) + 14 * s : 0) + 2 * pad;
        return Draw(w, h, ds =>
        {
            ds.FillRoundedRectangle(0, 0, w, h, 18 * s, 18 * s, Palette.CardPanel);
            // Both layouts are inner wide and centred, so this offset puts their centre on the
            // card's centre. It goes negative when the card is narrower than inner.
            float x = (w - inner) / 2;
            ds.DrawTextLayout(tl, x, pad, Palette.Text);
            if (rl != null) ds.DrawTextLayout(rl, x, pad + H(tl) + 14 * s, Palette.Gold);
        });
    }

    // The studio clock pill (the graphics host's clock, on air)
    public static Art Clock(string time, float s)
    {
        // The huge wrap width keeps the time on one line. The pill's height is fixed and its width
        // follows the text.
        var l = Layout(time, 26 * s, 100_000);
        float padX = 16 * s, h = 46 * s, w = W(l) + 2 * padX;
        return Draw(w, h, ds =>
        {
            ds.FillRoundedRectangle(0, 0, w, h, 10 * s, 10 * s, Palette.CardPanel);
            ds.DrawTextLayout(l, padX, (h - H(l)) / 2, Palette.Text);
        });
    }

}
