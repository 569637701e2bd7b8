/*
 * Builds each broadcast program frame as a Width×Height BGRA byte array on the CPU. SourcePicture
 * or CamerasPicture first lays out the inputs, Finish then draws the overlays and the fade to
 * black, and Transition blends two finished frames. Every placement goes through Cover (crop to
 * fill) or Fit (letterbox) into Scale, which reuses swscale contexts cached by source and
 * destination size. The overlay map is shared between SetOverlay and Finish under one lock. Every
 * path keeps the alpha byte at 255, which lets the blends treat the program as opaque.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace TvBroadcaster.Media.Video;

/// <summary>
/// The video mixer: places sources in the program frame (fit or cover), overlays images/text with
/// per-pixel alpha, and runs transitions between program frames. All on the CPU into a BGRA buffer.
/// </summary>
public sealed class Compositor : IDisposable
{
    /// <summary>
    /// Guards _overlays, so a SetOverlay call made while Finish is enumerating cannot change the
    /// collection mid-loop.
    /// </summary>
    private readonly object _overlayGate = new();
    /// <summary>
    /// SortedDictionary enumerates values in ascending key order, so an overlay with a higher id is
    /// drawn on top of one with a lower id.
    /// </summary>
    private readonly SortedDictionary<int, Overlay> _overlays = new(); // draw order
    /// <summary>
    /// Maps (source width, source height, destination width, destination height) to a native
    /// SwsContext pointer held as nint. Formats and flags are derived from these four sizes alone,
    /// so the key fully determines the context.
    /// </summary>
    private readonly Dictionary<(int, int, int, int), nint> _scalers = new();

    public int Width { get; }
    public int Height { get; }

    /// <param name="width">Program width; even.</param>
    public Compositor(int width, int height)
    {
        Ffmpeg.Init();
        // Clearing the low bit rounds an odd size down, for example 1081 → 1080, to match the even
        // geometry every placement uses.
        Width = width & ~1;
        Height = height & ~1;
    }

    /// <summary>
    /// A null overlay removes the id. Otherwise the overlay is added or replaces the existing one,
    /// and the change shows from the next Finish.
    /// </summary>
    public void SetOverlay(int id, Overlay? overlay)
    {
        lock (_overlayGate)
        {
            if (overlay is null)
                _overlays.Remove(id);
            else
                _overlays[id] = overlay;
        }
    }

    // -- composition --------------------------------------------------------------------------

    /// <param name="camera">Camera frame; may be null early at startup (black).</param>
    public byte[] Compose(VideoFrame? camera)
    {
        // With no source, SourcePicture lets the camera cover the whole frame, or leaves it black
        // when the camera is null.
        return Compose(camera, null, SourceLayout.Full);
    }

    // The source decides the composition, the way a switcher's keyer does: a screen/file source is
    // laid out alongside the persistent camera — alone, beside it, or as a picture-in-picture
    // corner — and a camera shot covers the whole program.
    public byte[] Compose(VideoFrame? camera, VideoFrame? source, SourceLayout layout)
    {
        // A fade level of 0 leaves the picture unfaded after the overlays are drawn.
        return Finish(SourcePicture(camera, source, layout), 0);
    }

    // The same for the camera sources: the whole frame given to the cameras, in a side-by-side row,
    // or the primary with a numbered corner inset.
    public byte[] ComposeCameras(IReadOnlyList<VideoFrame> cams, CameraArrangement arrangement)
    {
        // Only the PictureInPicture arrangement reads the corner and size, so camera insets here
        // always sit bottom right at 28 percent of the width.
        return Finish(CamerasPicture(cams,
            new CameraShot(arrangement, PipCorner.BottomRight, 28)), 0);
    }

    // The source picture without overlays and the fade to black.
    public byte[] SourcePicture(VideoFrame? camera, VideoFrame? source, SourceLayout layout)
    {
        // A fresh buffer on every call, four bytes per pixel. The caller keeps it, and Finish and
        // Transition later write into it in place.
        var dst = new byte[Width * Height * 4];
        // An opaque black background, so letterbox bars and any uncovered area are black with
        // alpha 255.
        Fill(dst, 0, 0, Width, Height, 0, 0, 0);
        if (source is null)
        {
            if (camera is not null)
                Cover(camera, dst, 0, 0, Width, Height);
            return dst;
        }

        switch (layout)
        {
            case SourceLayout.SideBySide:
                Fill(dst, 0, 0, Width, Height, 14, 12, 11);
                // Two 16:9 panes with equal margins. At 1920×1080: sm = 30, sw = Even(915) = 914,
                // sh = Even(514) = 514, and sy = Even(283) = 282. The source pane starts at x 30
                // and the camera pane at 30·2 + 914 = 974.
                int sm = Even(Width / 64), sw = Even((Width - 3 * sm) / 2), sh = Even(sw * 9 / 16);
                int sy = Even((Height - sh) / 2);
                Fit(source, dst, sm, sy, sw, sh);
                if (camera is not null)
                    Cover(camera, dst, sm * 2 + sw, sy, sw, sh);
                else
                    Fill(dst, sm * 2 + sw, sy, sw, sh, 30, 26, 23);
                break;
            case SourceLayout.CameraCorner:
                Fit(source, dst, 0, 0, Width, Height);
                if (camera is not null)
                {
                    // At 1920 wide: cw = Even(537) = 536, ch = Even(301) = 300, m = 56 and b = 2.
                    // The inset's top-left is (1328, 724), 56 px in from the bottom-right corner.
                    int cw = Even(Width * 28 / 100), ch = Even(cw * 9 / 16);
                    int m = Even(Width * 3 / 100), b = Math.Max(2, Even(Width / 640));
                    int bx = Width - m - cw, by = Height - m - ch;
                    // A light border sets the camera inset off the picture behind it.
                    Fill(dst, bx - b, by - b, cw + 2 * b, ch + 2 * b, 242, 244, 244);
                    Cover(camera, dst, bx, by, cw, ch);
                }

                break;
            default: // Full
                // The whole source fits the frame, with black bars from the background fill.
                Fit(source, dst, 0, 0, Width, Height);
                break;
        }

        return dst;
    }

    // The camera picture without overlays and the fade to black.
    public byte[] CamerasPicture(IReadOnlyList<VideoFrame> cams, CameraShot shot)
    {
        var arrangement = shot.Arrangement;
        // Zero or one camera, or the Single arrangement, reuses the full-frame camera path: the
        // first camera covers the frame, or the frame stays black when the list is empty.
        if (cams.Count <= 1 || arrangement == CameraArrangement.Single)
            return SourcePicture(cams.Count > 0 ? cams[0] : null, null, SourceLayout.Full);

        var dst = new byte[Width * Height * 4];
        Fill(dst, 0, 0, Width, Height, 14, 12, 11);
        // The gap between tiles is at least 2 px and is 6 px at 1920 wide.
        int gap = Math.Max(2, Even(Width / 320));
        int n = cams.Count;

        // Rounds position and size down to even before drawing. A null frame gets a flat
        // placeholder tile, so the tile's slot stays visible.
        void At(VideoFrame? f, int x, int y, int w, int h)
        {
            x = Even(x); y = Even(y); w = Even(w); h = Even(h);
            if (f is not null) Cover(f, dst, x, y, w, h);
            else Fill(dst, x, y, w, h, 38, 32, 27); // camera still attaching
        }

        switch (arrangement)
        {
            case CameraArrangement.SideBySide:
            {
                // Equal vertical slots across the full height. Three cameras at 1920 give slotW =
                // (1920 − 12) / 3 = 636, at x = 0, 642 and 1284.
                int slotW = (Width - gap * (n - 1)) / n;
                for (int i = 0; i < n; i++)
                    At(cams[i], i * (slotW + gap), 0, slotW, Height);
                break;
            }
            case CameraArrangement.PictureInPicture:
            {
                At(cams[0], 0, 0, Width, Height);
                // Later cameras inset inward from the corner, side by side.
                int pct = Math.Clamp(shot.PipPercent, 10, 50);
                int cw = Even(Width * pct / 100), chh = Even(cw * 9 / 16);
                int m = Even(Width * 3 / 100), b = Math.Max(2, Even(Width / 640));
                bool left = shot.Corner is PipCorner.TopLeft or PipCorner.BottomLeft;
                int y = shot.Corner is PipCorner.TopLeft or PipCorner.TopRight ? m : Height - m - chh;
                for (int i = 1; i < n; i++)
                {
                    // Each further camera moves one inset width plus half a margin inward from the
                    // chosen corner, so the insets form a row along the top or bottom edge.
                    int step = (i - 1) * (cw + m / 2);
                    int bx = left ? m + step : Width - m - cw - step;
                    // Stops at the first inset that would cross the margin. Cameras after that one
                    // are not drawn.
                    if (bx < m || bx + cw > Width - m)
                        break; // no room for more insets
                    Fill(dst, bx - b, y - b, cw + 2 * b, chh + 2 * b, 242, 244, 244);
                    At(cams[i], bx, y, cw, chh);
                }
                break;
            }
            default: // Grid
                // Two cameras use two full-height halves rather than a 2×2 grid.
                if (n == 2)
                {
                    // A 2x2 block clipped a face in half; two people read side by side.
                    int sw = (Width - gap) / 2;
                    At(cams[0], 0, 0, sw, Height);
                    At(cams[1], sw + gap, 0, sw, Height);
                }
                else if (n == 3)
                {
                    // A dialogue shot: the speaker takes the left two thirds, the rest stack right.
                    int bigW = Even((Width - gap) * 2 / 3), sideW = Width - bigW - gap;
                    // At 1920×1080 with a 6 px gap: bigW = 1276, sideW = 638 and topH = 537, so
                    // the two side tiles are each 537 high before the even rounding in At.
                    int topH = (Height - gap) / 2;
                    At(cams[0], 0, 0, bigW, Height);
                    At(cams[1], bigW + gap, 0, sideW, topH);
                    At(cams[2], bigW + gap, topH + gap, sideW, Height - topH - gap);
                }
                else
                {
                    // Four or more cameras fill a 2×2 grid in reading order. Cameras beyond the
                    // fourth are not drawn.
                    int sw = (Width - gap) / 2, sh = (Height - gap) / 2;
                    for (int i = 0; i < Math.Min(4, n); i++)
                        At(cams[i], (i % 2) * (sw + gap), (i / 2) * (sh + gap), sw, sh);
                }

                break;
        }

        return dst;
    }

    // The overlays and the fade to black, applied to a composed picture.
    public byte[] Finish(byte[] dst, int black)
    {
        // The lock is held for the whole overlay pass, so the set of overlays cannot change
        // partway through a frame.
        lock (_overlayGate)
        {
            // Overlays in id order, bottom to top. A crawl gets a scrolling window;
            // everything else blends in place.
            foreach (var o in _overlays.Values)
            {
                // A nonzero ViewWidth marks a crawl. Any other overlay is static or animated in
                // place.
                if (o.ViewWidth > 0)
                    BlendScrolling(o, dst);
                else
                    BlendLayer(o, dst);
            }
        }

        // The fade level runs from 0 to 255. At 255 or above the frame is solid black. Between 1
        // and 254, each colour byte is scaled by (256 − black) / 256, so black = 64 turns a byte
        // of 200 into 150.
        switch (black)
        { // Fade lift: blend toward black.
            case >= 255:
                for (int i = 0; i < dst.Length; i += 4)
                {
                    // Colour bytes are cleared while alpha is set back to 255, keeping the buffer
                    // opaque.
                    dst[i] = dst[i + 1] = dst[i + 2] = 0;
                    dst[i + 3] = 255;
                }

                break;
            case > 0:
                // With hasB false, the second span is never read, so an empty default span is
                // enough.
                Blend256(dst, default, false, 256 - black, dst); // In-place toward black.
                break;
        }

        return dst;
    }

    public byte[] Transition(byte[] from, byte[] to, double progress, TransitionKind kind)
    {
        // Clamping keeps every blend factor within 0..256, whatever progress value the caller
        // passes.
        progress = Math.Clamp(progress, 0, 1);
        switch (kind)
        {
            case TransitionKind.Mix:
                // The factor is progress·256, written into `to`. At progress 0 the result is
                // `from`, and at progress 1 it is exactly `to`, because (a·0 + b·256) >> 8 = b.
                Blend256(from, to, true, (int)(progress * 256), to);
                break;
            case TransitionKind.Dip: // Out to black, then up to the new program
                // The factor is |1 − 2p|·256. At p = 0.25, `from` is drawn at 128/256; at 0.5 the
                // frame is black; at 0.75, `to` is drawn at 128/256. The `to` buffer is read
                // before it is overwritten, so it can also be the output.
                Blend256(progress < 0.5 ? from : to, default, false,
                    (int)(Math.Abs(1 - progress * 2) * 256), to);
                break;
            case TransitionKind.Wipe:
            {
                // The feather width is at least 2 px, and 80 px at 1920 wide.
                int soft = Math.Max(2, Width / 24);
                // The edge moves from −soft at progress 0 to Width at progress 1. Columns left of
                // the edge keep `to`, columns [edge, moving) ramp between the frames, and columns
                // from moving on are copied from `from`. At p = 0.5, W = 1920 and soft = 80: edge
                // = 920 and moving = 1000.
                int edge = (int)(progress * (Width + soft)) - soft;
                int moving = Math.Clamp(edge + soft, 0, Width); // Feathered ramp [edge, moving)
                for (int y = 0; y < Height; y++)
                {
                    int row = y * Width * 4;
                    // Columns past the ramp are out of the wipe: one copy, no per-pixel lerps.
                    if (moving < Width)
                        Buffer.BlockCopy(from, row + moving * 4, to, row + moving * 4,
                            (Width - moving) * 4);
                    for (int x = Math.Max(0, edge); x < moving; x++)
                    {
                        // k falls from 256 at the edge toward 0 at the ramp's end, so the new
                        // picture fades out across the ramp. At x = edge + 40 with soft 80, k =
                        // 128, an even mix.
                        int k = 256 - (x - edge) * 256 / soft;
                        int p = row + x * 4;
                        to[p] = (byte)((from[p] * (256 - k) + to[p] * k) >> 8);
                        to[p + 1] = (byte)((from[p + 1] * (256 - k) + to[p + 1] * k) >> 8);
                        to[p + 2] = (byte)((from[p + 2] * (256 - k) + to[p + 2] * k) >> 8);
                    }
                }

                break;
            }
        }

        // Every kind writes its result into `to` and returns that same array.
        return to;
    }

    public unsafe void Dispose()
    {
        // Frees every cached native context. The cache is then empty, so a later Scale call would
        // create fresh contexts.
        foreach (var sws in _scalers.Values)
            ffmpeg.sws_freeContext((SwsContext*)sws);
        _scalers.Clear();
    }

    // -- placement & scaling --------------------------------------------------------------------

    private static int Even(int v)
    {
        // Clearing bit 0 rounds non-negative values down, and negative values toward negative
        // infinity: 7 → 6, −3 → −4.
        return v & ~1;
    }

    /// <summary>Fill writes opaque pixels — alpha is always 255 in the program buffer.</summary>
    private void Fill(byte[] dst, int x, int y, int w, int h, byte b, byte g, byte r)
    {
        // Moves the origin into the frame and trims width and height to what fits to the right and
        // below. A rectangle entirely outside the frame returns without writing.
        x = Math.Max(0, x);
        y = Math.Max(0, y);
        w = Math.Min(w, Width - x);
        h = Math.Min(h, Height - y);
        if (w <= 0 || h <= 0)
            return;
        // One packed little-endian word lays out in memory as B, G, R, then A = 255.
        uint px = 0xFF00_0000u | ((uint)r << 16) | ((uint)g << 8) | b;
        // One store per pixel (little-endian BGRA words): a fill is an int fill, so the runtime
        // can use wide stores.
        var words = MemoryMarshal.Cast<byte, uint>(dst.AsSpan());
        // Full-width rows are contiguous in the buffer, so the whole block is a single span fill.
        if (x == 0 && w == Width)
        {
            words.Slice(y * Width, h * Width).Fill(px);
            return;
        }

        for (int row = y; row < y + h; row++) words.Slice(row * Width + x, w).Fill(px);
    }

    /// <summary>
    /// Per-byte blend with an 8-bit factor (0-256): dst = (a*(256-k) + b*k)>>8 (A forced to 255) —
    /// or a*k>>8 alone when <paramref name="hasB"/> is false (fade to/from black). dst may alias a or b.
    /// Vectorised over the hardware width by widening the bytes to shorts, with a scalar tail that
    /// gives the same bytes.
    /// </summary>
    private static void Blend256(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, bool hasB, int k, Span<byte> dst)
    {
        // The vector loop covers whole vectors, and the scalar loop below finishes the remaining
        // bytes.
        int i = 0, n = dst.Length;
        // Only when the vector types are hardware-accelerated and the span holds a whole vector.
        if (Vector.IsHardwareAccelerated && n >= Vector<byte>.Count)
        {
            // Widening to ushort leaves room for the sum: the maximum a·(256 − k) + b·k is 255·256
            // = 65280, which fits in 16 bits.
            var inv = new Vector<ushort>((ushort)(256 - k)) ;
            var kv = new Vector<ushort>((ushort)k);
            var alphaFF = new Vector<uint>(0xFF00_0000u);
            for (; i <= n - Vector<byte>.Count; i += Vector<byte>.Count)
            {
                // Each byte vector splits into low and high halves of ushorts, so the multiplies
                // cannot overflow a byte.
                Vector.Widen(new Vector<byte>(a[i..]), out var aLo, out var aHi);
                Vector<ushort> lo, hi;
                if (hasB)
                {
                    Vector.Widen(new Vector<byte>(b[i..]), out var bLo, out var bHi);
                    lo = aLo * inv + bLo * kv;
                    hi = aHi * inv + bHi * kv;
                }
                else
                {
                    lo = aLo * kv;
                    hi = aHi * kv;
                }

                // The alpha bytes are forced to 255 through the uint view.
                var shifted = Vector.Narrow(Vector.ShiftRightLogical(lo, 8),
                    Vector.ShiftRightLogical(hi, 8));
                (Vector.AsVectorUInt32(shifted) | alphaFF).As<uint, byte>().CopyTo(dst[i..]);
            }
        }

        // Because Vector<byte>.Count is a multiple of 4, the tail still starts on a pixel
        // boundary, and (i & 3) == 3 picks out the alpha bytes. Example: a = 200, b = 100, k = 64
        // gives (200·192 + 100·64) >> 8 = 175.
        for (; i < n; i++)
            dst[i] = (i & 3) == 3 ? (byte)255
                : (byte)(hasB ? a[i] * (256 - k) + b[i] * k >> 8 : a[i] * k >> 8);
    }

    /// <summary>Cover: fill (x,y,w,h) with the source, cropping the overflow.</summary>
    private void Cover(VideoFrame src, byte[] dst, int x, int y, int w, int h)
    {
        // Compares the source and target aspect ratios to decide which source dimension to crop.
        double target = (double)w / h, s = (double)src.Width / src.Height;
        int sx = 0, sy = 0, sw = src.Width, sh = src.Height;
        if (s > target) // Too wide: crop the sides
        {
            // A 1920×1080 source covering a 640×480 target (ratio 1.333) keeps sw = 1440 and
            // starts at sx = 240, cutting 240 px from each side.
            sw = Even((int)(src.Height * target));
            sx = Even((src.Width - sw) / 2);
        }
        else if (s < target) // Too tall: crop the top/bottom
        {
            // A 1080×1920 source covering a 16:9 target keeps sh = Even(607) = 606 and starts at
            // sy = Even(657) = 656.
            sh = Even((int)(src.Width / target));
            sy = Even((src.Height - sh) / 2);
        }

        Scale(src, sx, sy, sw, sh, dst, x, y, w, h);
    }

    /// <summary>Fit: the whole source inside (x,y,w,h), letterboxed with what is already there.</summary>
    private void Fit(VideoFrame src, byte[] dst, int x, int y, int w, int h)
    {
        // The smaller ratio makes the whole source fit. A 640×480 source in 1920×1080 scales by
        // min(3, 2.25) = 2.25 to 1440×1080, centred 240 px from the left.
        double scale = Math.Min((double)w / src.Width, (double)h / src.Height);
        // At least 2 px in each dimension, so Scale does not reject a tiny result.
        var dw = Math.Max(2, Even((int)(src.Width * scale)));
        var dh = Math.Max(2, Even((int)(src.Height * scale)));
        Scale(src, 0, 0, src.Width, src.Height, dst, Even(x + (w - dw) / 2), Even(y + (h - dh) / 2),
            dw, dh);
    }

    // Size changes through a cached swscale context per geometry; the cover/fit crops and any
    // size change take the same path. Regions outside the program are skipped.
    private unsafe void Scale(VideoFrame src, int sx, int sy, int sw, int sh,
        byte[] dst, int dx, int dy, int dw, int dh)
    {
        // A crop or target smaller than 2 px, or a destination reaching outside the program, is
        // skipped, and nothing is drawn.
        if (sw < 2 || sh < 2 || dw < 2 || dh < 2 || dx < 0 || dy < 0 ||
            dx + dw > Width || dy + dh > Height)
            return;
        // Offsets are left out of the key because they are applied through the data pointers
        // below, so one context serves every position with the same sizes.
        var key = (sw, sh, dw, dh);
        nint sws;
        if (!_scalers.TryGetValue(key, out sws))
        {
            // Bounded so changing geometries can't grow the cache forever.
            if (_scalers.Count > 16)
            {
                foreach (var old in _scalers.Values)
                    ffmpeg.sws_freeContext((SwsContext*)old);
                _scalers.Clear();
            }

            // A pure upscale (neither dimension shrinks and at least one grows) uses
            // SWS_FAST_BILINEAR. Any downscale, mixed change or same-size copy uses SWS_BILINEAR.
            SwsContext* c = ffmpeg.sws_getContext(sw, sh, AVPixelFormat.AV_PIX_FMT_BGRA,
                dw, dh, AVPixelFormat.AV_PIX_FMT_BGRA,
                dw >= sw && dh >= sh && (dw > sw || dh > sh) ? ffmpeg.SWS_FAST_BILINEAR : ffmpeg.SWS_BILINEAR,
                null, null, null);
            sws = (nint)c;
            _scalers[key] = sws;
        }

        // Pins both managed arrays, so the raw pointers stay valid for the duration of sws_scale.
        fixed (byte* s = src.Bgra)
        fixed (byte* d = dst)
        {
            // The crop origin is applied by offsetting the source pointer. The stride stays the
            // full source row, so only the sw×sh sub-rectangle is read.
            var srcData = new[] { s + ((sy * src.Width + sx) * 4) };
            var srcLine = new[] { src.Width * 4 };
            // The destination pointer starts at the target's top-left pixel, with the program's
            // full row as the stride.
            var dstData = new[] { d + ((dy * Width + dx) * 4) };
            var dstLine = new[] { Width * 4 };
            // Converts the slice from row 0 to sh, which is the whole cropped source in one call.
            ffmpeg.sws_scale((SwsContext*)sws, srcData, srcLine, 0, sh, dstData, dstLine);
        }
    }

    // -- overlays -------------------------------------------------------------------------------

    /// <summary>
    /// A scroll window: <see cref="Overlay.ViewWidth"/> px of the strip visible at the overlay's
    /// origin, the image scrolling right to left at <see cref="Overlay.ScrollPxPerSec"/> and wrapping
    /// round the strip's width, clipped to the program.
    /// </summary>
    private void BlendScrolling(Overlay o, byte[] dst)
    {
        // Whole-pixel scroll phase on the compositor's clock, from when the overlay was created.
        int phase = (int)((Clock.NowUs - o.StartUs) * o.ScrollPxPerSec / 1_000_000 % o.Width);
        // Clips the visible window to the program. The window is ViewWidth wide, even though the
        // strip itself is o.Width wide.
        int x0 = Math.Max(0, o.X), x1 = Math.Min(Width, o.X + o.ViewWidth);
        int y0 = Math.Max(0, o.Y), y1 = Math.Min(Height, o.Y + o.Height);
        for (int y = y0; y < y1; y++)
        {
            int sy = y - o.Y;
            // The source column is the window offset plus the scroll phase, wrapped to the strip.
            // With a 1000 px strip at 120 px/s, after 2.5 s the phase is 300, so the window's
            // first column shows strip column 300.
            int spx = (x0 - o.X + phase) % o.Width;
            int dpx = (y * Width + x0) * 4;
            for (int x = x0; x < x1; x++)
            {
                int spx4 = (sy * o.Width + spx) * 4;
                // Advancing and wrapping by hand avoids a modulo per pixel. spx4 was already taken
                // from the current column.
                if (++spx == o.Width) spx = 0;
                int a = o.Bgra[spx4 + 3];
                if (a == 255) // The common case: opaque strip pixels copy straight in.
                {
                    dst[dpx] = o.Bgra[spx4];
                    dst[dpx + 1] = o.Bgra[spx4 + 1];
                    dst[dpx + 2] = o.Bgra[spx4 + 2];
                }
                else if (a != 0)
                {
                    // Premultiplied colour over an opaque pixel. With a = 128, colour 64 and
                    // destination 200: 64 + 200·127/255 = 163.
                    int inv = 255 - a;
                    dst[dpx] = (byte)(o.Bgra[spx4] + dst[dpx] * inv / 255);
                    dst[dpx + 1] = (byte)(o.Bgra[spx4 + 1] + dst[dpx + 1] * inv / 255);
                    dst[dpx + 2] = (byte)(o.Bgra[spx4 + 2] + dst[dpx + 2] * inv / 255);
                }

                // The destination pointer advances even for fully transparent pixels, so the write
                // position stays aligned with x.
                dpx += 4;
            }
        }
    }

    /// <summary>
    /// Alpha-blend a premultiplied BGRA overlay into the program buffer (which is opaque, so the
    /// result is opaque too). An animated overlay draws its current frame, scaled by the frame's
    /// opacity (see <see cref="BlendFaded"/>); a static or fully opaque frame takes the plain
    /// <see cref="Blend"/> path.
    /// </summary>
    private void BlendLayer(Overlay o, byte[] dst)
    {
        // Without an animation, the overlay's own Bgra is drawn at full strength.
        if (o.Animate is null)
        {
            Blend(o, dst);
            return;
        }

        // The callback is called once per composed frame with the microseconds since the overlay
        // was stamped, and returns that moment's frame and opacity.
        var (bgra, opacity) = o.Animate(Clock.NowUs - o.StartUs);
        // Zero or negative opacity draws nothing this frame.
        if (opacity <= 0)
            return;
        if (opacity >= 255)
        {
            // The copy made with `with` swaps in the animated frame and keeps the geometry and
            // start stamp, so the opaque path can reuse Blend.
            Blend(o with { Bgra = bgra }, dst);
            return;
        }

        // Any opacity between 1 and 254 takes the per-pixel scaled blend.
        BlendFaded(bgra, o, opacity, dst);
    }

    /// <summary>
    /// The faded blend: the frame's premultiplied colour × the opacity, composited over the program
    /// pixel by pixel. <c>dst = opacity*src + (1-opacity*alpha)*dst</c>.
    /// </summary>
    private void BlendFaded(byte[] src, Overlay o, int opacity, byte[] dst)
    {
        // Clips the overlay rectangle to the program. sp starts at the overlay column that lines
        // up with x0.
        int x0 = Math.Max(0, o.X), x1 = Math.Min(Width, o.X + o.Width);
        int y0 = Math.Max(0, o.Y), y1 = Math.Min(Height, o.Y + o.Height);
        for (int y = y0; y < y1; y++)
        {
            int sp = ((y - o.Y) * o.Width + (x0 - o.X)) * 4;
            int dp = (y * Width + x0) * 4;
            for (int x = x0; x < x1; x++, sp += 4, dp += 4)
            {
                // Scales the pixel's alpha by the opacity. Alpha 200 at opacity 128 becomes 100,
                // so 155/255 of the program shows through.
                int a = src[sp + 3] * opacity / 255;
                // A pixel whose scaled alpha is 0 leaves the program unchanged.
                if (a == 0)
                    continue;
                int inv = 255 - a;
                // Premultiplied colour scaled by the opacity, over the program weighted by what
                // the faded alpha leaves of it.
                dst[dp] = (byte)(src[sp] * opacity / 255 + dst[dp] * inv / 255);
                dst[dp + 1] = (byte)(src[sp + 1] * opacity / 255 + dst[dp + 1] * inv / 255);
                dst[dp + 2] = (byte)(src[sp + 2] * opacity / 255 + dst[dp + 2] * inv / 255);
            }
        }
    }

    /// <summary>
    /// Draws a static overlay, or an animated frame at full opacity, clipped to the program.
    /// </summary>
    private void Blend(Overlay o, byte[] dst)
    {
        int x0 = Math.Max(0, o.X), x1 = Math.Min(Width, o.X + o.Width);
        int y0 = Math.Max(0, o.Y), y1 = Math.Min(Height, o.Y + o.Height);
        for (int y = y0; y < y1; y++)
        {
            // Skips any part of the overlay that is clipped off at the top or left. An overlay at
            // X = −10 starts reading at its column 10 for program column 0.
            int sp = ((y - o.Y) * o.Width + (x0 - o.X)) * 4;
            int dp = (y * Width + x0) * 4;
            for (int x = x0; x < x1; x++, sp += 4, dp += 4)
            {
                // Only alpha decides the path: fully transparent pixels are skipped, opaque pixels
                // are copied, and the rest are blended.
                int a = o.Bgra[sp + 3];
                if (a == 0)
                    continue;
                if (a == 255) // Opaque pixel (the fill, bold lines): copy — an exact no-op blend.
                {
                    dst[dp] = o.Bgra[sp];
                    dst[dp + 1] = o.Bgra[sp + 1];
                    dst[dp + 2] = o.Bgra[sp + 2];
                    continue;
                }

                int inv = 255 - a;
                // Premultiplied over an opaque destination.
                dst[dp] = (byte)(o.Bgra[sp] + dst[dp] * inv / 255);
                dst[dp + 1] = (byte)(o.Bgra[sp + 1] + dst[dp + 1] * inv / 255);
                dst[dp + 2] = (byte)(o.Bgra[sp + 2] + dst[dp + 2] * inv / 255);
            }
        }
    }

    /// <summary>An image or text composited over the program: premultiplied BGRA with its geometry.</summary>
    /// <param name="ViewWidth">When nonzero this overlay SCROLLS: <c>Width</c> is then the source
    /// strip width (the strip wraps round seamlessly), <c>Height</c> its window height, and
    /// (<paramref name="X"/>, <paramref name="Y"/>) the window origin where only <c>ViewWidth</c>
    /// px are visible.</param>
    /// <param name="ScrollPxPerSec">Scroll speed in pixels per second. The scroll runs on the
    /// compositor's own clock from when the overlay is created and moves in whole pixels.</param>
    public sealed record Overlay(byte[] Bgra, int Width, int Height, int X, int Y, int ViewWidth = 0, int ScrollPxPerSec = 0)
    {
        // Stamped at creation: the scroll and animation clocks start when the overlay is made.
        internal long StartUs { get; init; } = Clock.NowUs;

        /// <summary>
        /// When set, the overlay animates: called with the microseconds since creation, it returns the
        /// frame to draw (<see cref="Width"/> × <see cref="Height"/> premultiplied BGRA) along with
        /// the frame's OPACITY in [0,255], which scales the frame straight into the blend.
        /// </summary>
        public Func<long, (byte[] Bgra, int Opacity)>? Animate { get; init; }
    }
}
