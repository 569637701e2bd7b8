/*
 * Wraps an FFmpeg H.264 encoder for the RTMP publisher. The constructor tries encoder names in
 * order until one opens. Open builds a constant-bitrate context with no B-frames, plus one
 * reusable frame and packet. Encode converts each BGRA picture into that frame and drains whatever
 * packets come back. AvcC comes from the extradata at open time or, failing that, from the first
 * keyframe packet. SetBitrate tears everything down with Close and reopens the same encoder, which
 * is why ConfigChanged exists.
 */
using FFmpeg.AutoGen;
using TvBroadcaster.Core.Codecs;
using static FFmpeg.AutoGen.ffmpeg;
using static FFmpeg.AutoGen.AVPixelFormat;

namespace TvBroadcaster.Media.Video;

/// <summary>
/// H.264 for the RTMP broadcast. We take whatever hardware encoder is in this FFmpeg build
/// first — NVENC, QuickSync, AMF, Media Foundation — and run it the way a streamer runs it:
/// constant bitrate, no B-frames, a fixed keyframe interval, everything their ingest demands.
/// OpenH264 is the software fallback so there is a broadcast even without a GPU encoder.
/// </summary>
public sealed unsafe class H264Encoder : IDisposable
{
    /// <summary>
    /// The constructor tries these in this order. A preferred name is moved to the front, and the
    /// rest keep this order.
    /// </summary>
    static readonly string[] Candidates =
    {
        "h264_nvenc",   // NVIDIA
        "h264_qsv",     // Intel QuickSync
        "h264_amf",     // AMD
        "h264_mf",      // Microsoft Media Foundation
        "libopenh264",  // software fallback
    };

    /// <summary>
    /// These native objects are owned here. Close frees each one and nulls it, so it can run twice
    /// or after a half-finished Open.
    /// </summary>
    AVCodecContext* _ctx;
    SwsContext* _sws;
    AVFrame* _frame;
    AVPacket* _pkt;
    /// <summary>
    /// The width and height are rounded down to even. The frame rate and keyframe interval are
    /// clamped to at least 1.
    /// </summary>
    readonly int _width, _height, _fps, _keyframeSec;
    /// <summary>
    /// This is a one-shot request, used and cleared by the next Encode call.
    /// </summary>
    bool _forceKey;
    public string Name { get; private set; } = "";
    public int Kbps { get; private set; }
    /// <summary>The avcC the FLV video config needs — set the moment the encoder produces it.</summary>
    public byte[]? AvcC { get; private set; }
    /// <summary>Set when a bitrate change makes the encoder produce a new config.</summary>
    public bool ConfigChanged { get; set; }

    public H264Encoder(int width, int height, int fps, int kbps, int keyframeSec, string? preferred = null)
    {
        Ffmpeg.Init();
        // Clearing the low bit rounds down to even, so 1281x721 becomes 1280x720.
        _width = width & ~1; _height = height & ~1;   // H.264 is 2x2 blocks
        _fps = Math.Max(1, fps);
        _keyframeSec = Math.Max(1, keyframeSec);
        // With preferred "h264_mf" the order becomes h264_mf, h264_nvenc, h264_qsv, h264_amf,
        // libopenh264. A preferred name that isn't in this build simply fails first and is
        // recorded.
        var order = preferred != null
            ? new[] { preferred }.Concat(Candidates.Where(c => c != preferred)).ToArray()
            : Candidates;
        var tried = new List<string>();
        foreach (var name in order)
        {
            // Close after a failure frees whatever Open had already allocated, so the next
            // candidate starts from null pointers. Every failure message is kept for the final
            // exception.
            try { Open(name, kbps); return; }
            catch (Exception e) { tried.Add($"{name}: {e.Message}"); Close(); }
        }
        throw new InvalidOperationException("No H.264 encoder could start. " + string.Join("; ", tried));
    }

    void Open(string name, int kbps)
    {
        var codec = avcodec_find_encoder_by_name(name);
        if (codec == null) throw new InvalidOperationException("not in this FFmpeg build");
        _ctx = avcodec_alloc_context3(codec);
        // Hardware encoders want NV12; OpenH264 takes plain 4:2:0.
        var pix = name == "libopenh264" ? AV_PIX_FMT_YUV420P : AV_PIX_FMT_NV12;
        _ctx->width = _width; _ctx->height = _height;
        _ctx->pix_fmt = pix;
        _ctx->time_base = new AVRational { num = 1, den = 1_000_000 };   // PTS in microseconds
        _ctx->framerate = new AVRational { num = _fps, den = 1 };
        // At 4000 kbps both bit_rate and rc_max_rate are 4,000,000 bits/s, and the buffer holds
        // one second of that. Max rate equal to target is what makes it constant bitrate.
        _ctx->bit_rate = kbps * 1000L;
        _ctx->rc_max_rate = kbps * 1000L;
        _ctx->rc_buffer_size = kbps * 1000;
        // gop_size counts frames, so 30 fps with a 2 s interval gives a keyframe every 60 frames.
        _ctx->gop_size = _fps * _keyframeSec;
        _ctx->max_b_frames = 0;                              // no B-frames, so PTS and DTS stay in order
        _ctx->flags |= AV_CODEC_FLAG_GLOBAL_HEADER;          // we need the extradata for the FLV config tag
        _ctx->profile = FF_PROFILE_H264_MAIN;

        // av_opt_set's return value is ignored, so an option a given encoder lacks does not stop
        // it from opening.
        var priv = _ctx->priv_data;
        switch (name)
        {
            case "h264_nvenc":
                av_opt_set(priv, "preset", "p4", 0);         // fast, good enough for a live scene
                av_opt_set(priv, "tune", "ll", 0);
                av_opt_set(priv, "rc", "cbr", 0);
                av_opt_set(priv, "zerolatency", "1", 0);
                break;
            case "h264_qsv":
                av_opt_set(priv, "preset", "veryfast", 0);
                av_opt_set(priv, "async_depth", "1", 0);
                break;
            case "h264_amf":
                av_opt_set(priv, "usage", "lowlatency", 0);
                av_opt_set(priv, "rc", "cbr", 0);
                break;
            case "h264_mf":
                av_opt_set(priv, "rate_control", "cbr", 0);
                av_opt_set(priv, "scenario", "live_streaming", 0);
                break;
            case "libopenh264":
                av_opt_set(priv, "rc_mode", "bitrate", 0);
                av_opt_set(priv, "allow_skip_frames", "1", 0);
                break;
        }

        // If this fails, the constructor moves on to the next candidate.
        Ffmpeg.Check(avcodec_open2(_ctx, codec, null), "open " + name);
        _frame = av_frame_alloc();
        _frame->format = (int)pix; _frame->width = _width; _frame->height = _height;
        // The planes are allocated with 32-byte alignment, and Encode scales into this same frame
        // on every call.
        Ffmpeg.Check(av_frame_get_buffer(_frame, 32), "frame buffer");
        _pkt = av_packet_alloc();
        Name = name; Kbps = kbps;
        // If the encoder left extradata empty, AvcC is null here and Encode builds it from the
        // first keyframe it sees.
        AvcC = _ctx->extradata_size > 0
            ? H264.AvcCFromExtradata(new ReadOnlySpan<byte>(_ctx->extradata, _ctx->extradata_size))
            : null;
    }

    /// <summary>
    /// Change the bitrate mid-stream by re-opening the encoder — it produces a fresh extradata,
    /// and ConfigChanged tells the publisher to send the new FLV video config.
    /// </summary>
    public void SetBitrate(int kbps)
    {
        // Asking for the same bitrate, or calling this after Close, does nothing.
        if (kbps == Kbps || _ctx == null) return;
        var name = Name;
        // Close also frees the scaler, so the next Encode builds a new one. If Open throws here,
        // the exception reaches the caller and no other candidate is tried.
        Close();
        Open(name, kbps);
        ConfigChanged = true;
    }

    /// <summary>
    /// This takes effect on the next Encode call only.
    /// </summary>
    public void ForceKeyframe() => _forceKey = true;

    /// <summary>BGRA frame → zero-or-more encoded access units. Normally 1, in = 1 out.</summary>
    public List<EncodedVideo> Encode(byte[] bgra, int srcW, int srcH, long ptsUs)
    {
        var outList = new List<EncodedVideo>();
        // The cached context is reused while the source size stays the same and is rebuilt when it
        // changes, so the input size may differ from the encoder size.
        _sws = sws_getCachedContext(_sws, srcW, srcH, AV_PIX_FMT_BGRA,
            _width, _height, (AVPixelFormat)_frame->format, SWS_FAST_BILINEAR, null, null, null);
        // The encoder may still reference the previous frame's buffers. make_writable gives this
        // frame its own buffers first, so scaling doesn't overwrite a picture still being encoded.
        Ffmpeg.Check(av_frame_make_writable(_frame), "frame writable");
        fixed (byte* src = bgra)
        {
            byte*[] srcData = { src };
            // Rows are taken as tightly packed, 4 bytes per pixel, so bgra must hold at least
            // srcW*srcH*4 bytes.
            int[] stride = { srcW * 4 };
            sws_scale(_sws, srcData, stride, 0, srcH, _frame->data, _frame->linesize);
        }
        _frame->pts = ptsUs;
        // The frame is reused, so both the picture type and the key flag are reset on every call.
        // Otherwise one forced keyframe would carry over to later frames.
        _frame->pict_type = _forceKey ? AVPictureType.AV_PICTURE_TYPE_I : AVPictureType.AV_PICTURE_TYPE_NONE;
        if (_forceKey) _frame->flags |= AV_FRAME_FLAG_KEY; else _frame->flags &= ~AV_FRAME_FLAG_KEY;
        _forceKey = false;

        Ffmpeg.Check(avcodec_send_frame(_ctx, _frame), "encode");
        // An encoder that buffers may return nothing for early frames. The loop ends on the first
        // negative return, which includes "needs more input".
        while (avcodec_receive_packet(_ctx, _pkt) >= 0)
        {
            var data = new byte[_pkt->size];
            new ReadOnlySpan<byte>(_pkt->data, _pkt->size).CopyTo(data);
            bool key = (_pkt->flags & AV_PKT_FLAG_KEY) != 0;
            // This is the fallback for encoders with no extradata: it builds avcC from the
            // parameter sets in the keyframe's NAL units.
            if (AvcC == null && key) AvcC = H264.AvcCFromNals(H264.SplitAny(data));
            // A missing PTS falls back to the input time, and a missing DTS to the PTS. With no
            // B-frames the two match anyway.
            long pts = _pkt->pts == AV_NOPTS_VALUE ? ptsUs : _pkt->pts;
            long dts = _pkt->dts == AV_NOPTS_VALUE ? pts : _pkt->dts;
            outList.Add(new EncodedVideo(data, pts, dts, key));
            av_packet_unref(_pkt);
        }
        return outList;
    }

    void Close()
    {
        if (_ctx != null) { var p = _ctx; avcodec_free_context(&p); _ctx = null; }
        if (_frame != null) { var p = _frame; av_frame_free(&p); _frame = null; }
        if (_pkt != null) { var p = _pkt; av_packet_free(&p); _pkt = null; }
        if (_sws != null) { sws_freeContext(_sws); _sws = null; }
    }

    public void Dispose() => Close();
}
