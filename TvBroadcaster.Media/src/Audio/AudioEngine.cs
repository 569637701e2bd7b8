/*
 * Captures the microphone and the desktop loopback through WASAPI, mixes them with pushed media
 * samples on one high-priority thread, and encodes the mix with FFmpeg's AAC encoder. Each
 * AudioBus holds a byte buffer, filled by its capture callback, and a sample provider that
 * converts the audio to stereo 48 kHz float. The mixer thread reads one 1024-sample frame from
 * each provider, paced to the wall clock. The mixer runs from StartCapture or StartEncoding until
 * Dispose, while the encoder is swapped in and out under a lock, so meters and buffers keep moving
 * even when nothing is encoded.
 */
using FFmpeg.AutoGen;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TvBroadcaster.Media.Audio;

/// <summary>One encoded AAC frame with its timestamp on the shared broadcast timebase.</summary>
public sealed record EncodedAudio(byte[] Data, long PtsUs);

/// <summary>One mixer input, with its own volume and level meter.</summary>
public sealed class AudioBus
{
    /// <summary>
    /// Volume starts at unity and is used as a plain multiplier by the mixer, with no upper cap.
    /// </summary>
    public AudioBus(string name)
    {
        Name = name;
        Volume = 1f;
    }

    public string Name { get; }
    public float Volume { get; set; }
    public bool Muted { get; set; }

    /// <summary>Current peak level 0..1 (for the channel meter).</summary>
    public float Level { get; internal set; }

    /// <summary>
    /// Set by AttachCapture or PushMedia. Capture callbacks write to it and the mixer reads it
    /// through Samples.
    /// </summary>
    internal BufferedWaveProvider? Buffer;
    internal ISampleProvider? Samples;

    /// <summary>
    /// Stays false when no device could be opened; the mixer then reports a zero level for the bus.
    /// </summary>
    public bool HasSource => Samples != null;
}

/// <summary>
/// Captures mic / speakers, mixes with any media bus, encodes one AAC-LC audio stream.
/// </summary>
public sealed class AudioEngine : IDisposable
{
    public const int SampleRate = 48000;
    public const int Channels = 2;
    public const int FrameSamples = 1024; // AAC frame size

    public AudioBus Mic { get; } = new("Microphone");
    public AudioBus PcAudio { get; } = new("PC audio");
    public AudioBus Media { get; } = new("Media");
    /// <summary>
    /// Updated only by StartEncoding, so it reflects the bitrate of the most recent encoder.
    /// </summary>
    public int Kbps { get; private set; } = 128;

    /// <summary>FLV AudioSpecificConfig (for the audio sequence header).</summary>
    public byte[] Asc { get; private set; } = [0x11, 0x90]; // AAC-LC 48 kHz stereo

    private WasapiCapture? _micCapture;
    private WasapiLoopbackCapture? _loopback;
    private Thread? _thread;
    private volatile bool _running;
    private Action<EncodedAudio>? _sink;

    // Encoder state (lives on the mixer thread)
    private readonly object _encGate = new();
    // "Talk over our own audio" ducking: while the microphone speaks, the media /
    // desktop bus is smoothly pulled down (fast attack, slow release).
    private float _duck = 1f;
    /// <summary>
    /// Allocated in StartEncoding, released in FreeEncoder, and touched only while _encGate is
    /// held.
    /// </summary>
    private unsafe AVCodecContext* _aac;
    private unsafe AVFrame* _frame;
    private unsafe AVPacket* _pkt;
    /// <summary>
    /// Start-of-encoding time in Clock.NowUs units (microseconds), to which packet timestamps are
    /// added.
    /// </summary>
    private long _encStartUs;
    /// <summary>
    /// Counts samples sent to the encoder. It is never moved by mixer catch-up jumps, so encoder
    /// pts always stays continuous.
    /// </summary>
    private long _encSent;

    /// <summary>
    /// These exact friendly names are what StartCapture and SwitchMic compare against; with
    /// duplicate names, the first match wins.
    /// </summary>
    public static List<string> Microphones()
    {
        using var e = new MMDeviceEnumerator();
        return e.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Select(d => d.FriendlyName)
                .ToList();
    }

    public static string? DefaultMicrophone()
    {
        // Any enumeration failure is reported as null instead of being thrown.
        try { using var e = new MMDeviceEnumerator(); return e.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications).FriendlyName; }
        catch { return null; }
    }

    /// <summary>Start device capture (the mixer runs regardless; silence when unused).</summary>
    public void StartCapture(string? micName)
    {
        using var e = new MMDeviceEnumerator();
        MMDevice? dev = null;
        try
        {
            // A name that matches no active device falls back to the default communications
            // endpoint rather than leaving the mic empty.
            dev = micName != null
                ? e.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).FirstOrDefault(d => d.FriendlyName == micName)
                  ?? e.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
                : e.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        }
        catch { /* no mic */ }
        // With no device, the Mic bus keeps no source and contributes silence.
        if (dev != null)
        {
            _micCapture = new WasapiCapture(dev, false, 20);
            AttachCapture(Mic, _micCapture);
            _micCapture.StartRecording();
        }

        try
        {
            // If loopback cannot start, the PC audio bus is simply left without a source.
            _loopback = new WasapiLoopbackCapture();
            AttachCapture(PcAudio, _loopback);
            _loopback.StartRecording();
        }
        catch { _loopback = null; }

        Ffmpeg.Init();
        StartMixer();
    }

    /// <summary>Switch the live microphone to another device.</summary>
    public void SwitchMic(string micName)
    {
        using var e = new MMDeviceEnumerator();
        var dev = e.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                   .FirstOrDefault(d => d.FriendlyName == micName);
        if (dev == null) return;
        var old = _micCapture;
        // The new capture is attached and recording before the old one stops, so the Mic bus is
        // rebound to fresh buffers first.
        var cap = new WasapiCapture(dev, false, 20);
        AttachCapture(Mic, cap);
        cap.StartRecording();
        _micCapture = cap;
        old?.StopRecording();
        old?.Dispose();
    }

    private static void AttachCapture(AudioBus bus, IWaveIn capture)
    {
        // Holds one second of audio. On overflow, new data is dropped, and reads are padded with
        // silence so the mixer always gets full frames.
        var buffer = new BufferedWaveProvider(capture.WaveFormat)
        {
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromSeconds(1),
            ReadFully = true
        };
        ISampleProvider samples = buffer.ToSampleProvider();
        // Every bus is reshaped to the mixer's format: mono is duplicated to both sides and the
        // rate is resampled to 48 kHz.
        if (samples.WaveFormat.Channels == 1)
            samples = new MonoToStereoSampleProvider(samples);
        else if (samples.WaveFormat.Channels > 2)
            samples = new MultiplexingSampleProvider([samples], 2); // first two channels
        if (samples.WaveFormat.SampleRate != SampleRate)
            samples = new WdlResamplingSampleProvider(samples, SampleRate);

        bus.Buffer = buffer;
        bus.Samples = samples;
        // Runs on the capture's own thread and only appends bytes; the mixer thread drains them.
        capture.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
    }

    /// <summary>Push float samples (interleaved stereo 48 kHz) from the media player.</summary>
    public void PushMedia(float[] samples, int count)
    {
        // The media buffer is created on first push, so the Media bus has no source until media
        // audio arrives.
        if (Media.Buffer == null)
        {
            var fmt = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels);
            Media.Buffer = new BufferedWaveProvider(fmt)
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromSeconds(2),
                ReadFully = true
            };
            Media.Samples = Media.Buffer.ToSampleProvider();
        }
        // count is in floats, not frames: 2048 floats are 1024 stereo frames, or 8192 bytes.
        var bytes = new byte[count * sizeof(float)];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        Media.Buffer.AddSamples(bytes, 0, bytes.Length);
    }

    /// <summary>Automatically duck the media/desktop bus while the microphone is talking
    /// (so narration never competes with background music).</summary>
    public bool DuckUnderVoice { get; set; }

    public void ClearMedia()
    {
        Media.Buffer?.ClearBuffer();
    }

    // ---- mixer + encoder ----

    private void StartMixer()
    {
        // Guards against a second mixer thread when both StartCapture and StartEncoding call this.
        if (_running) return;
        _running = true;
        _thread = new Thread(Pump) { IsBackground = true, Name = "audio-mixer", Priority = ThreadPriority.Highest };
        _thread.Start();
    }

    public unsafe void StartEncoding(int kbps, Action<EncodedAudio> sink)
    {
        Ffmpeg.Init();
        StartMixer();
        lock (_encGate)
        {
            // Replaces any running encoder, so calling again restarts encoding with the new
            // bitrate and a fresh timeline.
            FreeEncoder();
            Kbps = kbps;
            var codec = ffmpeg.avcodec_find_encoder_by_name("aac");
            var ctx = ffmpeg.avcodec_alloc_context3(codec);
            ctx->sample_rate = SampleRate;
            ctx->sample_fmt = AVSampleFormat.AV_SAMPLE_FMT_FLTP;
            ctx->bit_rate = kbps * 1000L;
            ctx->time_base = new AVRational { num = 1, den = SampleRate };
            // Makes the encoder put its stream config in extradata instead of in each packet,
            // which feeds Asc.
            ctx->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
            AVChannelLayout cl;
            ffmpeg.av_channel_layout_default(&cl, Channels);
            ctx->ch_layout = cl;
            Ffmpeg.Check(ffmpeg.avcodec_open2(ctx, codec, null), "open AAC");

            // The default Asc is kept unless the encoder supplies at least two bytes of config.
            if (ctx->extradata_size >= 2)
                Asc = new ReadOnlySpan<byte>(ctx->extradata, ctx->extradata_size).ToArray();

            _frame = ffmpeg.av_frame_alloc();
            // The mixer always sends exactly this many samples per frame, matching the AAC frame
            // length.
            _frame->nb_samples = FrameSamples;
            _frame->format = (int)AVSampleFormat.AV_SAMPLE_FMT_FLTP;
            _frame->ch_layout = cl;
            _frame->sample_rate = SampleRate;
            Ffmpeg.Check(ffmpeg.av_frame_get_buffer(_frame, 0), "audio frame");

            _pkt = ffmpeg.av_packet_alloc();
            _encStartUs = Clock.NowUs;
            _encSent = 0;
            _sink = sink;
            // _aac is assigned last; a non-null _aac is the mixer's signal that everything else is
            // ready.
            _aac = ctx;
        }
    }

    private unsafe void Pump()
    {
        var mix = new float[FrameSamples * Channels];
        var tmp = new float[FrameSamples * Channels];
        long startUs = Clock.NowUs;
        long produced = 0; // samples mixed so far

        while (_running)
        {
            // Keep the mixed-sample clock matched to wall time.
            long targetSamples = (Clock.NowUs - startUs) * SampleRate / 1_000_000;
            // Example: 30 ms after start, the target is 30000*48000/1e6 = 1440 samples. After one
            // 1024-sample frame, only 416 are due, so the thread sleeps.
            if (targetSamples - produced < FrameSamples)
            {
                Thread.Sleep(3);
                continue;
            }
            // If more than one second behind, for example 96000 samples after a two-second stall,
            // the backlog is skipped: one frame is mixed now instead of replaying it.
            if (targetSamples - produced > SampleRate) // far behind -> jump
                produced = targetSamples - FrameSamples;

            Array.Clear(mix);
            // Uses the mic's decaying meter from earlier frames as the voice detector.
            bool voice = DuckUnderVoice && !Mic.Muted && Mic.Level > 0.08f;
            // Each 1024-sample frame is about 21 ms. The attack 1, 0.85, 0.7, 0.55, 0.4, 0.25
            // reaches the floor in five frames, about 107 ms, while the release of 0.75 at 0.02
            // per frame takes 38 frames, about 0.8 s.
            _duck = voice ? Math.Max(0.25f, _duck - 0.15f) : Math.Min(1f, _duck + 0.02f);
            foreach (var bus in new[] { Mic, PcAudio, Media })
            {
                if (bus.Samples == null) { bus.Level = 0; continue; }
                int read = bus.Samples.Read(tmp, 0, tmp.Length);
                // Ducking scales only the non-mic buses; muting zeroes the bus but still drains
                // its buffer.
                float vol = bus.Muted ? 0f : bus.Volume * (bus == Mic ? 1f : _duck);
                float peak = 0;
                for (int i = 0; i < read; i++)
                {
                    float s = tmp[i] * vol;
                    mix[i] += s;
                    float a = Math.Abs(s);
                    if (a > peak) peak = a;
                }
                // The meter jumps to a new peak at once and otherwise decays by 15% per frame.
                bus.Level = Math.Max(peak, bus.Level * 0.85f);
            }
            produced += FrameSamples;

            lock (_encGate)
            {
                // With no encoder, the frame is mixed and metered but then discarded.
                if (_aac == null) continue;
                // interleaved L,R -> planar float frame
                var l = (float*)_frame->data[0];
                var r = (float*)_frame->data[1];
                for (int i = 0; i < FrameSamples; i++)
                {
                    // Bus sums can go beyond full scale, so each channel is clamped to [-1, 1]
                    // only here.
                    l[i] = Math.Clamp(mix[i * 2], -1f, 1f);
                    r[i] = Math.Clamp(mix[i * 2 + 1], -1f, 1f);
                }
                _frame->pts = _encSent;

                if (ffmpeg.avcodec_send_frame(_aac, _frame) >= 0)
                {
                    while (ffmpeg.avcodec_receive_packet(_aac, _pkt) >= 0)
                    {
                        var data = new ReadOnlySpan<byte>(_pkt->data, _pkt->size).ToArray();
                        // Converts encoder pts in samples to microseconds. For example, pts 48000
                        // gives _encStartUs + 1,000,000.
                        long ptsUs = _encStartUs + (_pkt->pts * 1_000_000L / SampleRate);
                        _sink?.Invoke(new EncodedAudio(data, ptsUs));
                        ffmpeg.av_packet_unref(_pkt);
                    }
                }
                _encSent += FrameSamples;
            }
        }
    }

    public void StopEncoding()
    {
        lock (_encGate) FreeEncoder();
    }

    private unsafe void FreeEncoder()
    {
        _sink = null;
        // The FFmpeg free functions take the address of a pointer, so each field is copied to a
        // local first and then nulled.
        if (_aac != null) { var c = _aac; ffmpeg.avcodec_free_context(&c); _aac = null; }
        if (_frame != null) { var f = _frame; ffmpeg.av_frame_free(&f); _frame = null; }
        if (_pkt != null) { var p = _pkt; ffmpeg.av_packet_free(&p); _pkt = null; }
    }

    public void Dispose()
    {
        // Removing the encoder first means the last mixer passes skip encoding; the join then
        // waits at most one second before the captures are closed.
        StopEncoding();
        _running = false;
        _thread?.Join(1000);
        _micCapture?.StopRecording();
        _micCapture?.Dispose();
        _loopback?.StopRecording();
        _loopback?.Dispose();
    }
}
