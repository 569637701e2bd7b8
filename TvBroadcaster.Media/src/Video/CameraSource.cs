/*
 * Runs one camera on a background thread that keeps reopening its source, while Latest is read
 * with Volatile.Read so other threads can poll the newest frame. Run calls RunOnce in a loop. A
 * phone source listens again at once, pausing at most a second after an error, while a local
 * camera clears its frame and waits longer after each failure in a row. Interrupted is FFmpeg's
 * interrupt callback: it aborts blocked calls on Dispose, after six silent seconds while
 * connected, or on a phone connection that never becomes a stream, and it drops a phone's stale
 * frame.
 */
using System.Net.NetworkInformation;
using FFmpeg.AutoGen;

namespace TvBroadcaster.Media.Video;

public sealed unsafe partial class CameraSource : IDisposable
{
    // Capture modes in the order they are tried; the last one leaves the
    // size and rate to the camera.
    static readonly (string size, string? fps)?[] Modes =
    [
        ("1280x720", "30"),
        ("1920x1080", "30"),
        ("1920x1080", null),
        ("1280x720", null),
        null
    ];

    private readonly string _device;
    private Thread? _thread;
    private volatile bool _running;
    private volatile bool _stopped;
    private VideoFrame? _latest;
    /// <summary>
    /// Held in a field so the delegate stays alive for as long as native code may call through its
    /// pointer.
    /// </summary>
    private readonly AVIOInterruptCB_callback _interrupt;
    /// <summary>
    /// Environment.TickCount64 milliseconds of the last packet; the interrupt compares it with the
    /// present to spot a silent connection.
    /// </summary>
    private long _lastPacketMs;
    private volatile bool _connected;

    // When a phone's picture was lost, and the state of the check for a
    // connection that stays open without delivering a stream.
    private long _droppedAtMs;
    /// <summary>
    /// Throttle time and first-seen time for StalledHandshake; zero in _handshakeSinceMs means no
    /// established connection has been seen yet.
    /// </summary>
    private long _lastHandshakeCheckMs;
    private long _handshakeSinceMs;

    public string Device => _device;
    public bool Running => _running;
    public string? Error { get; private set; }
    public VideoFrame? Latest => Volatile.Read(ref _latest);

    /// <summary>True once a device handed us a usable frame.</summary>
    public bool Connected => _connected && Latest is not null;
    /// <summary>
    /// Fixed at construction from the device name, and it chooses between OpenPhone listening and
    /// the backoff used for local cameras.
    /// </summary>
    public bool IsPhone { get; }

    public bool Waiting { get; private set; }

    public CameraSource(string device)
    {
        _device = device;
        IsPhone = PhoneCamera.Is(device);
        // A blocked listen(), connect() or read cannot notice a stop flag while
        // it is blocked, so FFmpeg asks this instead.
        _interrupt = _ => Interrupted() ? 1 : 0;
    }

    bool Interrupted()
    {
        // The stop flag always wins, so Dispose aborts any blocked call at FFmpeg's next poll.
        if (_stopped)
        {
            return true;
        }

        var now = Environment.TickCount64;
        if (_connected)
        {
            // Example: while connected, a last packet 6500 ms ago returns true and aborts the
            // read.
            return now - Interlocked.Read(ref _lastPacketMs) > 6000;
        }

        if (StalledHandshake(now))
        {
            return true;
        }

        // Once a phone's picture has been gone for a while, the last frame is dropped.
        var since = Interlocked.Read(ref _droppedAtMs);
        // Example: picture lost at tick 50000 and a poll at 60500 is 10500 ms later, so the frame
        // is cleared and the mark reset so this runs once.
        if (since > 0 && now - since > 10000)
        {
            Interlocked.Exchange(ref _droppedAtMs, 0);
            Volatile.Write(ref _latest, null);
        }
        return false;
    }

    /// <summary>
    /// True when a connection to the phone's port has been established for
    /// some seconds without a stream opening. Checked at most once a second.
    /// </summary>
    bool StalledHandshake(long now)
    {
        // _lastHandshakeCheckMs starts at zero, so the first call always checks.
        if (now - _lastHandshakeCheckMs < 1000)
        {
            return false;
        }
        _lastHandshakeCheckMs = now;

        bool any;
        try
        {
            var port = PhoneCamera.PortFor(_device);
            // Any established TCP connection on the listening port in the system-wide table
            // counts.
            any = IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpConnections()
                .Any(c => c.LocalEndPoint.Port == port && c.State == TcpState.Established);
        }
        catch
        {
            // If the connection table can't be read, the handshake is not treated as stalled.
            return false;
        }

        if (!any)
        {
            _handshakeSinceMs = 0;
            return false;
        }

        if (_handshakeSinceMs == 0)
        {
            _handshakeSinceMs = now;
        }

        // Example: first seen at 20000, a check at 27000 returns false and one at 28000 returns
        // true and resets, so a further stall needs eight more seconds.
        if (now - _handshakeSinceMs < 8000)
        {
            return false;
        }
        _handshakeSinceMs = 0;
        return true;
    }

    /// <summary>
    /// Listens for the phone app's push of an FLV stream.
    /// </summary>
    AVFormatContext* OpenPhone()
    {
        var context = ffmpeg.avformat_alloc_context();
        // Set before opening so that the listen itself can be interrupted.
        context->interrupt_callback.callback = _interrupt;

        AVDictionary* options = null;
        // listen makes FFmpeg accept the phone's incoming connection instead of connecting out.
        ffmpeg.av_dict_set(&options, "listen", "1", 0);
        ffmpeg.av_dict_set(&options, "timeout", "-1", 0);
        // Bounds what a stalled exchange can block for, so the interrupt above
        // is not the only thing standing between a dead phone and a stuck
        // camera.
        ffmpeg.av_dict_set(&options, "rw_timeout", "8000000", 0);
        // nobuffer, a 200000 byte probe and 800000 µs (0.8 s) of analysis let the stream start
        // soon after the phone connects.
        ffmpeg.av_dict_set(&options, "fflags", "nobuffer", 0);
        ffmpeg.av_dict_set(&options, "probesize", "200000", 0);
        ffmpeg.av_dict_set(&options, "analyzeduration", "800000", 0);

        var ret = ffmpeg.avformat_open_input(
            &context,
            PhoneCamera.ListenUrl(_device),
            ffmpeg.av_find_input_format("flv"),
            &options);
        // Freed whether or not the open succeeded, since entries FFmpeg did not consume stay in
        // the dictionary.
        ffmpeg.av_dict_free(&options);

        // No message after Dispose, because the failure then comes from the stop flag; Run also
        // treats a set Error as a reason to pause before listening again.
        if (ret < 0 && !_stopped)
        {
            Error = $"Can't receive phone video on port {PhoneCamera.PortFor(_device)} ({Ffmpeg.ErrorText(ret)}). Retrying…";
        }

        // On failure avformat_open_input frees the context it was given, so returning null leaks
        // nothing.
        return ret < 0 ? null : context;
    }

    public void Start()
    {
        Ffmpeg.Init();
        // Set before the thread starts so Running is already true when Start returns; only Run
        // clears it.
        _running = true;
        // A background thread, so a camera that was never disposed does not keep the process
        // alive.
        _thread = new Thread(Run) { IsBackground = true, Name = "camera", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    AVFormatContext* Open((string size, string? fps)? mode)
    {
        AVFormatContext* context = null;

        AVDictionary* options = null;
        // A generous buffer so a short busy spell elsewhere can't overflow the
        // capture queue between our reads.
        ffmpeg.av_dict_set(&options, "rtbufsize", "128M", 0);
        if (mode is { } m)
        {
            ffmpeg.av_dict_set(&options, "video_size", m.size, 0);
            if (m.fps is not null)
            {
                ffmpeg.av_dict_set(&options, "framerate", m.fps, 0);
            }
        }

        var format = ffmpeg.av_find_input_format("dshow");
        // CameraInput swaps in the device id for cameras sharing a name, so the intended one of
        // two identical cameras opens.
        var ret = ffmpeg.avformat_open_input(&context, "video=" + Ffmpeg.CameraInput(_device), format, &options);
        ffmpeg.av_dict_free(&options);

        return ret < 0 ? null : context;
    }

    /// <summary>
    /// One capture session: open the source, decode its pictures into Latest until it stops or
    /// fails, then close everything. True when the session delivered at least one picture.
    /// </summary>
    bool RunOnce()
    {
        AVFormatContext* context = null;
        AVCodecContext* decoder = null;
        SwsContext* sws = null;
        AVPacket* packet = null;
        AVFrame* frame = null;
        var delivered = false;
        try
        {
            if (IsPhone)
            {
                Waiting = true;
                context = OpenPhone();
                // Only a phone whose stream opened stops waiting; a failed listen still waits.
                Waiting = context == null;
            }
            else
            {
                // The first mode the camera accepts wins.
                foreach (var mode in Modes)
                {
                    context = Open(mode);
                    if (context != null || _stopped)
                    {
                        break;
                    }
                }
                if (context == null && !_stopped)
                {
                    Error = $"Can't open {_device}. Another program may be using it.";
                }
            }
            if (context == null)
            {
                return false;
            }

            // From here on a silent or stopped source can be interrupted as well.
            context->interrupt_callback.callback = _interrupt;
            Interlocked.Exchange(ref _lastPacketMs, Environment.TickCount64);
            Ffmpeg.Check(ffmpeg.avformat_find_stream_info(context, null), "camera stream");
            var index = Ffmpeg.Check(ffmpeg.av_find_best_stream(context, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0), "camera picture");
            var stream = context->streams[index];
            var codec = ffmpeg.avcodec_find_decoder(stream->codecpar->codec_id);
            if (codec == null)
            {
                throw new InvalidOperationException("the camera's picture format can't be decoded");
            }
            decoder = ffmpeg.avcodec_alloc_context3(codec);
            Ffmpeg.Check(ffmpeg.avcodec_parameters_to_context(decoder, stream->codecpar), "camera decoder");
            Ffmpeg.Check(ffmpeg.avcodec_open2(decoder, codec, null), "camera decoder");
            packet = ffmpeg.av_packet_alloc();
            frame = ffmpeg.av_frame_alloc();

            while (!_stopped)
            {
                var ret = ffmpeg.av_read_frame(context, packet);
                if (ret < 0)
                {
                    // A phone that stops pushing ends its stream; anything else is a failure.
                    if (!_stopped && ret != ffmpeg.AVERROR_EOF)
                    {
                        Error = $"{_device} stopped ({Ffmpeg.ErrorText(ret)}). Retrying…";
                    }
                    break;
                }
                Interlocked.Exchange(ref _lastPacketMs, Environment.TickCount64);
                if (packet->stream_index == index && ffmpeg.avcodec_send_packet(decoder, packet) >= 0)
                {
                    while (ffmpeg.avcodec_receive_frame(decoder, frame) >= 0)
                    {
                        Publish(frame, ref sws);
                        ffmpeg.av_frame_unref(frame);
                        if (!delivered)
                        {
                            delivered = true;
                            _connected = true;
                            Error = null;
                            Interlocked.Exchange(ref _droppedAtMs, 0);
                        }
                    }
                }
                ffmpeg.av_packet_unref(packet);
            }
        }
        catch (Exception e)
        {
            if (!_stopped)
            {
                Error = $"{_device}: {e.Message}";
            }
        }
        finally
        {
            _connected = false;
            if (frame != null) ffmpeg.av_frame_free(&frame);
            if (packet != null) ffmpeg.av_packet_free(&packet);
            if (sws != null) ffmpeg.sws_freeContext(sws);
            if (decoder != null) ffmpeg.avcodec_free_context(&decoder);
            if (context != null) ffmpeg.avformat_close_input(&context);
        }
        return delivered;
    }

    /// <summary>The decoded picture as BGRA at its own size, stamped now.</summary>
    void Publish(AVFrame* frame, ref SwsContext* sws)
    {
        int w = frame->width, h = frame->height;
        if (w <= 0 || h <= 0)
        {
            return;
        }
        sws = ffmpeg.sws_getCachedContext(sws, w, h, (AVPixelFormat)frame->format, w, h,
            AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BILINEAR, null, null, null);
        var bgra = new byte[w * h * 4];
        fixed (byte* p = bgra)
        {
            byte*[] dst = { p };
            int[] stride = { w * 4 };
            ffmpeg.sws_scale(sws, frame->data, frame->linesize, 0, h, dst, stride);
        }
        Volatile.Write(ref _latest, new VideoFrame(bgra, w, h, Clock.NowUs));
    }

    void Run()
    {
        // Counts failed attempts in a row; the wait before the next one grows with it.
        var attempt = 0;
        while (!_stopped)
        {
            // A true result resets the backoff, so a camera that worked and then dropped waits
            // only 3 s.
            if (RunOnce())
            {
                attempt = 0;
            }
            if (_stopped)
            {
                break;
            }

            if (IsPhone)
            {
                // Note when the phone's picture was lost, once.
                if (Latest is not null && Interlocked.Read(ref _droppedAtMs) == 0)
                {
                    Interlocked.Exchange(ref _droppedAtMs, Environment.TickCount64);
                }

                if (Error is not null)
                {
                    // A brief pause before listening again.
                    for (var i = 0; i < 10 && !_stopped; i++)
                    {
                        Thread.Sleep(100);
                    }
                }
                // Phones skip the growing wait, since listening again is how a reconnecting phone
                // is picked up.
                continue;
            }

            // A local camera's last picture is cleared as soon as its capture ends.
            Volatile.Write(ref _latest, null);

            attempt++;
            // Example: the first failure waits 3 s, the fourth 6 s, and the eighth and later 10 s
            // each.
            var seconds = Math.Min(10, 2 + attempt);
            // Sleeping in 100 ms slices lets Dispose end the wait within about a tenth of a
            // second.
            for (var i = 0; i < seconds * 10 && !_stopped; i++)
            {
                Thread.Sleep(100);
            }
        }

        // Reached only after a stop, so Running stays true through every retry.
        _running = false;
    }

    public void Dispose()
    {
        // Also makes Interrupted return true, so a blocked open or read gives up at FFmpeg's next
        // poll.
        _stopped = true;
        // Returns after 3 s even if the thread is still running.
        _thread?.Join(3000);
    }
}

/// <summary>
/// How a camera's picture is presented. Immutable.
/// </summary>
public sealed record CameraShot(
    CameraArrangement Arrangement,
    PipCorner Corner = PipCorner.BottomRight,
    int PipPercent = 28);
