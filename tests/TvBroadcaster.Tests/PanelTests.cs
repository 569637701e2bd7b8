/*
 * PanelApi's jobs and the go-live connection test against the panel stand-in (stubs/PanelServer),
 * started in this process on a free loopback port from its own seed file.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using TvBroadcaster.Core.Panel;
using TvBroadcaster.Media.Network;
using TvBroadcaster.Stubs;

namespace TvBroadcaster.Tests;

/// <summary>
/// Runs one panel for the whole test class, with a temp data folder shared by all its tests, so
/// uploads from one test stay in Data/library for the rest.
/// </summary>
public sealed class PanelFixture : IAsyncLifetime
{
    public string Seed { get; } = Path.Combine(AppContext.BaseDirectory, "seed.json");
    public string Data { get; } = Directory.CreateTempSubdirectory("panel-").FullName;
    public string Url { get; private set; } = "";
    /// <summary>
    /// Holds every server StartAsync starts, both the fixture's own and any a test starts, so
    /// DisposeAsync stops them all.
    /// </summary>
    readonly List<WebApplication> _servers = [];

    /// <summary>Starts a panel on a free port and gives its address.</summary>
    public async Task<string> StartAsync(string seed, string data)
    {
        // Port 0 lets the operating system pick a free port. The bound address is known only after
        // StartAsync, which is why Urls is read afterwards.
        var app = PanelServer.Create(seed, data, "http://127.0.0.1:0");
        await app.StartAsync();
        _servers.Add(app);
        return app.Urls.First();
    }

    public async Task InitializeAsync() => Url = await StartAsync(Seed, Data);

    public async Task DisposeAsync()
    {
        foreach (var s in _servers) await s.DisposeAsync();
    }
}

public class PanelTests(PanelFixture panel) : IClassFixture<PanelFixture>
{
    /// <summary>
    /// The pastor account signs in without a second factor (null code).
    /// </summary>
    async Task<PanelApi> SignedInAsync()
    {
        var api = new PanelApi(panel.Url);
        await api.LoginAsync("pastor@example.org", "sunday", null);
        return api;
    }

    [Fact]
    public async Task SignIn_WrongPassword_SecondFactor_AndPlain()
    {
        var api = new PanelApi(panel.Url);
        var wrong = await Assert.ThrowsAsync<PanelException>(() => api.LoginAsync("pastor@example.org", "monday", null));
        Assert.Equal(("Wrong email or password.", HttpStatusCode.Unauthorized), (wrong.Message, wrong.Status));
        // A refused sign-in leaves Token unset.
        Assert.Null(api.Token);

        // Whether the blank code is dropped or sent, the panel's 401 carries two_factor_required,
        // which the test reads as TwoFactorRequired.
        var ask = await Assert.ThrowsAsync<PanelException>(() => api.LoginAsync("studio@example.org", "open sesame", " "));
        Assert.True(ask.TwoFactorRequired);
        // The code has spaces around it, and the test expects the sign-in to succeed anyway.
        var (token, channels) = await api.LoginAsync("studio@example.org", "open sesame", " 246810 ");
        Assert.Equal(token, api.Token);
        Assert.Equal("Grace Church TV", Assert.Single(channels).Name);

        // A base URL ending in "/" and a login in other case still sign in, because the panel
        // matches logins ignoring case. The channels come back in the order the account lists
        // them.
        var (_, plain) = await new PanelApi(panel.Url + "/").LoginAsync("PASTOR@example.org", "sunday", null);
        Assert.Equal(["7", "9"], plain.Select(c => c.Id));
    }

    [Fact]
    public async Task Channels_Viewers_AndALiveHeartbeat()
    {
        var api = await SignedInAsync();
        var channel = await api.ChannelAsync("7", default);
        Assert.Equal(("rtmp://127.0.0.1:1935/live", "grace-7"), (channel.ServerUrl, channel.StreamKey));
        Assert.Equal(new Encoding(1920, 1080, 30, 4500, 6000, 160, 2), channel.Encoding);
        // 12 is the seed's viewers value for channel 7, read through the state call.
        Assert.Equal(12, await api.ViewersAsync("7"));
        // No heartbeat has been sent yet, so no channel is live.
        Assert.All(await api.ChannelsAsync(), c => Assert.False(c.LiveNow));

        // A live heartbeat marks only channel 9 live, and the panel keeps it live for up to 90
        // seconds.
        await api.HeartbeatAsync("9", true, new { state = "live", bitrate_kbps = 2500 });
        var after = await api.ChannelsAsync();
        Assert.True(after.Single(c => c.Id == "9").LiveNow);
        Assert.False(after.Single(c => c.Id == "7").LiveNow);
        // A heartbeat with live false ends the live state at once, without waiting out the 90
        // seconds.
        await api.HeartbeatAsync("9", false, new { state = "off" });
        Assert.False((await api.ChannelAsync("9", default)).LiveNow);
        // Channel 8 is not among the account's channels, so the panel answers 404, not 401.
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<PanelException>(() => api.ChannelAsync("8", default))).Status);
    }

    /// <summary>Progress that reports on the uploading thread, so a report can act before the next chunk.</summary>
    sealed class Inline(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }

    static async Task SendChunkAsync(PanelApi api, string url, string fingerprint, long offset, byte[] bytes)
    {
        // Goes around PanelApi to write straight into channel 7's partial file.
        // EnsureSuccessStatusCode throws on the 409 that a wrong offset gets.
        using var http = new HttpClient();
        using var req = new HttpRequestMessage(HttpMethod.Post, url + "/api/app/channels/7/upload/chunk") { Content = new ByteArrayContent(bytes) };
        req.Headers.Authorization = new("Bearer", api.Token);
        req.Headers.Add("X-Upload-Fingerprint", fingerprint);
        req.Headers.Add("X-Upload-Offset", offset.ToString());
        (await http.SendAsync(req)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Upload_ResumesFromThePanel_ResyncsAfter409_AndLandsInTheAppsFolders()
    {
        var api = await SignedInAsync();
        var dir = Directory.CreateTempSubdirectory().FullName;

        // The panel already holds the first 1,000,000 bytes: the upload starts there.
        var first = Path.Combine(dir, "sermon.mp4");
        // The file is 8,393,608 bytes: two full 4 MiB chunks plus 5000 bytes.
        var bytes = RandomNumberGenerator.GetBytes(2 * 4 * 1024 * 1024 + 5000);
        File.WriteAllBytes(first, bytes);
        // Must equal the fingerprint PanelApi computes for the same file; otherwise the bytes sent
        // ahead would sit under another name and the upload would start at 0.
        var fingerprint = Fingerprint("7", first, bytes.Length);
        await SendChunkAsync(api, panel.Url, fingerprint, 0, bytes[..1_000_000]);
        var reports = new List<long>();
        Assert.Equal("sermon.mp4", await api.UploadMediaAsync("7", first, "/Sermons", new Inline(reports.Add), default));
        // Worked: init reports the 1,000,000 bytes held, the first chunk adds 4,194,304 to reach
        // 5,194,304, and the last sends the remaining 3,199,304 to reach 8,393,608.
        Assert.Equal(new long[] { 1_000_000, 1_000_000 + 4 * 1024 * 1024, bytes.Length }, reports);   // 4 MiB chunks
        // The folder's leading "/" is dropped, so "/Sermons" lands in library/7/Sermons.
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(panel.Data, "library", "7", "Sermons", "sermon.mp4")));

        // Bytes reach the panel behind the client's back: its first chunk gets a 409 and continues
        // from the panel's count.
        var second = Path.Combine(dir, "hymn.mp3");
        var song = RandomNumberGenerator.GetBytes(30_000);
        File.WriteAllBytes(second, song);
        reports.Clear();
        await api.UploadMediaAsync("7", second, "/" + "Sunday services", new Inline(n =>
        {
            // Runs on the first report, the start at 0, before PanelApi sends any chunk. It blocks
            // until the 10,000 bytes are on the panel, so they arrive ahead of the client's first
            // chunk.
            if (reports.Count == 0) SendChunkAsync(api, panel.Url, Fingerprint("7", second, song.Length), 0, song[..10_000]).GetAwaiter().GetResult();
            reports.Add(n);
        }), default);
        // Worked: the chunk at offset 0 gets a 409 holding 10,000, which is reported; the
        // remaining 20,000 bytes then go from there, reaching 30,000.
        Assert.Equal(new long[] { 0, 10_000, 30_000 }, reports);
        Assert.Equal(song, File.ReadAllBytes(Path.Combine(panel.Data, "library", "7", "Sunday services", "hymn.mp3")));

        // "/" is the library's top; a folder out of the library and a channel without uploads are refused.
        Assert.Equal("hymn.mp3", await api.UploadMediaAsync("7", second, "/", null, default));
        Assert.True(File.Exists(Path.Combine(panel.Data, "library", "7", "hymn.mp3")));
        // GetFullPath resolves the ".." steps to a folder above library/7, so finalize answers
        // 422.
        var escape = await Assert.ThrowsAsync<PanelException>(() => api.UploadMediaAsync("7", second, "/../../..", null, default));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, escape.Status);
        // Channel 9 is refused at init, before any bytes are sent.
        var closed = await Assert.ThrowsAsync<PanelException>(() => api.UploadMediaAsync("9", second, "/", null, default));
        Assert.Equal("This channel doesn't take uploads.", closed.Message);
    }

    /// <summary>
    /// Gives a SHA-256 of the channel, full path, file name and size joined by "|", as lower-case
    /// hex. The panel keeps only letters and digits for the partial file's name, which leaves this
    /// hex unchanged.
    /// </summary>
    static string Fingerprint(string channel, string path, long size) =>
        Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{channel}|{Path.GetFullPath(path)}|{Path.GetFileName(path)}|{size}")));

    [Fact]
    public async Task MediaFolders_AndTheReleaseCheck()
    {
        var api = await SignedInAsync();
        var folders = await api.MediaFoldersAsync("7", default);
        Assert.Equal(["/", "/recordings", "/Sermons"], folders!.Value.Folders);
        Assert.True(folders.Value.Uploads);
        // Channel 9 has no media_folders, so the panel's 404 comes back as null.
        Assert.Null(await api.MediaFoldersAsync("9", default));

        // 2.1.0 and 31 are the seed's release version and build.
        Assert.Equal(("2.1.0", 31), (await api.WindowsReleaseAsync()) is { } r ? (r.Version, r.Build) : default);
        var seed = JsonNode.Parse(File.ReadAllText(panel.Seed))!.AsObject();
        seed.Remove("release");
        var noRelease = Path.Combine(panel.Data, "no-release.json");
        File.WriteAllText(noRelease, seed.ToJsonString());
        // A second panel on the same data folder, but with a seed lacking release, answers
        // available false, which becomes null. The fixture disposes this panel along with the
        // first.
        Assert.Null(await new PanelApi(await panel.StartAsync(noRelease, panel.Data)).WindowsReleaseAsync());
    }

    [Fact]
    public async Task Logout_RevokesTheToken()
    {
        var api = await SignedInAsync();
        await api.LogoutAsync();
        // Logout removed the token on the panel, so the same api now gets 401.
        var e = await Assert.ThrowsAsync<PanelException>(() => api.ChannelsAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, e.Status);
    }

    [Fact]
    public async Task ConnectionTest_MeasuresAPositiveRate()
    {
        // The speedtest endpoint reads and discards the whole body, so a positive rate shows that
        // bytes went through.
        Assert.True(await NetworkCheck.MeasureUploadAsync(panel.Url + "/api/app/speedtest") > 0);
        // No route is mapped at nowhere, and the test expects the resulting 404 to surface as an
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => NetworkCheck.MeasureUploadAsync(panel.Url + "/api/app/nowhere"));
    }
}
