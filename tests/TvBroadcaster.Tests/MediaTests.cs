/*
 * Media's jobs through its own classes as the App joins them: a BroadcastEngine over an
 * AudioEngine that captures nothing and a compositor's BGRA programme from a Func, recording to
 * MP4 and going live to nginx's RTMP ingest; the media player on that recording and on a picture;
 * a phone camera fed by a second engine as the phone pushes; a logo; the compositor's rules seen
 * in pixels. FFmpeg 7.1 comes from tests/ffmpeg.sh; without it these tests fail. The phone
 * camera's names and URLs are checked without FFmpeg.
 */
using TvBroadcaster.Media.Audio;
using TvBroadcaster.Media.Engine;
using TvBroadcaster.Media.Video;

namespace TvBroadcaster.Tests;

public class MediaTests(NginxRtmp nginx) : IClassFixture<NginxRtmp>
{
    static readonly EncodeSettings Settings = new(640, 360, 30, 800, 1000, 128, 1);

    /// <summary>A BGRA VideoFrame of one colour.</summary>
    static VideoFrame Solid(int width, int height, byte b, byte g, byte r)
    {
        var bgra = new byte[width * height * 4];
        for (int i = 0; i < bgra.Length; i += 4) (bgra[i], bgra[i + 1], bgra[i + 2], bgra[i + 3]) = (b, g, r, 255);
        return new VideoFrame(bgra, width, height, 0);
    }

    /// <summary>An engine as Studio makes it: the programme is the compositor's picture of a camera.</summary>
    static (BroadcastEngine, AudioEngine) Engine()
    {
        var audio = new AudioEngine();
        var compositor = new Compositor(640, 360);
        var camera = Solid(640, 360, 40, 160, 220);
        return (new BroadcastEngine(audio, () => compositor.Compose(camera)), audio);
    }

    static async Task Until(Func<bool> done, int seconds, string what)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(50))
            if (DateTime.UtcNow > end) throw new TimeoutException(what);
    }

    /// <summary>One 3-second recording, made by the first test that needs it.</summary>
    static readonly Lazy<Task<string?>> Recording = new(async () =>
    {
        var (engine, audio) = Engine();
        await using (engine)
        using (audio)
        {
            engine.StartRecording(Path.Combine(Directory.CreateTempSubdirectory("rec-").FullName, "clip.mp4"), Settings);
            Assert.True(engine.Recording);
            await Task.Delay(3000);
            return await engine.StopRecordingAsync();
        }
    });

    [Fact]
    public async Task Record_GivesAnMp4ThatReadsBack()
    {
        var path = await Recording.Value;
        Assert.NotNull(path);
        var (kind, seconds) = MediaPlayer.Probe(path);
        Assert.Equal(MediaKind.Video, kind);
        Assert.InRange(seconds, 2.5, 3.6);
    }

    [Fact]
    public async Task GoLive_ToTwoDestinations_ARefusedOneFailsAlone()
    {
        var (engine, audio) = Engine();
        using var _ = audio;
        await using (engine)
        {
            var live = $"rtmp://127.0.0.1:{nginx.Port}/live";
            engine.Start(Settings, [new("main", "Channel", live, "main"), new("extra", "Extra", live, "extra"),
                new("refused", "Nowhere", $"rtmp://127.0.0.1:{nginx.Port}/nowhere", "key")]);
            TargetStatus Of(string id) => engine.Stats.Targets.Single(t => t.Id == id);
            await Until(() => engine.Stats.Targets.Count == 3 && Of("main").State == TargetState.Live
                && Of("extra").State == TargetState.Live && Of("refused").Error != null, 10, "two targets live");
            Assert.Equal(StreamState.Live, engine.Stats.State);
            Assert.NotEqual(TargetState.Live, Of("refused").State);
            await Task.Delay(1500);
            await engine.StopAsync();
            Assert.Equal(StreamState.Off, engine.Stats.State);
        }

        // nginx recorded H.264 (codec 7) and AAC (sound format 10) for each destination.
        foreach (var key in new[] { "main", "extra" })
        {
            var tags = RtmpTests.Tags(Path.Combine(nginx.Records, key + ".flv"));
            Assert.Contains(tags, t => t.Type == 9 && (t.Data[0] & 0x0F) == 7 && t.Data[1] == 1);
            Assert.Contains(tags, t => t.Type == 8 && t.Data[0] >> 4 == 10 && t.Data[1] == 1);
        }
    }

    [Fact]
    public async Task PlayAVideo_FramesAdvanceAndEnd_APictureEndsAfterItsHold()
    {
        var path = await Recording.Value;
        using var audio = new AudioEngine();
        var ended = new TaskCompletionSource();
        using (var video = new MediaPlayer(path!, audio, 1280, 720))
        {
            video.Ended += () => ended.TrySetResult();
            video.Start();
            await Until(() => video.Latest is not null && video.PositionSeconds > 0.5, 5, "video frames");
            var at = video.PositionSeconds;
            Assert.Equal((640, 360), (video.Latest.Width, video.Latest.Height));
            Assert.Equal(MediaKind.Video, video.Kind);
            await Task.Delay(500);
            Assert.True(video.PositionSeconds > at);
            await ended.Task.WaitAsync(TimeSpan.FromSeconds(6));
            Assert.Null(video.Error);
        }

        ended = new TaskCompletionSource();
        using var picture = new MediaPlayer(Path.Combine(AppContext.BaseDirectory, "data", "logo.png"), audio, 1280, 720);
        picture.Ended += () => ended.TrySetResult();
        // Started near the end of its hold, so the test doesn't wait the whole PictureSeconds.
        picture.Start(MediaPlayer.PictureSeconds - 1);
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(MediaKind.Picture, picture.Kind);
        Assert.Equal((200, 100), (picture.Latest.Width, picture.Latest.Height));
    }

    [Fact]
    public async Task PhoneCamera_ReceivesWhatThePhonePushes()
    {
        PhoneCamera.ListenHost = "127.0.0.1";
        try
        {
            using var first = new CameraSource(PhoneCamera.Name);
            using var twin = new CameraSource(PhoneCamera.Name);
            first.Start();
            twin.Start();
            // Two listeners on one port: the one refused says so, and is still waiting for its phone.
            await Until(() => first.Error != null || twin.Error != null, 5, "a refused listen");
            var (refused, camera) = first.Error != null ? (first, twin) : (twin, first);
            Assert.StartsWith("Can't receive phone video on port 19350", refused.Error);
            Assert.True(refused.Waiting);
            var (phone, audio) = Engine();
            using var _ = audio;
            await using (phone)
            {
                var push = PhoneCamera.PushUrl("127.0.0.1", PhoneCamera.Name);
                phone.Start(Settings, [new("phone", "Phone", push[..push.LastIndexOf('/')], PhoneCamera.Key)]);
                await Until(() => camera.Connected, 15, "the phone's picture");
                Assert.Equal((640, 360), (camera.Latest!.Width, camera.Latest.Height));
                Assert.Null(camera.Error);
            }
        }
        finally { PhoneCamera.ListenHost = "0.0.0.0"; }
    }

    [Fact]
    public void Logo_IsScaledToTheAskedHeight()
    {
        var logo = LogoImage.Load(Path.Combine(AppContext.BaseDirectory, "data", "logo.png"), 80);
        Assert.Equal((160, 80), (logo.Width, logo.Height));
        Assert.False(logo.Animated);
        // The PNG's opaque rgb(0, 120, 200), as BGRA.
        Assert.Equal(new byte[] { 200, 120, 0, 255 }, logo.Frames[0][..4]);
    }

    [Fact]
    public void Compositor_CornerInsetAndTransitionMidpoints()
    {
        using var compositor = new Compositor(640, 360);
        byte[] Pixel(byte[] frame, int x, int y) => frame[((y * 640 + x) * 4)..((y * 640 + x) * 4 + 4)];
        var camera = Solid(320, 180, 0, 0, 200);
        var source = Solid(1280, 720, 200, 0, 0);

        // The camera sits bottom right, 28% of the width and 3% in, with a light border.
        var corner = compositor.Compose(camera, source, SourceLayout.CameraCorner);
        Assert.Equal(921_600, corner.Length);
        Assert.Equal(new byte[] { 200, 0, 0, 255 }, Pixel(corner, 10, 10));
        Assert.Equal(new byte[] { 0, 0, 200, 255 }, Pixel(corner, 444, 242));
        Assert.Equal(new byte[] { 0, 0, 200, 255 }, Pixel(corner, 621, 341));
        Assert.Equal(new byte[] { 242, 244, 244, 255 }, Pixel(corner, 443, 241));
        Assert.Equal(new byte[] { 200, 0, 0, 255 }, Pixel(corner, 626, 346));

        // Halfway through, a mix is an even blend and a dip is black.
        var from = compositor.Compose(source);
        Assert.Equal(new byte[] { 100, 0, 0, 255 }, Pixel(compositor.Transition(from, compositor.Compose(null), 0.5, TransitionKind.Mix), 320, 180));
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, Pixel(compositor.Transition(from, compositor.Compose(camera), 0.5, TransitionKind.Dip), 320, 180));
    }

    [Fact]
    public void PhoneCamera_NamesPortsUrlsAndPairingLink()
    {
        Assert.Equal("Phone camera", PhoneCamera.NameFor(1));
        Assert.Equal("Phone camera 3", PhoneCamera.NameFor(3));
        Assert.True(PhoneCamera.Is("Phone camera 3"));
        Assert.False(PhoneCamera.Is("Phone camera X"));
        Assert.False(PhoneCamera.Is("USB Camera"));
        Assert.Equal(19350, PhoneCamera.PortFor("Phone camera"));
        Assert.Equal(19352, PhoneCamera.PortFor(PhoneCamera.NameFor(3)));

        Assert.Equal("rtmp://0.0.0.0:19351/phonecam/tvb", PhoneCamera.ListenUrl("Phone camera 2"));
        Assert.Equal("rtmp://192.168.1.20:19351/phonecam/tvb", PhoneCamera.PushUrl("192.168.1.20", "Phone camera 2"));
        Assert.Equal("tvbroadcaster://phonecam?h=192.168.1.20%2C10.0.0.5&p=19353&k=tvb&n=Studio%20PC&v=1",
            PhoneCamera.PairingLink("Phone camera 4", ["192.168.1.20", "10.0.0.5"], "Studio PC"));
    }
}
