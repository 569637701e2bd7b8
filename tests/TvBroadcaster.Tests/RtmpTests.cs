/*
 * RtmpClient against a real ingest: Debian's nginx with its RTMP module, started by the test on a
 * free loopback port with a config written into a temporary folder. What nginx recorded to FLV is
 * read back tag by tag; its recorder keeps only audio and video, so the metadata is checked by
 * nginx parsing it without complaint.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TvBroadcaster.Core.Net;

namespace TvBroadcaster.Tests;

public sealed class NginxRtmp : IDisposable
{
    public string Records { get; }
    public string Log => Path.Combine(_dir, "error.log");
    public int Port { get; }
    readonly string _dir;
    readonly Process _nginx;

    public NginxRtmp()
    {
        _dir = Directory.CreateTempSubdirectory("rtmp-").FullName;
        Records = Path.Combine(_dir, "rec");
        Directory.CreateDirectory(Records);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        File.WriteAllText(Path.Combine(_dir, "nginx.conf"), $$"""
            load_module /usr/lib/nginx/modules/ngx_rtmp_module.so;
            daemon off;
            master_process off;
            pid {{_dir}}/nginx.pid;
            error_log {{_dir}}/error.log info;
            events { worker_connections 64; }
            rtmp {
                server {
                    listen 127.0.0.1:{{Port}};
                    max_message 32M;
                    application live {
                        live on;
                        record all;
                        record_path {{Records}};
                    }
                }
            }
            """);
        _nginx = Process.Start(new ProcessStartInfo("/usr/sbin/nginx", $"-p {_dir} -e {_dir}/error.log -c {_dir}/nginx.conf")
            { RedirectStandardError = true })!;
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) { Thread.Sleep(50); }
        }
        throw new InvalidOperationException("nginx didn't start: " + File.ReadAllText(Path.Combine(_dir, "error.log")));
    }

    /// <summary>Stops (SIGSTOP) or resumes (SIGCONT) nginx, one process as master_process is off.</summary>
    public void Signal(int signal) => kill(_nginx.Id, signal);
    public const int Stop = 19, Continue = 18;

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    static extern int kill(int pid, int signal);

    public void Dispose()
    {
        _nginx.Kill(entireProcessTree: true);
        _nginx.WaitForExit();
    }
}

public class RtmpTests(NginxRtmp nginx) : IClassFixture<NginxRtmp>
{
    static readonly byte[] AvcC = [1, 0x42, 0xC0, 0x1E, 0xFF, 0xE1, 0, 9, 0x67, 0x42, 0xC0, 0x1E, 0xD9, 0x00, 0xA0, 0x47, 0xF9, 1, 0, 4, 0x68, 0xCE, 0x3C, 0x80];
    static readonly byte[] Asc = [0x11, 0x90];

    internal record Tag(int Type, uint Time, byte[] Data);

    /// <summary>The tags of an FLV file: 9-byte header, then type, size, time and body per tag.</summary>
    internal static List<Tag> Tags(string path)
    {
        var f = File.ReadAllBytes(path);
        Assert.Equal("FLV", Encoding.ASCII.GetString(f, 0, 3));
        var tags = new List<Tag>();
        for (int p = 13; p + 11 <= f.Length;)
        {
            int size = f[p + 1] << 16 | f[p + 2] << 8 | f[p + 3];
            uint time = (uint)(f[p + 7] << 24 | f[p + 4] << 16 | f[p + 5] << 8 | f[p + 6]);
            if (p + 11 + size > f.Length) break;
            tags.Add(new Tag(f[p], time, f[(p + 11)..(p + 11 + size)]));
            p += 11 + size + 4;
        }
        return tags;
    }

    static byte[] Frame(byte nal, int length)
    {
        var b = new byte[4 + length];
        BinaryPrimitives.WriteUInt32BigEndian(b, (uint)length);
        b[4] = nal;
        return b;
    }

    [Fact]
    public async Task Publish_IsRecordedWithMetadataHeadersAndTimedFrames()
    {
        await using (var client = new RtmpClient($"rtmp://127.0.0.1:{nginx.Port}/live", " sunday "))
        {
            await client.ConnectAsync(default);
            Assert.True(client.Connected);
            await client.SendMetadataAsync(1280, 720, 30, 2500, 128, 48000, 2, default);
            client.QueueVideoConfig(AvcC, 0);
            client.QueueAudioConfig(Asc, 0);
            for (uint i = 0; i < 6; i++)
            {
                client.QueueVideo(Frame(i == 0 ? (byte)0x65 : (byte)0x41, 3000), i * 33, 0, i == 0);
                client.QueueAudio(new byte[] { 0x21, 0x10, (byte)i }, i * 21);
            }
            for (var i = 0; i < 100 && client.QueuedBytes > 0; i++) await Task.Delay(20);
            Assert.Equal(0, client.QueuedBytes);
            await Task.Delay(200);
        }

        var file = Path.Combine(nginx.Records, "sunday.flv");
        List<Tag> tags = [];
        for (var i = 0; i < 50 && (tags = File.Exists(file) ? Tags(file) : []).Count(t => t.Type is 8 or 9) < 14; i++) await Task.Delay(100);
        // nginx records audio and video only; the metadata shows in its log when it can't be parsed.
        Assert.DoesNotContain("error parsing data frame", File.ReadAllText(nginx.Log));
        var video = tags.Where(t => t.Type == 9).ToList();
        Assert.Equal([0x17, 0, 0, 0, 0, .. AvcC], video[0].Data);
        Assert.Equal(new uint[] { 0, 33, 66, 99, 132, 165 }, video.Skip(1).Select(t => t.Time));
        Assert.Equal(new byte[] { 0x17, 1 }, video[1].Data[..2]);
        Assert.Equal(new byte[] { 0x27, 1 }, video[2].Data[..2]);
        // nginx writes the AAC header it kept ahead of the one it was sent.
        var audio = tags.Where(t => t.Type == 8).ToLookup(t => t.Data[1]);
        Assert.All(audio[0], t => Assert.Equal([0xAF, 0, .. Asc], t.Data));
        Assert.Equal(new uint[] { 0, 21, 42, 63, 84, 105 }, audio[1].Select(t => t.Time));
        Assert.Equal(new byte[] { 0xAF, 1, 0x21, 0x10, 5 }, audio[1].Last().Data);
    }

    [Fact]
    public async Task SequenceHeaders_SurviveADropBacklog()
    {
        await using (var client = new RtmpClient($"rtmp://127.0.0.1:{nginx.Port}/live", "backlog"))
        {
            await client.ConnectAsync(default);
            // With nginx stopped, a picture larger than every socket buffer (and just within
            // RTMP's 16 MiB message) holds the write loop, so everything queued after it is still
            // queued when the backlog is dropped.
            nginx.Signal(NginxRtmp.Stop);
            client.QueueVideo(Frame(0x65, 15 << 20), 0, 0, true);
            client.QueueVideoConfig(AvcC, 40);
            client.QueueAudioConfig(Asc, 40);
            client.QueueVideo(Frame(0x41, 3000), 40, 0, false);
            client.DropBacklog();
            nginx.Signal(NginxRtmp.Continue);
            client.QueueVideo(Frame(0x65, 3000), 80, 0, true);
            client.QueueAudio(new byte[] { 0x21, 0x10, 9 }, 80);
            for (var i = 0; i < 200 && client.QueuedBytes > 0; i++) await Task.Delay(20);
            await Task.Delay(200);
        }

        var file = Path.Combine(nginx.Records, "backlog.flv");
        List<Tag> tags = [];
        for (var i = 0; i < 50 && (tags = File.Exists(file) ? Tags(file) : []).Count < 4; i++) await Task.Delay(100);
        Assert.Equal([0x17, 0, 0, 0, 0, .. AvcC], tags.First(t => t.Type == 9).Data);
        Assert.Contains(tags, t => t.Type == 8 && t.Data.SequenceEqual((byte[])[0xAF, 0, .. Asc]));
        // The dropped picture never arrives; the keyframe after the drop does, 40 ms after the
        // headers.
        var video = tags.Where(t => t.Type == 9).ToList();
        Assert.Equal([(0x17, 0), (0x17, 1)], video.Select(t => ((int)t.Data[0], (int)t.Data[1])));
        Assert.Equal(40u, video[1].Time - video[0].Time);
    }

    [Fact]
    public async Task Publish_ToAnUnknownApplication_IsRefused()
    {
        await using var client = new RtmpClient($"rtmp://127.0.0.1:{nginx.Port}/nowhere", "key");
        await Assert.ThrowsAsync<IOException>(() => client.ConnectAsync(default));
        Assert.False(client.Connected);
    }
}
