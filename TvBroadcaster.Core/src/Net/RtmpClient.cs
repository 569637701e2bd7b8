/*
 * Publishes media to an RTMP or RTMPS ingest in two phases. ConnectAsync opens the socket,
 * optionally wraps it in TLS, and performs the handshake. It then starts the background read loop
 * and walks through connect, createStream and publish, waiting at each step for replies that the
 * read loop matches by transaction id or onStatus code. After publish succeeds, callers push
 * FLV-tagged audio and video through the unbounded channel, which the write loop drains. Every
 * write, whether queued, a command or a control reply, goes through one semaphore so that whole
 * chunked messages never interleave on the socket. Fail records the first error, faults all
 * waiters and cancels both loops.
 */
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Channels;

namespace TvBroadcaster.Core.Net;

/// <summary>
/// Extremely small RTMP publish‑only client: handshake, connect, createStream,
/// publish, metadata, and chunk‑framed FLV tags.
/// </summary>
public sealed class RtmpClient : IAsyncDisposable
{
    /// <summary>
    /// Outgoing payloads are cut into chunks of this size, and the server is told this value before
    /// connect so it can parse the larger chunks.
    /// </summary>
    private const int OutChunkSize = 4096;
    private const byte MsgSetChunkSize = 1;
    private const byte MsgAck = 3;
    private const byte MsgUserControl = 4;
    private const byte MsgWindowAckSize = 5;
    private const byte MsgSetPeerBandwidth = 6;
    private const byte MsgAudio = 8, MsgVideo = 9, MsgDataAmf0 = 18, MsgCommandAmf0 = 20;
    /// <summary>
    /// Chunk stream ids must stay between 2 and 63, because Chunk only writes the one-byte basic
    /// header form with csid masked to six bits.
    /// </summary>
    private const int CsidControl = 2, CsidCommand = 3, CsidAudio = 4, CsidVideo = 6, CsidData = 5;

    private readonly string _url;
    private readonly string _streamKey;
    private TcpClient? _tcp;
    private Stream? _stream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Unbounded, so TryWrite from the Queue methods never blocks or fails while the writer is
    /// open; QueuedBytes is the only signal the caller has that the link is behind.
    /// </summary>
    private readonly Channel<Outgoing> _queue = Channel.CreateUnbounded<Outgoing>(new UnboundedChannelOptions { SingleReader = false });
    private CancellationTokenSource? _cts;
    private Task? _reader, _writer;
    /// <summary>
    /// RTMP starts at 128-byte incoming chunks until the server sends Set Chunk Size; the read loop
    /// uses this to know how many payload bytes follow each chunk header.
    /// </summary>
    private int _inChunkSize = 128;
    private long _bytesReceived, _lastAckSent;
    /// <summary>
    /// Kept until the server sends Window Acknowledgement Size; it decides how often
    /// acknowledgements go out and is echoed back on Set Peer Bandwidth.
    /// </summary>
    private uint _windowAckSize = 2_500_000;
    private uint _streamId;
    /// <summary>
    /// connect always uses transaction id 1, so later commands pre-increment from here and get 2, 3
    /// and so on.
    /// </summary>
    private double _txId = 1;
    /// <summary>
    /// Maps a command's transaction id to the waiter completed by the matching _result or _error;
    /// it is shared by the caller and read-loop threads, so every access locks it.
    /// </summary>
    private readonly Dictionary<double, TaskCompletionSource<List<object?>>> _pending = new();
    /// <summary>
    /// Partially received messages per incoming chunk stream; only the read loop touches it.
    /// </summary>
    private readonly Dictionary<int, ChunkIn> _inChunks = new();
    /// <summary>
    /// Completed by an onStatus whose code starts with NetStream.Publish, or faulted by Fail or the
    /// publish timeout.
    /// </summary>
    private TaskCompletionSource<string>? _publishResult;
    /// <summary>
    /// Counts chunked bytes enqueued but not yet written; Enqueue adds, while the write loop and
    /// DropBacklog subtract.
    /// </summary>
    private long _queuedBytes;
    public long QueuedBytes => Interlocked.Read(ref _queuedBytes);
    private long _bytesSent;
    public long BytesSent => Interlocked.Read(ref _bytesSent);
    private volatile bool _connected;
    private volatile string? _error;
    public bool Connected => _connected;
    public string? Error => _error;

    public RtmpClient(string url, string streamKey)
    {
        // Trimming guards against stray whitespace pasted into settings, which would otherwise
        // break Uri parsing or send a wrong stream key.
        _url = url.Trim();
        _streamKey = streamKey.Trim();
    }

    public async Task ConnectAsync(CancellationToken ct)
    {
        var uri = new Uri(_url);
        var tls = uri.Scheme.Equals("rtmps", StringComparison.OrdinalIgnoreCase);
        // When the URL names no port, RTMPS falls back to 443 and plain RTMP to 1935.
        var port = uri.IsDefaultPort || uri.Port <= 0 ? (tls ? 443 : 1935) : uri.Port;
        var app = uri.AbsolutePath.Trim('/');
        var tcUrl = _url.TrimEnd('/');
        if (app.Length == 0) tcUrl = _url;
        // This linked source is what Fail and DisposeAsync cancel, so it stops both loops as well
        // as any await still pending here.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;

        _tcp = new TcpClient { NoDelay = true, SendBufferSize = 512 * 1024 };
        // The 10-second limit applies only to the TCP connect; the TLS handshake and RTMP
        // handshake use the outer token alone.
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await _tcp.ConnectAsync(uri.Host, port, timeout.Token).ConfigureAwait(false);
        }
        Stream s = _tcp.GetStream();
        if (tls)
        {
            var ssl = new SslStream(s, false);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = uri.Host }, token).ConfigureAwait(false);
            s = ssl;
        }
        _stream = s;

        // The handshake must finish before the read loop starts, because both would read from the
        // same stream.
        await HandshakeAsync(token).ConfigureAwait(false);

        // The reader has to run before any command is sent, since the replies awaited below are
        // delivered only by HandleMessageAsync.
        _reader = Task.Run(() => ReadLoopAsync(token), token);

        var chunkSize = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(chunkSize, OutChunkSize);
        await WriteMessageAsync(CsidControl, MsgSetChunkSize, 0, 0, chunkSize, token).ConfigureAwait(false);

        var connResult = await CommandAsync("connect", new Dictionary<string, object?>
        {
            ["app"] = app,
            ["type"] = "nonprivate",
            ["flashVer"] = "FMLE/3.0 (compatible; FMSc/1.0)",
            ["tcUrl"] = tcUrl,
        }, Array.Empty<object?>(), token).ConfigureAwait(false);
        // A refusal arrives as an _error reply with the same transaction id, so it completes the
        // waiter normally instead of faulting it; the status object's code and description become
        // the message.
        if (connResult.Count > 0 && connResult[0] as string == "_error")
            throw new IOException("RTMP connect refused: " + DescribeStatus(connResult));

        // Most ingests expect these but do not require answers.
        await SendCommandAsync("releaseStream", null, new object?[] { _streamKey }, token).ConfigureAwait(false);
        await SendCommandAsync("FCPublish", null, new object?[] { _streamKey }, token).ConfigureAwait(false);

        // The new stream id is the fourth item of the _result reply (name, transaction id, null,
        // id). If it is missing or not a number, 1 is used.
        var createStream = await CommandAsync("createStream", null, Array.Empty<object?>(), token).ConfigureAwait(false);
        _streamId = (uint)(createStream.Count > 3 && createStream[3] is double d ? d : 1);

        // Created before publish is sent, so an onStatus arriving quickly on the read loop is
        // never lost to a null field.
        _publishResult = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // publish is sent on the new message stream with transaction id 0; its answer comes as
        // onStatus, not _result, which is why it has its own waiter.
        await WriteMessageAsync(CsidCommand, MsgCommandAmf0, 0, _streamId,
            EncodeAmf("publish", 0d, null, _streamKey, "live"), token).ConfigureAwait(false);
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            using var reg = timeout.Token.Register(() =>
                _publishResult.TrySetException(new TimeoutException("No answer to publish")));
            var result = await _publishResult.Task.ConfigureAwait(false);
            // Any NetStream.Publish code other than Start, such as a bad-name or denied code,
            // completes the waiter and is rejected here.
            if (result != "NetStream.Publish.Start")
                throw new IOException("Publish refused: " + result);
        }

        // Set before the writer starts, because Enqueue silently drops media while this flag is
        // false.
        _connected = true;
        _writer = Task.Run(() => WriteLoopAsync(token), token);
    }

    private async Task HandshakeAsync(CancellationToken ct)
    {
        // Simple handshake: C0+C1, S0+S1+S2, C2.
        var c0c1 = new byte[1537];
        // C0 carries version 3. C1's time and zero fields (bytes 1 to 8) stay zero and only its
        // remaining 1528 bytes are random.
        c0c1[0] = 3;
        Random.Shared.NextBytes(c0c1.AsSpan(9));
        await _stream!.WriteAsync(c0c1, ct).ConfigureAwait(false);
        var s0s1 = new byte[1537];
        await ReadExactAsync(s0s1, ct).ConfigureAwait(false);
        // S0 must carry version 3; anything else ends the connection before any data is exchanged.
        if (s0s1[0] != 3) throw new IOException("Unsupported RTMP version " + s0s1[0]);
        // C2 must echo S1, so the response bytes after the version byte are sent back unchanged.
        await _stream.WriteAsync(s0s1.AsMemory(1), ct).ConfigureAwait(false); // echo S1 as C2
        var s2 = new byte[1536];
        // S2 is read only to consume it from the stream and is not checked.
        await ReadExactAsync(s2, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The metadata is written directly instead of being queued, so it can reach the wire ahead of
    /// media still waiting in the channel. It needs the stream id, so it is only meaningful after
    /// ConnectAsync.
    /// </summary>
    public Task SendMetadataAsync(int width, int height, double fps, int videoKbps, int audioKbps,
        int sampleRate, int channels, CancellationToken ct)
    {
        // AMF0 has only double numbers, so every numeric field is cast to double before encoding.
        var data = new Dictionary<string, object?>
        {
            ["width"] = (double)width, ["height"] = (double)height, ["framerate"] = fps,
            ["videocodecid"] = 7d,  // AVC
            ["videodatarate"] = (double)videoKbps,
            ["audiocodecid"] = 10d, // AAC
            ["audiodatarate"] = (double)audioKbps,
            ["audiosamplerate"] = (double)sampleRate, ["audiosamplesize"] = 16d, ["stereo"] = channels > 1,
            ["encoder"] = "TV Broadcaster for Windows",
        };
        // Wrapping onMetaData in @setDataFrame asks the server to store the metadata and pass it
        // on to viewers.
        return WriteMessageAsync(CsidData, MsgDataAmf0, 0, _streamId,
            EncodeAmf("@setDataFrame", "onMetaData", data), ct);
    }

    /// <summary>Fire-and-forget media push. Never blocks the caller.</summary>
    public void QueueVideoConfig(byte[] avcC, uint ts)
    {
        var body = new byte[5 + avcC.Length];
        // High nibble 1 marks a keyframe and low nibble 7 matches the AVC codec id in the
        // metadata. Packet type 0 marks the sequence header, and the composition time bytes stay
        // zero.
        body[0] = 0x17; body[1] = 0;
        avcC.CopyTo(body, 5);
        // A sequence header is not media: DropBacklog keeps it, since nothing after it decodes
        // without it.
        Enqueue(CsidVideo, MsgVideo, ts, body, false);
    }

    public void QueueVideo(byte[] avcc, uint dtsMs, int ctsMs, bool keyframe)
    {
        var body = new byte[5 + avcc.Length];
        // Packet type 1 marks NAL units. The frame type nibble is 1 for keyframes and 2 otherwise,
        // combined with codec 7.
        body[0] = (byte)(keyframe ? 0x17 : 0x27);
        body[1] = 1;
        // The composition offset is written as 24-bit big-endian; a negative value keeps its
        // two's-complement low 24 bits, for example -33 becomes FF FF DF.
        body[2] = (byte)(ctsMs >> 16); body[3] = (byte)(ctsMs >> 8); body[4] = (byte)ctsMs;
        avcc.CopyTo(body, 5);
        Enqueue(CsidVideo, MsgVideo, dtsMs, body, true);
    }

    public void QueueAudioConfig(byte[] asc, uint ts)
    {
        var body = new byte[2 + asc.Length];
        // High nibble 10 matches the AAC codec id in the metadata; packet type 0 marks the
        // AudioSpecificConfig.
        body[0] = 0xAF; body[1] = 0;
        asc.CopyTo(body, 2);
        Enqueue(CsidAudio, MsgAudio, ts, body, false);
    }

    public void QueueAudio(ReadOnlySpan<byte> aac, uint ts)
    {
        // The span is copied into a new body, so the caller may reuse its buffer as soon as this
        // returns.
        var body = new byte[2 + aac.Length];
        body[0] = 0xAF; body[1] = 1;
        aac.CopyTo(body.AsSpan(2));
        Enqueue(CsidAudio, MsgAudio, ts, body, true);
    }

    /// <summary>Drop buffered media when the link is falling behind real time.</summary>
    public void DropBacklog()
    {
        // The queue is drained completely and control items are re-enqueued in their original
        // order; only media bytes are subtracted from QueuedBytes.
        var keep = new List<Outgoing>();
        while (_queue.Reader.TryRead(out var m))
        {
            if (m.Media) Interlocked.Add(ref _queuedBytes, -m.Data.Length);
            else keep.Add(m);
        }
        foreach (var item in keep) _queue.Writer.TryWrite(item);
    }

    /// <summary>
    /// Data already holds the full chunk-framed message, so the write loop sends it without further
    /// work.
    /// </summary>
    private readonly record struct Outgoing(byte[] Data, bool Media);

    private void Enqueue(int csid, byte typeId, uint ts, byte[] body, bool media)
    {
        // Frames queued before publish succeeds, or after Fail or dispose, are discarded without
        // any error.
        if (!_connected) return;
        // Chunking happens on the caller's thread, so the write loop only copies bytes to the
        // socket.
        var msg = Chunk(csid, typeId, ts, _streamId, body);
        Interlocked.Add(ref _queuedBytes, msg.Length);
        _queue.Writer.TryWrite(new Outgoing(msg, media));
    }

    private async Task WriteLoopAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var m in _queue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // This shares the lock with WriteMessageAsync, so control replies and commands
                // from other threads land only between whole media messages.
                await _writeLock.WaitAsync(ct).ConfigureAwait(false);
                try { await _stream!.WriteAsync(m.Data, ct).ConfigureAwait(false); }
                finally { _writeLock.Release(); }
                // The counters change only after the write completes, so QueuedBytes includes the
                // message currently being sent.
                Interlocked.Add(ref _queuedBytes, -m.Data.Length);
                Interlocked.Add(ref _bytesSent, m.Data.Length);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Fail(ex.Message); }
    }

    private static byte[] Chunk(int csid, byte typeId, uint ts, uint streamId, ReadOnlySpan<byte> body)
    {
        // Timestamps at or above 0xFFFFFF put that marker in the 3-byte field and the real value
        // in a 4-byte extended field, repeated after every continuation header.
        var extended = ts >= 0xFFFFFF;
        var chunks = Math.Max(1, (body.Length + OutChunkSize - 1) / OutChunkSize);
        // The size is one 12-byte type 0 header plus the body, plus one byte for each extra chunk.
        // For example, a 10000-byte body gives 3 chunks and 12 + 10000 + 2 = 10014 bytes, with 4
        // more per header when the timestamp is extended.
        var buf = new byte[12 + (extended ? 4 : 0) + body.Length + (chunks - 1) * (1 + (extended ? 4 : 0))];
        int p = 0;
        buf[p++] = (byte)(csid & 0x3F); // fmt 0, short csid
        uint plainTs = extended ? 0xFFFFFF : ts;
        buf[p++] = (byte)(plainTs >> 16); buf[p++] = (byte)(plainTs >> 8); buf[p++] = (byte)plainTs;
        buf[p++] = (byte)(body.Length >> 16); buf[p++] = (byte)(body.Length >> 8); buf[p++] = (byte)body.Length;
        buf[p++] = typeId;
        // RTMP stores the message stream id little-endian, unlike every other header field.
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(p), streamId); p += 4;
        if (extended) { BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(p), ts); p += 4; }

        int sent = 0;
        for (; ; )
        {
            int c = Math.Min(OutChunkSize, body.Length - sent);
            body.Slice(sent, c).CopyTo(buf.AsSpan(p));
            p += c; sent += c;
            if (sent >= body.Length) break;
            // Continuation chunks use format 3 (top bits 11), a single byte that reuses the
            // previous header on this csid.
            buf[p++] = (byte)(0xC0 | (csid & 0x3F));
            if (extended) { BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(p), ts); p += 4; }
        }
        return buf;
    }

    private async Task WriteMessageAsync(int csid, byte typeId, uint ts, uint streamId, byte[] body, CancellationToken ct)
    {
        // Chunking is done before taking the lock, so the lock is held only for the socket write.
        var data = Chunk(csid, typeId, ts, streamId, body);
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try { await _stream!.WriteAsync(data, ct).ConfigureAwait(false); }
        finally { _writeLock.Release(); }
    }

    private static byte[] EncodeAmf(params object?[] values)
    {
        using var ms = new MemoryStream();
        foreach (var v in values) Amf0.Write(ms, v);
        return ms.ToArray();
    }

    private Task SendCommandAsync(string name, object? obj, object?[] args, CancellationToken ct)
    {
        double id;
        // The id is taken under the pending lock to avoid clashing with CommandAsync, but no
        // waiter is registered, so any reply is dropped by HandleMessageAsync.
        lock (_pending) id = ++_txId;
        var items = new List<object?> { name, id, obj };
        items.AddRange(args);
        return WriteMessageAsync(CsidCommand, MsgCommandAmf0, 0, 0, EncodeAmf(items.ToArray()), ct);
    }

    private async Task<List<object?>> CommandAsync(string name, object? obj, object?[] args, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<List<object?>>(TaskCreationOptions.RunContinuationsAsynchronously);
        double id;
        lock (_pending)
        {
            // The waiter is registered before the command is written, so a reply that arrives
            // immediately still finds it.
            id = name == "connect" ? 1 : ++_txId;
            _pending[id] = tcs;
        }
        var items = new List<object?> { name, id, obj };
        items.AddRange(args);
        await WriteMessageAsync(CsidCommand, MsgCommandAmf0, 0, 0, EncodeAmf(items.ToArray()), ct).ConfigureAwait(false);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        // A timeout faults the waiter but leaves its entry in _pending; a late reply then
        // completes a task nobody awaits.
        using var reg = timeout.Token.Register(() => tcs.TrySetException(new TimeoutException("No answer to " + name)));
        return await tcs.Task.ConfigureAwait(false);
    }

    private static string DescribeStatus(List<object?> msg)
    {
        foreach (var o in msg)
            if (o is IReadOnlyDictionary<string, object?> d)
                return $"{d.GetValueOrDefault("code")} {d.GetValueOrDefault("description")}".Trim();
        return "unknown";
    }

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        // Holds the last header seen on each chunk stream, because format 1, 2 and 3 headers leave
        // out fields that must be inherited from it.
        var prev = new Dictionary<int, (uint ts, int len, int type, uint sid, uint delta)>();
        var hdr = new byte[16];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await ReadExactAsync(hdr.AsMemory(0, 1), ct).ConfigureAwait(false);
                int fmt = hdr[0] >> 6, csid = hdr[0] & 0x3F;
                // Basic header ids 0 and 1 are escapes for two- and three-byte forms; the
                // three-byte form stores the id low byte first, for example bytes 0x10, 0x01 give
                // 64 + 16 + 256 = 336.
                if (csid == 0)
                {
                    await ReadExactAsync(hdr.AsMemory(0, 1), ct).ConfigureAwait(false);
                    csid = hdr[0] + 64;
                }
                else if (csid == 1)
                {
                    await ReadExactAsync(hdr.AsMemory(0, 2), ct).ConfigureAwait(false);
                    csid = hdr[1] * 256 + hdr[0] + 64;
                }
                prev.TryGetValue(csid, out var p);
                uint ts = p.ts; uint delta = p.delta; uint sid = p.sid;
                int len = p.len; int type = p.type;
                // Message header length depends on the format: 11 bytes for type 0, 7 for type 1,
                // 3 for type 2, and none for type 3, which repeats everything.
                int hlen = fmt switch { 0 => 11, 1 => 7, 2 => 3, _ => 0 };
                if (hlen > 0) await ReadExactAsync(hdr.AsMemory(0, hlen), ct).ConfigureAwait(false);
                uint raw = hlen > 0 ? (uint)((hdr[0] << 16) | (hdr[1] << 8) | hdr[2]) : 0;
                if (fmt <= 1) { len = (hdr[3] << 16) | (hdr[4] << 8) | hdr[5]; type = hdr[6]; }
                if (fmt == 0) sid = BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(7));
                if (raw == 0xFFFFFF)
                {
                    await ReadExactAsync(hdr.AsMemory(0, 4), ct).ConfigureAwait(false);
                    raw = BinaryPrimitives.ReadUInt32BigEndian(hdr);
                }
                // A type 0 header gives an absolute timestamp, while types 1 and 2 add a delta to
                // the previous one. Type 3 keeps both unchanged.
                if (fmt == 0) { ts = raw; delta = 0; } else if (fmt is 1 or 2) { delta = raw; ts += delta; }

                // Received of zero means the previous message on this csid finished, so this chunk
                // starts a new message using the header just parsed.
                if (!_inChunks.TryGetValue(csid, out var ci) || ci.Received == 0)
                {
                    ci = new ChunkIn { Length = len, TypeId = type, Timestamp = ts, StreamId = sid };
                    _inChunks[csid] = ci;
                }
                int c = Math.Min(_inChunkSize, ci.Length - ci.Received);
                if (c > 0 && ci.Buffer.Length < ci.Received + c)
                    Array.Resize(ref ci.Buffer, Math.Min(ci.Length, Math.Max(ci.Received + c, ci.Buffer.Length * 2)));
                if (c > 0) await ReadExactAsync(ci.Buffer.AsMemory(ci.Received, c), ct).ConfigureAwait(false);
                ci.Received += c;
                prev[csid] = (ts, len, type, sid, delta);
                // A message is dispatched only when all its chunks have arrived; Received is reset
                // first so the next chunk on this csid starts a new message.
                if (ci.Received >= ci.Length)
                {
                    ci.Received = 0;
                    await HandleMessageAsync(ci.TypeId, ci.Buffer, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Fail(ex.Message); }
    }

    private sealed class ChunkIn
    {
        public int Length, TypeId, Received;
        public uint Timestamp, StreamId;
        public byte[] Buffer = Array.Empty<byte>();
    }

    private async Task HandleMessageAsync(int type, byte[] body, CancellationToken ct)
    {
        switch (type)
        {
            case MsgSetChunkSize:
                // The top bit is masked off, and a size below 1 is rejected because the read loop
                // could then never finish a message.
                var inChunkSize = (int)(BinaryPrimitives.ReadUInt32BigEndian(body) & 0x7FFFFFFF);
                if (inChunkSize < 1) throw new IOException("Invalid RTMP chunk size " + inChunkSize);
                _inChunkSize = inChunkSize;
                break;
            case MsgWindowAckSize:
                _windowAckSize = BinaryPrimitives.ReadUInt32BigEndian(body);
                break;
            case MsgSetPeerBandwidth:
                // The reply to Set Peer Bandwidth is the current window size, sent as a Window
                // Acknowledgement Size message.
                var ack = new byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(ack, _windowAckSize);
                await WriteMessageAsync(CsidControl, MsgWindowAckSize, 0, 0, ack, ct).ConfigureAwait(false);
                break;
            case MsgUserControl:
                // User control event 6 is a ping request. It is answered with event 7, carrying
                // the same 4-byte timestamp.
                if (body.Length >= 6 && BinaryPrimitives.ReadUInt16BigEndian(body) == 6)
                {
                    // Ping request → ping response.
                    var pong = new byte[6];
                    BinaryPrimitives.WriteUInt16BigEndian(pong, 7);
                    body.AsSpan(2, 4).CopyTo(pong.AsSpan(2));
                    await WriteMessageAsync(CsidControl, MsgUserControl, 0, 0, pong, ct).ConfigureAwait(false);
                }
                break;
            case MsgCommandAmf0:
                var items = Amf0.ReadAll(body);
                if (items.Count > 0)
                {
                    var name = items[0] as string;
                    // Only _result and _error replies with a numeric transaction id are matched,
                    // and the entry is removed so each waiter completes once.
                    if ((name == "_result" || name == "_error") && items.Count > 1 && items[1] is double txId)
                    {
                        TaskCompletionSource<List<object?>>? tcs;
                        lock (_pending) _pending.Remove(txId, out tcs);
                        tcs?.TrySetResult(items);
                    }
                    else if (name == "onStatus")
                    {
                        string code = "";
                        // If several status objects are present, the last code found wins.
                        foreach (var o in items)
                            if (o is IReadOnlyDictionary<string, object?> d && d.GetValueOrDefault("code") is string c)
                                code = c;
                        if (code.StartsWith("NetStream.Publish", StringComparison.Ordinal))
                            _publishResult?.TrySetResult(code);
                        else if (code.Contains("Unpublish") || code.Contains("Failed") || code.Contains("BadName"))
                            Fail("Server: " + code);
                    }
                }
                break;
        }

        // Acknowledge incoming bytes so the server keeps streaming.
        if (_bytesReceived - _lastAckSent >= _windowAckSize / 2)
        {
            _lastAckSent = _bytesReceived;
            var ack = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(ack, (uint)_bytesReceived);
            await WriteMessageAsync(CsidControl, MsgAck, 0, 0, ack, ct).ConfigureAwait(false);
        }
    }

    private async Task ReadExactAsync(Memory<byte> buf, CancellationToken ct)
    {
        int got = 0;
        while (got < buf.Length)
        {
            int n = await _stream!.ReadAsync(buf[got..], ct).ConfigureAwait(false);
            // A zero-byte read means the peer closed the connection; it becomes an exception,
            // which the read loop passes to Fail.
            if (n <= 0) throw new IOException("Server closed the connection");
            got += n;
        }
        // This counts every byte read, including the handshake, because acknowledgements cover the
        // whole connection.
        _bytesReceived += got;
    }

    private void Fail(string message)
    {
        // Only the first error is kept, so the root cause is not overwritten by errors that follow
        // from cancelling.
        _error ??= message;
        _connected = false;
        _publishResult?.TrySetException(new IOException(message));
        lock (_pending)
        {
            foreach (var p in _pending.Values) p.TrySetException(new IOException(message));
            _pending.Clear();
        }
        // Cancelling stops both loops and any command still waiting in ConnectAsync.
        _cts?.Cancel();
    }

    public async ValueTask DisposeAsync()
    {
        // Clearing the flag first makes Enqueue discard new frames while shutdown is in progress.
        _connected = false;
        try
        {
            // deleteStream is sent only when a stream id was obtained, within two seconds, and any
            // failure is ignored so disposal always continues.
            if (_stream is not null && _streamId != 0)
                using (var c = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                    await WriteMessageAsync(CsidCommand, MsgCommandAmf0, 0, _streamId,
                        EncodeAmf("deleteStream", 0d, null, (double)_streamId), c.Token).ConfigureAwait(false);
        }
        catch { }
        _cts?.Cancel();
        // Completing the writer ends the write loop's enumeration even if it was not cancelled.
        _queue.Writer.TryComplete();
        try { if (_reader is not null) await _reader.ConfigureAwait(false); } catch { }
        try { if (_writer is not null) await _writer.ConfigureAwait(false); } catch { }
        // The stream and socket are disposed only after both loops have finished, so neither is
        // still reading or writing them.
        _stream?.Dispose();
        _tcp?.Dispose();
    }
}
