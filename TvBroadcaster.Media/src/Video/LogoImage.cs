/*
 * Decodes a logo file with libavcodec into one or more BGRA frames, scaled to a requested height
 * with the aspect kept and alpha premultiplied. Load reads and decodes packets and passes each
 * frame to the local Emit. Emit scales the frame, premultiplies it, and records its cumulative end
 * time. FrameAt binary-searches those end times to pick the frame for an elapsed time, looping the
 * animation. Decoding stops early at a frame-count or byte cap.
 */
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;
using static FFmpeg.AutoGen.AVMediaType;
using static FFmpeg.AutoGen.AVPixelFormat;

namespace TvBroadcaster.Media.Video;

// There's no image library here and we're not adding one for this; libavcodec already decodes
// every format we care about.
public sealed unsafe class LogoImage
{
    public int Width { get; }
    public int Height { get; }
    public IReadOnlyList<byte[]> Frames { get; }
    /// <summary>
    /// These are cumulative end times in microseconds. Each duration is over 10,000, so the list
    /// strictly increases.
    /// </summary>
    public IReadOnlyList<long> FrameEndsUs { get; }

    /// <summary>GIFs and APNGs decode as frame strips; the mixer loops them.</summary>
    public bool Animated => Frames.Count > 1;
    public long LoopUs => FrameEndsUs[^1];

    LogoImage(int w, int h, List<byte[]> frames, List<long> ends)
    { Width = w; Height = h; Frames = frames; FrameEndsUs = ends; }

    public byte[] FrameAt(long elapsedUs)
    {
        if (Frames.Count == 1) return Frames[0];
        // The double modulo keeps negative times in range: with LoopUs 300,000, an elapsed time of
        // -50,000 maps to 250,000.
        var t = ((elapsedUs % LoopUs) + LoopUs) % LoopUs;
        int lo = 0, hi = FrameEndsUs.Count - 1;
        // This finds the first frame whose end is after t. With ends 100000, 200000, 300000, both
        // t=150000 and t=100000 give frame 1.
        while (lo < hi) { int mid = (lo + hi) / 2; if (FrameEndsUs[mid] > t) hi = mid; else lo = mid + 1; }
        return Frames[lo];
    }

    // The two caps matter: every decoded frame is a full BGRA picture, so a long animated GIF
    // that is small on disk can grow huge in memory.
    const int MaxFrames = 300;           // more frames than you could see in a slate
    /// <summary>
    /// Both caps are checked only after a frame is added, so the byte cap can be passed by one
    /// frame. At 1920x1080, each frame is 8,294,400 bytes, and the 21st frame is the one that
    /// crosses it.
    /// </summary>
    const long MaxBytes = 160L << 20;    // and a ceiling underneath that, whichever bites first

    public static LogoImage Load(string path, int height)
    {
        Ffmpeg.Init();
        AVFormatContext* fmt = null;
        AVCodecContext* dec = null;
        SwsContext* sws = null;
        var pkt = av_packet_alloc();
        var frame = av_frame_alloc();
        var frames = new List<byte[]>();
        var ends = new List<long>();
        // The height is at least 2. The width is fixed from the first decoded frame and used for
        // every later frame.
        int outW = 0, outH = Math.Max(2, height);
        long total = 0, bytes = 0;
        try
        {
            Ffmpeg.Check(avformat_open_input(&fmt, path, null, null), "open logo");
            avformat_find_stream_info(fmt, null);
            int si = Ffmpeg.Check(av_find_best_stream(fmt, AVMEDIA_TYPE_VIDEO, -1, -1, null, 0), "logo picture");
            var st = fmt->streams[si];
            var codec = avcodec_find_decoder(st->codecpar->codec_id);
            if (codec == null) throw new InvalidOperationException("This picture format isn't supported. Use PNG, JPG or GIF.");
            dec = avcodec_alloc_context3(codec);
            Ffmpeg.Check(avcodec_parameters_to_context(dec, st->codecpar), "logo decoder");
            Ffmpeg.Check(avcodec_open2(dec, codec, null), "logo decoder");

            var tb = st->time_base;

            void Emit(AVFrame* f)
            {
                // The aspect comes from the first frame: a 400x100 source at height 60 gives width
                // 240.
                if (outW == 0) outW = Math.Max(2, (int)Math.Round((double)f->width * outH / Math.Max(1, f->height)));
                sws = sws_getCachedContext(sws, f->width, f->height, (AVPixelFormat)f->format,
                    outW, outH, AV_PIX_FMT_BGRA, SWS_BICUBIC | SWS_FULL_CHR_H_INP | SWS_ACCURATE_RND, null, null, null);
                var pic = new byte[outW * outH * 4];
                fixed (byte* pp = pic)
                {
                    byte*[] d = { pp }; int[] s = { outW * 4 };
                    sws_scale(sws, f->data, f->linesize, 0, f->height, d, s);
                }
                // Straight alpha → premultiplied, so the compositor can mix every video frame the
                // same way. JPEG has no alpha channel and GIF only the one transparent colour.
                var pixDesc = av_pix_fmt_desc_get((AVPixelFormat)f->format);
                // PAL8 frames carry alpha in their palette entries, which is how a GIF's
                // transparent colour comes through.
                bool hasAlpha = (pixDesc->flags & AV_PIX_FMT_FLAG_ALPHA) != 0 || f->format == (int)AV_PIX_FMT_PAL8;
                for (int i = 0; i < pic.Length; i += 4)
                {
                    int a = hasAlpha ? pic[i + 3] : 255;
                    pic[i + 3] = (byte)a;
                    // Integer division rounds down: a channel value of 200 at alpha 128 becomes
                    // 100. Opaque pixels are left untouched.
                    if (a != 255) { pic[i] = (byte)(pic[i] * a / 255); pic[i + 1] = (byte)(pic[i + 1] * a / 255); pic[i + 2] = (byte)(pic[i + 2] * a / 255); }
                }
                // The frame duration is rescaled from the stream time base to microseconds. A
                // missing duration counts as 100 ms.
                long dur = f->duration > 0 ? av_rescale_q(f->duration, tb, new AVRational { num = 1, den = 1_000_000 }) : 100_000;
                if (dur <= 10_000) dur = 100_000;   // near-zero GIF delays play at 10 fps
                total += dur;
                frames.Add(pic); ends.Add(total);
                bytes += pic.Length;
            }
            // This is checked before every read and every receive, so decoding stops as soon as a
            // cap is reached.
            bool Full() => frames.Count >= MaxFrames || bytes >= MaxBytes;

            while (!Full() && av_read_frame(fmt, pkt) >= 0)
            {
                if (pkt->stream_index == si && avcodec_send_packet(dec, pkt) >= 0)
                    while (!Full() && avcodec_receive_frame(dec, frame) >= 0) { Emit(frame); av_frame_unref(frame); }
                av_packet_unref(pkt);
            }
            // A null packet flushes the decoder so frames it held back still come out.
            avcodec_send_packet(dec, null);
            while (!Full() && avcodec_receive_frame(dec, frame) >= 0) { Emit(frame); av_frame_unref(frame); }
            if (frames.Count == 0) throw new InvalidOperationException("Couldn't read a picture from this file.");
            return new LogoImage(outW, outH, frames, ends);
        }
        finally
        {
            // This runs on every exit, including the throws above. The null checks cover a failure
            // before the decoder or input was opened.
            av_frame_free(&frame); av_packet_free(&pkt);
            if (sws != null) sws_freeContext(sws);
            if (dec != null) avcodec_free_context(&dec);
            if (fmt != null) avformat_close_input(&fmt);
        }
    }
}
