/*
 * Multiplexes already encoded H.264 and AAC packets into one MP4 file through FFmpeg, with no
 * decoding or re-encoding. WriteVideo and WriteAudio are called from different encoding threads
 * and share one lock, one packet and one format context. The file's timeline starts at the first
 * video keyframe, and audio from before it is discarded. Timestamps move from broadcast
 * microseconds onto 90 kHz for video and 48 kHz for audio and are forced to keep increasing, and
 * the first failed write sets Error, after which every write is skipped. The constructor opens a
 * fragmented file and Finish closes it once.
 */
using FFmpeg.AutoGen;
using TvBroadcaster.Core.Codecs;
using TvBroadcaster.Media.Audio;
using static FFmpeg.AutoGen.ffmpeg;

namespace TvBroadcaster.Media.Engine;

/// <summary>
/// Records what is being broadcast to a single MP4 file.
///
/// The video and the audio arrive already encoded (H.264 and AAC), so this is pure
/// multiplexing: nothing is decoded or encoded again.
/// </summary>
public sealed partial class Mp4Recorder : IDisposable
{
    /// <summary>
    /// The errno value for no space left on the device, compared against FFmpeg's negated error
    /// code.
    /// </summary>
    private const int ENOSPC = 28;

    /// <summary>
    /// A single lock serialises both writers, since they share the packet and the format context.
    /// </summary>
    private readonly object _gate = new();
    private unsafe AVFormatContext* _fmt;
    private unsafe AVStream* _video;
    private unsafe AVStream* _audio;
    private unsafe AVPacket* _pkt;
    /// <summary>
    /// long.MinValue here means no keyframe has arrived yet, so nothing has been written.
    /// </summary>
    private long _startUs;
    /// <summary>
    /// The last timestamps written, in stream ticks; long.MinValue means none yet.
    /// </summary>
    private long _lastVideoDts;
    private long _lastAudioPts;
    private bool _open;
    /// <summary>
    /// The parameter sets taken from the most recent keyframe's configuration record.
    /// </summary>
    private byte[]? _paramSets;

    public string Path { get; }
    public long StartedUs => _startUs;

    /// <summary>Time written so far, in microseconds of the broadcast.</summary>
    public long LastUs { get; private set; }

    public string? Error { get; private set; }

    /// <summary>
    /// Opens the file for H.264 at 90 kHz and AAC at 48 kHz and writes its header. The file is
    /// fragmented at every keyframe, so what has been written plays even if Finish never runs.
    /// </summary>
    public unsafe Mp4Recorder(string path, int width, int height, int fps, byte[] avcC, byte[] asc, int audioKbps)
    {
        Ffmpeg.Init();
        Path = path;
        _startUs = _lastVideoDts = _lastAudioPts = long.MinValue;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);

        AVFormatContext* fmt = null;
        Ffmpeg.Check(avformat_alloc_output_context2(&fmt, null, "mp4", path), "recording");
        _fmt = fmt;
        try
        {
            _video = avformat_new_stream(_fmt, null);
            var v = _video->codecpar;
            v->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
            v->codec_id = AVCodecID.AV_CODEC_ID_H264;
            v->width = width;
            v->height = height;
            SetExtradata(v, avcC);
            _video->time_base = new AVRational { num = 1, den = 90_000 };
            _video->avg_frame_rate = new AVRational { num = fps, den = 1 };

            _audio = avformat_new_stream(_fmt, null);
            var a = _audio->codecpar;
            a->codec_type = AVMediaType.AVMEDIA_TYPE_AUDIO;
            a->codec_id = AVCodecID.AV_CODEC_ID_AAC;
            a->sample_rate = AudioEngine.SampleRate;
            av_channel_layout_default(&a->ch_layout, AudioEngine.Channels);
            a->frame_size = AudioEngine.FrameSamples;
            a->bit_rate = audioKbps * 1000L;
            SetExtradata(a, asc);
            _audio->time_base = new AVRational { num = 1, den = AudioEngine.SampleRate };

            Ffmpeg.Check(avio_open(&_fmt->pb, path, AVIO_FLAG_WRITE), "recording file");
            AVDictionary* options = null;
            // An empty moov up front and a fragment at each keyframe: the file never depends on
            // a trailer that a crash or a pulled plug would leave unwritten.
            av_dict_set(&options, "movflags", "frag_keyframe+empty_moov+default_base_moof", 0);
            var ret = avformat_write_header(_fmt, &options);
            av_dict_free(&options);
            Ffmpeg.Check(ret, "recording header");
            _pkt = av_packet_alloc();
            _open = true;
        }
        catch
        {
            Free();
            throw;
        }
    }

    /// <summary>
    /// Writes the trailer and frees the muxer. A second call finds nothing open and returns.
    /// </summary>
    public unsafe void Finish()
    {
        lock (_gate)
        {
            if (_fmt == null) return;
            if (_open)
            {
                _open = false;
                if (av_write_trailer(_fmt) < 0) Error ??= "Recording stopped: couldn't finish the file.";
            }
            Free();
        }
    }

    private unsafe void Free()
    {
        if (_pkt != null) { var p = _pkt; av_packet_free(&p); _pkt = null; }
        if (_fmt != null)
        {
            if (_fmt->pb != null) avio_closep(&_fmt->pb);
            // This also frees both streams and the extradata SetExtradata allocated for them.
            avformat_free_context(_fmt);
            _fmt = null;
        }
        _video = _audio = null;
    }

    private static unsafe void SetExtradata(AVCodecParameters* p, byte[] data)
    {
        // The buffer is zero-filled and 64 bytes longer than the data, the padding FFmpeg expects
        // after extradata.
        p->extradata = (byte*)av_mallocz((ulong)(data.Length + 64));
        data.AsSpan().CopyTo(new Span<byte>(p->extradata, data.Length));
        p->extradata_size = data.Length;
    }


    /// <summary>
    /// The decoder's parameter sets out of an AVCC configuration record, each one in
    /// its own length-prefixed packet. A recording has to decode from its first frame,
    /// so they have to arrive ahead of the picture they describe.
    /// </summary>
    private static byte[] ParamSetsAvcc(byte[] avcC)
    {
        try
        {
            var sets = new List<ReadOnlyMemory<byte>>();
            // In an AVCC record the sequence parameter set count sits in the low five bits of byte
            // 5, followed by each set as a two-byte big-endian length and its bytes, then a
            // one-byte picture parameter set count and the same layout.
            int p = 5;
            int spsCount = avcC[p++] & 0x1F;
            for (int i = 0; i < spsCount; i++)
            {
                int len = (avcC[p] << 8) | avcC[p + 1];
                p += 2;
                sets.Add(avcC.AsMemory(p, len));
                p += len;
            }
            int ppsCount = avcC[p++];
            for (int i = 0; i < ppsCount; i++)
            {
                int len = (avcC[p] << 8) | avcC[p + 1];
                p += 2;
                sets.Add(avcC.AsMemory(p, len));
                p += len;
            }
            // The sets are re-packed as length-prefixed units, the same form the picture data
            // already has.
            return H264.ToAvcc(sets);
        }
        catch
        {
            // A truncated record runs past the end of the array and lands here; the empty result
            // means keyframes are written without repeated sets.
            return Array.Empty<byte>();
        }
    }

    /// <param name="avcc">The picture, 4-byte length prefixed.</param>
    /// <param name="ptsUs">Display time, in microseconds of the broadcast.</param>
    /// <param name="dtsUs">Decode time.</param>
    public unsafe void WriteVideo(byte[] avcc, long ptsUs, long dtsUs, bool keyframe, byte[] avcC)
    {
        lock (_gate)
        {
            if (!_open) return;
            if (_startUs == long.MinValue)
            {
                // The file opens at the first keyframe: everything before it
                // cannot be decoded on its own and belongs to a programme that
                // wasn't asked for.
                if (!keyframe) return;
                // File time zero is the first keyframe's decode time.
                _startUs = dtsUs;
            }

            // The record is parsed again at every keyframe, so changed parameter sets reach the
            // file.
            if (keyframe)
                _paramSets = ParamSetsAvcc(avcC);

            // Repeating the parameter sets ahead of every keyframe costs nothing in
            // this shape -- they are only bytes -- and it is what makes the file
            // usable as far as it has been written, which is what turns a cut into
            // a recording and not only into a finished one.
            var data = keyframe && _paramSets!.Length > 0
                ? [.. _paramSets, .. avcc]
                : avcc;

            // Times are made relative to the start and rescaled to 90 kHz: 20_000 µs becomes 1800
            // ticks.
            var dts = Rescale(dtsUs - _startUs, 90_000);
            var pts = Rescale(ptsUs - _startUs, 90_000);
            // Decode times are kept strictly increasing and presentation never comes before
            // decode, which FFmpeg requires of the packets it muxes.
            if (_lastVideoDts is not long.MinValue && dts <= _lastVideoDts) dts = _lastVideoDts + 1;
            if (pts < dts) pts = dts;
            _lastVideoDts = dts;

            Write(_video, data, pts, dts, keyframe);
            // LastUs only grows, so a reordered presentation time never shortens the reported
            // length.
            LastUs = Math.Max(LastUs, ptsUs - _startUs);
        }
    }

    public unsafe void WriteAudio(byte[] aac, long ptsUs)
    {
        lock (_gate)
        {
            // Audio is written only after the first video keyframe and never from before it, so
            // the file starts on a picture.
            if (!_open || _startUs == long.MinValue || ptsUs < _startUs) return;
            // At 48 kHz, 21_333 µs becomes 1023 ticks.
            var pts = Rescale(ptsUs - _startUs, AudioEngine.SampleRate);
            if (_lastAudioPts is not long.MinValue && pts <= _lastAudioPts) pts = _lastAudioPts + 1;
            _lastAudioPts = pts;
            // Each AAC frame is written as a keyframe, with equal presentation and decode times.
            Write(_audio, aac, pts, pts, true);
        }
    }

    private static long Rescale(long us, int rate) => us * rate / 1_000_000;

    private unsafe void Write(AVStream* st, byte[] data, long pts, long dts, bool key)
    {
        // After the first failure nothing more is written.
        if (Error != null) return;

        // The single packet is filled, written and unreferenced on each call; the callers' lock
        // keeps two uses from overlapping.
        av_new_packet(_pkt, data.Length);
        data.AsSpan().CopyTo(new Span<byte>(_pkt->data, data.Length));
        _pkt->stream_index = st->index;
        _pkt->pts = pts;
        _pkt->dts = dts;
        _pkt->flags = key ? AV_PKT_FLAG_KEY : 0;
        var r = av_interleaved_write_frame(_fmt, _pkt);
        av_packet_unref(_pkt);

        // A full disk gets its own message, and any other negative result gets a general one.
        if (r < 0) Error = r == AVERROR(ENOSPC) ? "The disk is full: recording stopped."
                                                : "Recording stopped: couldn't write the file.";
    }

    /// <summary>
    /// Stops the recording and finishes the file.
    /// </summary>
    public void Dispose() => Finish();
}
