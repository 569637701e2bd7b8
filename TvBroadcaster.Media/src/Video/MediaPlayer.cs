/*
 * Plays one media file on a background thread and keeps the newest decoded picture as a BGRA
 * VideoFrame for other threads to read. Probe, KindFromName and KindOf classify a file from its
 * header or extension without opening decoders. Start runs Run on a new thread. Pause, Seek and
 * Dispose reach that thread only through the volatile and interlocked fields. Publish fits each
 * picture within the max size and swaps _latest with a volatile write, so a reader always gets a
 * whole frame.
 */
using FFmpeg.AutoGen;
using TvBroadcaster.Media.Audio;
using static FFmpeg.AutoGen.ffmpeg;
using static FFmpeg.AutoGen.AVMediaType;
using static FFmpeg.AutoGen.AVPixelFormat;
using static FFmpeg.AutoGen.AVSampleFormat;

namespace TvBroadcaster.Media.Video;

public sealed unsafe partial class MediaPlayer : IDisposable
{
    /// <summary>How long a still picture stays up before the mixer moves on — hard-coded, tweakable here.</summary>
    public const double PictureSeconds = 10;

    readonly string _path;
    readonly AudioEngine _audio;
    readonly int _maxW, _maxH;
    Thread? _thread;
    /// <summary>
    /// These are set by the caller's thread and polled by the media thread.
    /// </summary>
    volatile bool _running, _paused;
    /// <summary>
    /// The frame is replaced whole on each publish and read through Volatile, never changed in
    /// place.
    /// </summary>
    VideoFrame _latest;

    public string Path => _path;
    /// <summary>Fires on the media thread when the file finishes.</summary>
    public event Action? Ended;
    public MediaKind Kind { get; private set; }
    public double DurationSeconds { get; private set; }
    public double PositionSeconds { get; private set; }
    public bool Paused => _paused;
    public string? Error { get; private set; }
    public VideoFrame Latest => Volatile.Read(ref _latest);

    public MediaPlayer(string path, AudioEngine audio, int maxWidth, int maxHeight)
    {
        _path = path; _audio = audio; _maxW = maxWidth; _maxH = maxHeight;
    }

    /// <summary>Read just the header — what kind of file is this and how long — without opening decoders.</summary>
    public static (MediaKind kind, double duration) Probe(string path)
    {
        Ffmpeg.Init();
        AVFormatContext* fmt = null;
        try
        {
            // A file FFmpeg can't open still gets a kind from its extension, with a duration of 0.
            if (avformat_open_input(&fmt, path, null, null) < 0) return (KindFromName(path), 0);
            avformat_find_stream_info(fmt, null);
            // fmt->duration is in microseconds, so 90,000,000 reads as 90 s. An unknown or
            // non-positive duration gives 0.
            return (KindOf(fmt, path), fmt->duration > 0 ? (double)fmt->duration / 1_000_000 : 0);
        }
        finally { if (fmt != null) avformat_close_input(&fmt); }
    }

    /// <summary>Extension-only first guess, so lists of hundreds don't each open pictures to look.</summary>
    public static bool IsPictureName(string path) =>
        System.IO.Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif" or ".webp";

    static MediaKind KindFromName(string path) =>
        IsPictureName(path) ? MediaKind.Picture :
        System.IO.Path.GetExtension(path).ToLowerInvariant() is ".mp3" or ".wav" or ".aac" or ".m4a" or ".ogg" or ".wma" or ".flac" ? MediaKind.Audio :
        MediaKind.Video;

    static MediaKind KindOf(AVFormatContext* fmt, string path)
    {
        // The extension wins, so an animated .gif is classed as Picture even though it has a video
        // stream.
        if (IsPictureName(path)) return MediaKind.Picture;
        for (int i = 0; i < (int)fmt->nb_streams; i++)
        {
            var st = fmt->streams[i];
            // Cover art is a video stream flagged as an attached picture. Skipping it keeps an MP3
            // with artwork classed as Audio.
            if (st->codecpar->codec_type == AVMEDIA_TYPE_VIDEO && (st->disposition & AV_DISPOSITION_ATTACHED_PIC) == 0)
                return MediaKind.Video;
        }
        return MediaKind.Audio;
    }

    public void Start(double fromSeconds = 0)
    {
        Ffmpeg.Init();
        // A start of 0 or less leaves _seekToUs at -1, which means no seek is pending.
        if (fromSeconds > 0) _seekToUs = (long)(fromSeconds * 1_000_000);
        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "media", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public void Pause(bool paused) => _paused = paused;

    /// <summary>
    /// A value of -1 means no seek is pending. Each Seek replaces any pending request, so only the
    /// latest target is kept, and negative seconds clamp to 0.
    /// </summary>
    long _seekToUs = -1;
    public void Seek(double seconds) => Interlocked.Exchange(ref _seekToUs, (long)(Math.Max(0, seconds) * 1_000_000));

    // How far audio is kept ahead of the clock. Sleeps end early on a pending seek or a pause.
    const long AudioLeadUs = 250_000;
    void SleepUs(long us)
    {
        var deadline = Clock.NowUs + us;
        // A pending seek, a pause or a stop ends the wait early. Sleeping in slices of 1 to 20 ms
        // means those are noticed within about 20 ms.
        while (_running && Interlocked.Read(ref _seekToUs) < 0 && !_paused)
        {
            var left = deadline - Clock.NowUs;
            if (left <= 0) return;
            Thread.Sleep((int)Math.Clamp(left / 1000, 1, 20));
        }
    }

    static AVCodecContext* OpenDecoder(AVStream* st)
    {
        var codec = avcodec_find_decoder(st->codecpar->codec_id);
        // Every failure returns null instead of throwing. ShowPicture turns a null video decoder
        // into an error.
        if (codec == null) return null;
        var ctx = avcodec_alloc_context3(codec);
        avcodec_parameters_to_context(ctx, st->codecpar);
        ctx->thread_count = 0;                       // let ffmpeg decode on all cores
        if (avcodec_open2(ctx, codec, null) < 0) { avcodec_free_context(&ctx); return null; }
        return ctx;
    }

    static void DoSeek(AVFormatContext* fmt, AVCodecContext* vdec, AVCodecContext* adec, long us)
    {
        // With stream index -1 the target is in AV_TIME_BASE units, so us*1000000/AV_TIME_BASE is
        // just us. BACKWARD lands at or before the target, and flushing drops frames decoded
        // before the jump.
        av_seek_frame(fmt, -1, us * 1000000L / AV_TIME_BASE, AVSEEK_FLAG_BACKWARD);
        if (vdec != null) avcodec_flush_buffers(vdec);
        if (adec != null) avcodec_flush_buffers(adec);
    }

    /// <summary>
    /// The media thread. A picture is shown once and held for PictureSeconds; a video or audio
    /// file is decoded in file order, its audio resampled to 48 kHz stereo float and pushed
    /// AudioLeadUs ahead of the clock, its pictures published at their presentation time on the
    /// same clock. Ended fires when the file ends or fails by itself, never after Dispose.
    /// </summary>
    void Run()
    {
        AVFormatContext* fmt = null;
        AVCodecContext* vdec = null, adec = null;
        SwsContext* sws = null;
        SwrContext* swr = null;
        var pkt = av_packet_alloc();
        var frame = av_frame_alloc();
        try
        {
            Ffmpeg.Check(avformat_open_input(&fmt, _path, null, null), "open " + System.IO.Path.GetFileName(_path));
            avformat_find_stream_info(fmt, null);
            Kind = KindOf(fmt, _path);
            DurationSeconds = fmt->duration > 0 ? (double)fmt->duration / 1_000_000 : 0;
            int vs = Kind == MediaKind.Audio ? -1 : av_find_best_stream(fmt, AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
            int aus = Kind == MediaKind.Picture ? -1 : av_find_best_stream(fmt, AVMEDIA_TYPE_AUDIO, -1, -1, null, 0);
            if (vs >= 0) vdec = OpenDecoder(fmt->streams[vs]);
            if (aus >= 0) adec = OpenDecoder(fmt->streams[aus]);

            if (Kind == MediaKind.Picture)
            {
                ShowPicture(fmt, vdec, vs, pkt, frame, ref sws);
                HoldPicture();
                return;
            }

            if (adec != null)
            {
                AVChannelLayout stereo;
                av_channel_layout_default(&stereo, AudioEngine.Channels);
                SwrContext* r = null;
                Ffmpeg.Check(swr_alloc_set_opts2(&r, &stereo, AV_SAMPLE_FMT_FLT, AudioEngine.SampleRate,
                    &adec->ch_layout, adec->sample_fmt, adec->sample_rate, 0, null), "audio resampler");
                swr = r;
                Ffmpeg.Check(swr_init(swr), "audio resampler");
            }

            // Media time t (µs from the file's start) plays at clock time baseUs + t; a pause
            // moves the base on by its length, and a seek sets it afresh.
            long startUs = fmt->start_time != AV_NOPTS_VALUE ? fmt->start_time : 0;
            long baseUs = Clock.NowUs, skipUs = 0;
            float[] samples = [];
            bool draining = false;
            while (_running)
            {
                long seek = Interlocked.Exchange(ref _seekToUs, -1);
                if (seek >= 0)
                {
                    DoSeek(fmt, vdec, adec, seek + startUs);
                    _audio.ClearMedia();
                    // Frames decoded from the keyframe before the target are dropped.
                    skipUs = seek;
                    baseUs = Clock.NowUs - seek;
                    PositionSeconds = seek / 1e6;
                    draining = false;
                }
                if (_paused)
                {
                    var pausedAt = Clock.NowUs;
                    while (_paused && _running && Interlocked.Read(ref _seekToUs) < 0) Thread.Sleep(20);
                    baseUs += Clock.NowUs - pausedAt;
                    continue;
                }

                AVCodecContext* dec;
                AVStream* st;
                if (!draining)
                {
                    if (av_read_frame(fmt, pkt) < 0)
                    {
                        // The end of the file: whatever the decoders hold back comes out first.
                        draining = true;
                        if (vdec != null) avcodec_send_packet(vdec, null);
                        if (adec != null) avcodec_send_packet(adec, null);
                        continue;
                    }
                    bool mine = pkt->stream_index == vs || pkt->stream_index == aus;
                    dec = pkt->stream_index == vs ? vdec : adec;
                    st = fmt->streams[pkt->stream_index];
                    int sent = mine && dec != null ? avcodec_send_packet(dec, pkt) : -1;
                    av_packet_unref(pkt);
                    if (sent < 0) continue;
                    Drain(dec, st);
                    continue;
                }

                if (vdec != null) Drain(vdec, fmt->streams[vs]);
                if (adec != null) Drain(adec, fmt->streams[aus]);
                // Let the audio already pushed play out before the file counts as ended.
                SleepUs(AudioLeadUs);
                if (Interlocked.Read(ref _seekToUs) >= 0 || _paused) continue;
                break;

                // Every frame the decoder has ready, each at its own time.
                void Drain(AVCodecContext* d, AVStream* s)
                {
                    while (_running && Interlocked.Read(ref _seekToUs) < 0 && avcodec_receive_frame(d, frame) >= 0)
                    {
                        long ts = frame->best_effort_timestamp != AV_NOPTS_VALUE ? frame->best_effort_timestamp : frame->pts;
                        long t = ts == AV_NOPTS_VALUE ? 0 : av_rescale_q(ts, s->time_base, new AVRational { num = 1, den = 1_000_000 }) - startUs;
                        if (t >= skipUs)
                        {
                            if (d == vdec)
                            {
                                SleepUs(baseUs + t - Clock.NowUs);
                                Publish(frame, ref sws);
                                PositionSeconds = t / 1e6;
                            }
                            else
                            {
                                SleepUs(baseUs + t - AudioLeadUs - Clock.NowUs);
                                int room = swr_get_out_samples(swr, frame->nb_samples);
                                if (samples.Length < room * 2) samples = new float[room * 2];
                                int got;
                                fixed (float* o = samples)
                                {
                                    var outp = (byte*)o;
                                    got = swr_convert(swr, &outp, room, frame->extended_data, frame->nb_samples);
                                }
                                if (got > 0) _audio.PushMedia(samples, got * 2);
                                if (vdec == null) PositionSeconds = t / 1e6;
                            }
                        }
                        av_frame_unref(frame);
                    }
                }
            }
        }
        catch (Exception e)
        {
            Error = e.Message;
        }
        finally
        {
            // The pointers the frame loop uses are freed through copies, as the loop can't
            // share a local whose address is taken.
            var f = frame; av_frame_free(&f);
            av_packet_free(&pkt);
            var r = swr; if (r != null) swr_free(&r);
            if (sws != null) sws_freeContext(sws);
            var v = vdec; if (v != null) avcodec_free_context(&v);
            var a = adec; if (a != null) avcodec_free_context(&a);
            if (fmt != null) avformat_close_input(&fmt);
            // Raised here so that a picture's end after its hold counts too. Dispose clears
            // _running first, so only an end of the file's own raises Ended.
            if (_running) Ended?.Invoke();
        }
    }

    /// <summary>Holds a shown picture for PictureSeconds of unpaused time, from any seek.</summary>
    void HoldPicture()
    {
        DurationSeconds = PictureSeconds;
        var last = Clock.NowUs;
        while (_running)
        {
            var seek = Interlocked.Exchange(ref _seekToUs, -1);
            if (seek >= 0) PositionSeconds = Math.Min(PictureSeconds, seek / 1e6);
            var now = Clock.NowUs;
            if (!_paused) PositionSeconds += (now - last) / 1e6;
            last = now;
            if (PositionSeconds >= PictureSeconds) return;
            Thread.Sleep(20);
        }
    }

    /// <summary>A still image holds a single frame; it is decoded once and stays up.</summary>
    void ShowPicture(AVFormatContext* fmt, AVCodecContext* vdec, int vs, AVPacket* pkt, AVFrame* frame, ref SwsContext* sws)
    {
        if (vdec == null) throw new InvalidOperationException("This picture can't be opened.");
        while (av_read_frame(fmt, pkt) >= 0)
        {
            bool got = false;
            // Only the first packet that yields a frame is used. A packet that decodes to nothing
            // is skipped, and the next one is read.
            if (pkt->stream_index == vs && avcodec_send_packet(vdec, pkt) >= 0 &&
                avcodec_receive_frame(vdec, frame) >= 0)
            { Publish(frame, ref sws); av_frame_unref(frame); got = true; }
            av_packet_unref(pkt);
            if (got) return;
        }
        avcodec_send_packet(vdec, null);   // drain the decoder for whatever it's holding back
        if (avcodec_receive_frame(vdec, frame) >= 0) { Publish(frame, ref sws); av_frame_unref(frame); }
    }

    void Publish(AVFrame* f, ref SwsContext* sws)
    {
        int sw = f->width, sh = f->height;
        if (sw <= 0 || sh <= 0) return;
        // This only ever shrinks. A 3840x2160 frame with max 1920x1080 gets scale 0.5 and becomes
        // 1920x1080, while a 640x480 frame stays as it is.
        double scale = Math.Min(1.0, Math.Min((double)_maxW / sw, (double)_maxH / sh));
        // Odd sizes round down to even, never below 2.
        int dw = Math.Max(2, ((int)(sw * scale)) & ~1), dh = Math.Max(2, ((int)(sh * scale)) & ~1);
        sws = sws_getCachedContext(sws, sw, sh, (AVPixelFormat)f->format, dw, dh,
            AV_PIX_FMT_BGRA, SWS_BILINEAR, null, null, null);
        var pic = new byte[dw * dh * 4];
        fixed (byte* p = pic)
        {
            byte*[] dst = { p };
            int[] stride = { dw * 4 };
            sws_scale(sws, f->data, f->linesize, 0, sh, dst, stride);
        }
        // Each frame is stamped with the clock time it was published.
        Volatile.Write(ref _latest, new VideoFrame(pic, dw, dh, Clock.NowUs));
    }

    public void Dispose()
    {
        // The thread gets at most 2 s to stop. Media audio is cleared whether or not it has
        // finished.
        _running = false;
        _thread?.Join(2000);
        _audio.ClearMedia();
    }
}
