/*
 * Encodes one programme once and sends the result to any number of RTMP destinations and to an
 * optional MP4 recording. A background thread takes a picture from the frame callback at the
 * configured rate and encodes it, and OnVideo hands each access unit to the recorder and to every
 * connected target; the audio engine delivers AAC to OnAudio the same way. Each target has its own
 * supervising task that connects, watches and reconnects with growing delays, while a half-second
 * stats loop measures the deepest send queue, moves the shared target bitrate and publishes
 * status. Encoding (_running) and live sending (_live) are separate states, so a recording can run
 * with or without going live, and the encoder stops only once neither needs it.
 */
using TvBroadcaster.Core.Codecs;
using TvBroadcaster.Core.Net;
using TvBroadcaster.Media.Audio;
using TvBroadcaster.Media.Video;

namespace TvBroadcaster.Media.Engine;

/// <summary>
/// The publisher. It owns the encoder, the sender and the recording, and it never
/// lets any of them apologise: the same encoded program goes to every live target and
/// to the file, targets come and go underneath it, and when a network turns out to be
/// too slow the answer is to lower the bitrate rather than to stutter.
/// </summary>
public sealed class BroadcastEngine : IAsyncDisposable
{
    /// <summary>
    /// Consecutive failed connection attempts after which a target is marked failed and its
    /// supervisor gives up; a successful connect resets the count.
    /// </summary>
    private const int MaxAttempts = 5;

    private readonly AudioEngine _audio;
    /// <summary>
    /// Called on the video thread once per frame tick to obtain the raw picture to encode.
    /// </summary>
    private readonly Func<byte[]> _programFrame;

    private H264Encoder? _encoder;
    private EncodeSettings? _settings;
    private Thread? _videoThread;
    /// <summary>
    /// _running means the encoder and its video thread are up; _live means targets are being
    /// served, and recording alone sets only _running.
    /// </summary>
    private volatile bool _running;
    private volatile bool _live;

    private Mp4Recorder? _recorder;

    private CancellationTokenSource? _cts;
    /// <summary>
    /// Zero point for the millisecond timestamps sent to targets; it is reset when going live so
    /// the stream starts near zero.
    /// </summary>
    private long _baseUs;
    private int _reconnects;
    private int _dropped;
    /// <summary>
    /// The bitrate the encoder should use, written by Adapt and SetFixedBitrate and picked up by
    /// the video thread before its next picture.
    /// </summary>
    private int _targetKbps;
    /// <summary>
    /// Time in milliseconds when the network started looking good; zero means no good stretch is
    /// being timed.
    /// </summary>
    private long _stableSinceMs;
    /// <summary>
    /// Set by anything that needs a point to start decoding from, and consumed by the video thread,
    /// which then forces the next picture to be a keyframe.
    /// </summary>
    private volatile bool _keyRequested;
    /// <summary>
    /// -1 means no video has been sent yet, so the next decode time is accepted as it is.
    /// </summary>
    private long _lastVideoDts = -1;

    public event Action<StreamStats>? StatsChanged;
    public StreamStats Stats { get; private set; } =
        new StreamStats(StreamState.Off, 0, 0, 0, 0, 0, "", Array.Empty<TargetStatus>(), null);

    private readonly List<Target> _targets = new();
    private readonly object _gate = new();

    public BroadcastEngine(AudioEngine audio, Func<byte[]> programFrame)
    {
        _audio = audio;
        _programFrame = programFrame;
    }

    private void EnsureEncoding(EncodeSettings settings)
    {
        // Only the first caller's settings build the encoder; a later caller shares it, and Start
        // applies only a differing fixed bitrate on top.
        if (_running) return;

        _settings = settings;
        _targetKbps = settings.FixedKbps ?? settings.VideoKbps;
        _encoder = new H264Encoder(settings.Width, settings.Height, settings.Fps,
                                   _targetKbps, settings.KeyframeSec);
        _baseUs = Clock.NowUs;
        _lastVideoDts = -1;

        _running = true;
        // Audio starts before the video thread, so OnAudio can run before any picture exists; it
        // sends nothing until a target has started at a keyframe.
        _audio.StartEncoding(settings.AudioKbps, OnAudio);
        _videoThread = new Thread(VideoLoop) { IsBackground = true, Name = "video-encoder", Priority = ThreadPriority.AboveNormal };
        _videoThread.Start();
    }

    public void Start(EncodeSettings settings, IEnumerable<StreamTarget> targets)
    {
        // A second Start while live is ignored; destinations added later go through AddTarget.
        if (_live) return;

        EnsureEncoding(settings);
        // If a recording already started the encoder, its settings stay, but a different fixed
        // bitrate from this call still takes effect.
        if (_running && settings.FixedKbps != _settings!.FixedKbps)
            SetFixedBitrate(settings.FixedKbps);

        _cts = new CancellationTokenSource();
        // Resetting the base here restarts the live timeline even when the encoder has been
        // running for a recording; the recorder works in raw microseconds and is unaffected, and
        // Ms clamps earlier times to zero.
        _baseUs = Clock.NowUs;
        _lastVideoDts = -1;
        _reconnects = 0;
        _dropped = 0;

        _live = true;
        lock (_gate)
            foreach (var t in targets) _targets.Add(new Target(t));
        // Supervisors start for every listed target; after StopAsync the list is empty, so only
        // the ones just added get one.
        lock (_gate)
            foreach (var t in _targets) _ = Task.Run(() => SuperviseAsync(t));
        _ = Task.Run(StatsLoopAsync);
    }

    // ------------------------------------------------------------------
    // recording
    // ------------------------------------------------------------------

    public bool Recording => _recorder != null;
    public Mp4Recorder? Recorder => _recorder;

    /// <summary>
    /// The encoder may be running already, because recording and live streaming share
    /// one. The file simply starts listening: it needs a keyframe and its decoder
    /// parameters to write its header, and says so if it has not got them yet.
    /// </summary>
    public void StartRecording(string path, EncodeSettings settings)
    {
        // A second recording is refused without an error while one is open.
        if (_recorder != null) return;
        EnsureEncoding(settings);

        // The encoder has only just been built: give it a moment to produce its
        // decoder parameters.
        var stop = Clock.NowUs + 3_000_000;
        while (_encoder?.AvcC == null && Clock.NowUs < stop) Thread.Sleep(20);

        try
        {
            var avcC = _encoder?.AvcC ?? throw new InvalidOperationException("The video encoder didn't start.");
            var s = _settings!;
            // An error belongs to the recording it came from; this one starts clean.
            _recordingError = null;
            _recorder = new Mp4Recorder(path, s.Width, s.Height, s.Fps, avcC,
                                        _audio.Asc, s.AudioKbps);
        }
        catch when (_live == false)
        {
            // Nothing else needs the encoder this recording started.
            _ = StopEncodingAsync();
            throw;
        }
        // The recorder discards everything until a keyframe, so one is asked for rather than
        // waiting for the next regular one.
        _keyRequested = true;
    }

    /// <summary>Stops the recording; whatever was encoding for the air keeps going.</summary>
    public async Task<string?> StopRecordingAsync()
    {
        var r = _recorder;
        if (r == null) return null;
        // The field is cleared before finishing so the encoding threads, which read it once per
        // packet, stop writing to this recorder.
        _recorder = null;

        await Task.Run(r.Finish).ConfigureAwait(false);
        // When not live, nothing else needs the encoder, so it is stopped as well.
        if (_live == false) await StopEncodingAsync().ConfigureAwait(false);
        // Null is returned when no file ended up on disk.
        return File.Exists(r.Path) ? r.Path : null;
    }

    // ------------------------------------------------------------------
    // targets, live
    // ------------------------------------------------------------------

    /// <summary>
    /// Add a destination to the stream that is already running. It joins at the next
    /// keyframe and the others never know.
    /// </summary>
    public void AddTarget(StreamTarget spec)
    {
        // Outside a live broadcast the call does nothing.
        if (_live == false) return;

        // An existing target with the same Id is removed first, so adding it twice replaces it
        // instead of duplicating it.
        RemoveTarget(spec.Id);
        var t = new Target(spec);
        lock (_gate) _targets.Add(t);
        // A new Target starts with Started false, so OnVideo holds it back until a keyframe; its
        // supervisor requests one once connected.
        _ = Task.Run(() => SuperviseAsync(t));
    }

    public void RemoveTarget(string id)
    {
        Target? t;
        lock (_gate)
        {
            t = _targets.FirstOrDefault(x => x.Spec.Id == id);
            // Removal happens under the lock, so every snapshot either contains the target or does
            // not.
            if (t != null) _targets.Remove(t);
        }
        if (t == null) return;

        // Cancelling ends its supervisor; the client is disposed without waiting for it.
        t.Cts.Cancel();
        t.Client?.DisposeAsync().AsTask();
    }

    // ------------------------------------------------------------------
    // the encoding
    // ------------------------------------------------------------------

    /// <summary>
    /// Changes the bitrate being encoded, with no reconnecting: a program that has to
    /// look perfect at some moment of the day goes up to <paramref name="kbps"/>;
    /// null hands the bitrate back to the adaptive control.
    /// </summary>
    public void SetFixedBitrate(int? kbps)
    {
        if (_settings == null) return;
        // The record is replaced by a copy, so a reader holding the old settings keeps seeing
        // them.
        _settings = _settings with { FixedKbps = kbps };
        _targetKbps = kbps ?? _settings.VideoKbps;
        // Any timed good stretch is discarded, so an adaptive raise after this waits a full 20
        // seconds.
        _stableSinceMs = 0;
    }

    private void VideoLoop()
    {
        var settings = _settings!;
        // Whole microseconds per frame: at 30 fps, 1_000_000 / 30 = 33_333.
        var frameUs = 1_000_000 / settings.Fps;
        var due = Clock.NowUs;

        while (_running)
        {
            var now = Clock.NowUs;
            if (now < due)
            {
                // Sleeps in whole milliseconds, at least one, so a due time less than a
                // millisecond away does not spin.
                Thread.Sleep((int)Math.Max(1, (due - now) / 1000));
                continue;
            }

            // If the machine fell behind, start the schedule over rather than racing to
            // catch up.
            var pts = due;
            due += frameUs;
            // Example: due 1_000_000 and now 1_700_000 give pts 1_000_000 and due 1_033_333; now
            // is 666_667 past that, so due becomes 1_733_333 and pts 1_700_000.
            if (now - due > 500_000) { due = now + frameUs; pts = now; }

            try
            {
                // The encoding follows the targets: when one of them decides it
                // cannot keep up, the next picture is coded smaller, and then kept
                // there for a while.
                if (_encoder!.Kbps != _targetKbps) _encoder.SetBitrate(_targetKbps);

                // The request is cleared before forcing, so a request made while this picture is
                // being encoded carries over to the next one.
                if (_keyRequested) { _keyRequested = false; _encoder.ForceKeyframe(); }

                var frame = _programFrame();
                // Odd dimensions are rounded down to even, 1281 becoming 1280, and the picture is
                // stamped with its scheduled slot rather than its capture moment.
                foreach (var au in _encoder.Encode(frame, settings.Width & ~1, settings.Height & ~1, pts))
                    OnVideo(au);
            }
            catch (Exception ex)
            {
                // Any encoder exception ends the video thread and goes through Fail, which stops
                // the broadcast or the recording.
                Fail("Encoder stopped: " + ex.Message);
                return;
            }
        }
    }

    /// <summary>
    /// Microseconds since _baseUs as whole milliseconds, clamped at zero: with a base of 5_000_000,
    /// 5_040_999 gives 40.
    /// </summary>
    private uint Ms(long us) => (uint)Math.Max(0, (us - _baseUs) / 1000);

    private void OnVideo(EncodedVideo au)
    {
        var avcC = _encoder!.AvcC;
        // Nothing goes out until the encoder has produced its configuration record, because no
        // target or file can start without it.
        if (avcC == null) return;

        var parameterSetsChanged = _encoder.ConfigChanged;
        // The flag is read and cleared in one place, so each change of parameter sets is forwarded
        // once.
        _encoder.ConfigChanged = false;

        var media = H264.MediaNals(H264.SplitAny(au.AnnexB));
        // An access unit with nothing left after filtering sends nothing and leaves _lastVideoDts
        // untouched.
        if (media.Count == 0) return;
        var avcc = H264.ToAvcc(media);

        var pts = Ms(au.PtsUs);
        var dts = Ms(au.DtsUs);
        // RTMP's own B frames are disabled, so the two only differ in a final rounding
        // to milliseconds; while they agree the offset would be written as -1.
        if (_lastVideoDts >= 0 && dts <= _lastVideoDts) dts = (uint)(_lastVideoDts + 1);
        // If the previous decode time was 1000 ms and this one also rounds to 1000, it becomes
        // 1001, so decode times strictly increase.
        _lastVideoDts = dts;
        // The offset is clamped at zero, so the bump above can never produce a negative
        // composition time.
        var ctsMs = (int)Math.Max(0, (long)pts - dts);

        var recorder = _recorder;
        if (recorder != null)
        {
            // The recorder gets the unrounded microseconds and keeps its own timeline.
            recorder.WriteVideo(avcc, au.PtsUs, au.DtsUs, au.Keyframe, avcC);
            // A recorder error is copied here so that RecordingError can report it.
            if (recorder.Error != null) _recordingError = recorder.Error;
        }

        foreach (var t in Snapshot())
        {
            var c = t.Client;
            if (c is not { Connected: true }) continue;

            if (!t.Started)
            {
                // A target only comes in at a keyframe, never in the middle of a
                // group of pictures.
                if (!au.Keyframe) continue;
                // Both configurations go out with the keyframe's decode time, ahead of the
                // keyframe itself, so the target can decode from its first picture.
                c.QueueVideoConfig(avcC, dts);
                c.QueueAudioConfig(_audio.Asc, dts);
                t.Started = true;
                // A fresh start always begins at a keyframe, which also satisfies any pending
                // backlog drop.
                t.NeedKey = false;
            }
            else if (parameterSetsChanged)
            {
                // Targets already running get the new parameter sets before the picture that uses
                // them.
                c.QueueVideoConfig(avcC, dts);
            }

            if (t.NeedKey)
            {
                // After a backlog drop, pictures are skipped and counted as dropped until a
                // keyframe arrives.
                if (!au.Keyframe) { Interlocked.Increment(ref _dropped); continue; }
                t.NeedKey = false;
            }

            c.QueueVideo(avcc, dts, ctsMs, au.Keyframe);
        }
    }

    private void OnAudio(EncodedAudio a)
    {
        var pts = Ms(a.PtsUs);
        var recorder = _recorder;
        recorder?.WriteAudio(a.Data, a.PtsUs);

        foreach (var t in Snapshot())
        {
            var c = t.Client;
            // Audio follows the video gate: a target gets no sound until its configurations have
            // gone out and while it is waiting for a keyframe.
            if (c is { Connected: true } && t.Started && !t.NeedKey)
                c.QueueAudio(a.Data, pts);
        }
    }

    private List<Target> Snapshot()
    {
        // A copy taken under the lock lets callers iterate while targets are added or removed.
        lock (_gate) return _targets.ToList();
    }

    // ------------------------------------------------------------------
    // one target, kept alive
    // ------------------------------------------------------------------

    private async Task SuperviseAsync(Target t)
    {
        var failures = 0;
        // Either stopping the broadcast or removing this target ends the loop.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_cts!.Token, t.Cts.Token);
        var ct = linked.Token;

        while (ct.IsCancellationRequested == false)
        {
            if (t.Client is { Connected: true })
            {
                // ContinueWith absorbs the delay's cancellation, so cancelling leaves through the
                // loop condition instead of an exception.
                await Task.Delay(250, ct).ContinueWith(_ => { }).ConfigureAwait(false);
                continue;
            }

            // A client that exists but is no longer connected means a running session broke.
            var dropped = t.Client != null;
            if (t.Client != null)
            {
                t.Error = t.Client.Error ?? t.Error;
                await t.Client.DisposeAsync().ConfigureAwait(false);
                t.Client = null;
            }
            // Started is cleared so the next client receives both configurations again at a
            // keyframe.
            t.Started = false;

            // The delay doubles with each consecutive failure: 2, 4, 8 and 16 seconds for failures
            // one to four, so the 30-second cap is not reached before MaxAttempts.
            if (failures > 0)
                await Task.Delay(Math.Min(30_000, 1000 << failures), ct)
                          .ContinueWith(_ => { }).ConfigureAwait(false);
            else if (dropped)
                // A session that was running and then broke does not come back on
                // the spot: two attempts a second apart would exhaust the whole
                // budget within the first interruption. One second lets a moment
                // of network trouble pass; a host that really is down backs off
                // instead, exactly the same as one that refused on the spot.
                await Task.Delay(1000, ct).ContinueWith(_ => { }).ConfigureAwait(false);

            if (ct.IsCancellationRequested) break;

            var client = new RtmpClient(t.Spec.Url, t.Spec.Key);
            try
            {
                await client.ConnectAsync(ct).ConfigureAwait(false);
                var s = _settings!;
                await client.SendMetadataAsync(s.Width, s.Height, s.Fps, _targetKbps,
                                               s.AudioKbps, AudioEngine.SampleRate, AudioEngine.Channels, ct).ConfigureAwait(false);

                if (t.EverConnected) Interlocked.Increment(ref _reconnects);
                t.EverConnected = true;
                t.Error = null;
                failures = 0;
                // The client is published only after its metadata has been sent, so the encoding
                // threads never queue media on a half-open session.
                t.Client = client;
                _keyRequested = true;       // give it a point to join at
            }
            catch (Exception ex) when (ct.IsCancellationRequested == false)
            {
                await client.DisposeAsync().ConfigureAwait(false);
                failures++;
                t.Error = $"{HostOf(t.Spec.Url)}: {ex.Message}";
                // Five consecutive failures end supervision for good; if every target has now
                // failed, the whole broadcast stops with this message.
                if (failures >= MaxAttempts)
                {
                    t.Failed = true;
                    t.Error = $"Could not reach {HostOf(t.Spec.Url)} after {MaxAttempts} attempts ({ex.Message})";
                    if (Snapshot().All(x => x.Failed)) Fail(t.Error);
                    return;
                }
            }
            catch
            {
                // Cancelled while connecting.
                await client.DisposeAsync().ConfigureAwait(false);
                // Cancellation leaves here without counting as a failure.
                break;
            }
        }
    }

    // ------------------------------------------------------------------
    // statistics and the way the bitrate moves
    // ------------------------------------------------------------------

    private async Task StatsLoopAsync()
    {
        while (_live)
        {
            await Task.Delay(500).ConfigureAwait(false);
            // The check after the delay keeps the loop from publishing after StopAsync has
            // published its final state.
            if (!_live) break;

            var all = Snapshot();
            // Queues are measured in milliseconds of video: bytes times eight gives bits, and bits
            // divided by kbps gives milliseconds, so 150_000 bytes at 2000 kbps is 600 ms; Max(1)
            // avoids a division by zero.
            long worstMs = 0;
            foreach (var t in all)
                if (t.Client is { Connected: true } c)
                    worstMs = Math.Max(worstMs, c.QueuedBytes * 8 / Math.Max(1, _targetKbps));

            Adapt(worstMs, all);

            // Live needs at least one connected target that has started; failing that, any target
            // that ever connected means Reconnecting.
            var state = all.Any(t => t.Client is { Connected: true } && t.Started) ? StreamState.Live
                      : all.Any(t => t.EverConnected) ? StreamState.Reconnecting
                      : StreamState.Connecting;

            // The summary error prefers a failed target's message, then that of any target that is
            // not connected.
            Publish(new StreamStats(
                state,
                _encoder?.Kbps ?? 0,
                all.Sum(t => t.Client?.BytesSent ?? 0),
                worstMs,
                _reconnects,
                _dropped,
                _encoder?.Name ?? "",
                all.Select(t => new TargetStatus(
                        t.Spec.Id, t.Spec.Name,
                        t.Failed ? TargetState.Failed
                        : t.Client is { Connected: true } ? TargetState.Live
                        : t.EverConnected ? TargetState.Retrying
                        : TargetState.Connecting,
                        t.Error))
                   .ToList(),
                all.FirstOrDefault(t => t.Failed)?.Error
                    ?? all.FirstOrDefault(t => t.Client is not { Connected: true })?.Error));
        }
    }

    /// <summary>
    /// This is what keeps a programme on the air when a network does not accept as much
    /// as the encoder produces.
    ///
    /// The picture is lowered, and lowered as far as needed, because filling RAM with
    /// music and newsworthy images and delivering them half an hour later is not
    /// broadcasting. Lowering it back takes a considerably longer stretch of good
    /// network than getting it down in the first place took, so it happens a step at a
    /// time and only when that network has been good for a while, and never above what
    /// was asked for.
    /// </summary>
    private void Adapt(long worstMs, List<Target> ts)
    {
        var s = _settings!;
        var now = Clock.NowUs / 1000;

        // The allowed backlog is 1200 ms under adaptive control and 4000 ms at a fixed bitrate,
        // where lowering the bitrate is not an option.
        if (worstMs > (s.FixedKbps != null ? 4000 : 1200))
        {
            // Whatever is queued is out of date: throw it away and get back to a
            // picture that can be started cleanly.
            foreach (var t in ts) { t.Client?.DropBacklog(); t.NeedKey = true; }
            // Every target now waits for a keyframe, so one is forced.
            _keyRequested = true;

            // Adaptive control cuts a quarter each time, never below 300 kbps: 2000 becomes 1500
            // and then 1125, while 350 becomes 300.
            if (s.FixedKbps == null)
                _targetKbps = Math.Max(300, _targetKbps * 3 / 4);

            // Starting the timer here puts any raise at least 20 seconds after the last cut,
            // provided every tick since stayed under 300 ms.
            _stableSinceMs = now;
            return;
        }

        if (s.FixedKbps == null && worstMs < 300)
        {
            if (_stableSinceMs == 0) _stableSinceMs = now;

            // After more than 20 seconds of good ticks the bitrate rises by 15 percent, 1500
            // becoming 1725, capped at the larger of MaxVideoKbps and VideoKbps, and the timer
            // restarts so each further step needs another 20 seconds.
            if (now - _stableSinceMs > 20_000)
            {
                _targetKbps = Math.Min(Math.Max(s.MaxVideoKbps, s.VideoKbps),
                                       _targetKbps * 115 / 100);
                _stableSinceMs = now;
            }
        }
        else
        {
            // A backlog between 300 ms and the limit, or a fixed bitrate, stops the timing.
            _stableSinceMs = 0;
        }
    }

    private void Publish(StreamStats s)
    {
        // Stats is set before the event so handlers that read it see the same value; handlers run
        // on the caller's thread, usually the stats loop.
        Stats = s;
        StatsChanged?.Invoke(s);
    }

    private string? _recordingError;
    public string? RecordingError => _recordingError;

    private void Fail(string message)
    {
        // Fail is reported by whichever part of the program failed first: a programme
        // that stops for a reason must not carry on throwing others at everyone else
        // while their own part is still winding down.
        if (_live == false && _running == false) return;

        // While live, a failure stops the broadcast and, through StopAsync, the recording; with
        // only a recording running, just the recording stops, which also stops the encoder.
        if (_live)
            _ = StopAsync(failure: message);
        else
            _ = StopRecordingAsync();
    }

    public async Task StopAsync(string? failure = null)
    {
        if (_live == false) return;
        // _live is cleared first so the stats loop exits, AddTarget is refused and a repeated call
        // returns at once.
        _live = false;
        // Cancelling the shared token ends every supervisor.
        _cts?.Cancel();

        foreach (var t in Snapshot())
            if (t.Client != null) await t.Client.DisposeAsync().ConfigureAwait(false);
        lock (_gate) _targets.Clear();

        // A failure ends the recording too, while a normal stop leaves it running.
        if (failure != null && _recorder != null) await StopRecordingAsync().ConfigureAwait(false);

        // The encoder stops only when no recording still needs it.
        if (_recorder == null) await StopEncodingAsync().ConfigureAwait(false);

        // The final status keeps the last counters but lists no targets.
        Publish(Stats with { State = failure == null ? StreamState.Off : StreamState.Failed,
                             Error = failure,
                             Targets = Array.Empty<TargetStatus>() });
    }

    private Task StopEncodingAsync()
    {
        if (_running == false) return Task.CompletedTask;
        // Clearing _running ends the video loop; the join waits up to two seconds before the
        // encoder is disposed.
        _running = false;
        _videoThread?.Join(2000);
        _audio.StopEncoding();
        _encoder?.Dispose();
        _encoder = null;
        return Task.CompletedTask;
    }

    private static string HostOf(string url)
    {
        // A string that is not a valid URI is used as it stands.
        try { return new Uri(url).Host; } catch { return url; }
    }

    public async ValueTask DisposeAsync()
    {
        // Each step does nothing when already done, so this tears down live sending, then the
        // recording, then the encoder.
        await StopAsync().ConfigureAwait(false);
        await StopRecordingAsync().ConfigureAwait(false);
        await StopEncodingAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Per-destination state shared by its supervisor, the video thread, the audio callback and the
    /// stats loop; Started and NeedKey are volatile because the encoding threads read them while
    /// other threads write them.
    /// </summary>
    private sealed class Target
    {
        public Target(StreamTarget spec) { Spec = spec; Cts = new CancellationTokenSource(); }
        public StreamTarget Spec { get; }
        public RtmpClient? Client;
        public volatile bool Started;
        public volatile bool NeedKey;
        /// <summary>
        /// Distinguishes a reconnect from a first connect, for the reconnect count and for status.
        /// </summary>
        public bool EverConnected;
        /// <summary>
        /// Set once MaxAttempts is reached; after that the target is no longer supervised.
        /// </summary>
        public bool Failed;
        public string? Error;
        public CancellationTokenSource Cts;
    }
}
