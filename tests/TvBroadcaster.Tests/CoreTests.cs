/*
 * Core without a network: the AMF0 encoder against its decoder, H.264 framing and the avcC
 * record, a channel read from the panel's JSON, and the settings file written and read back.
 */
using System.Text.Json.Nodes;
using TvBroadcaster.Core.Codecs;
using TvBroadcaster.Core.Net;
using TvBroadcaster.Core.Panel;
using TvBroadcaster.Core.Settings;

namespace TvBroadcaster.Tests;

public class CoreTests
{
    [Fact]
    public void Amf0_WriteThenRead_GivesBackWhatRtmpSends()
    {
        // The connect object mixes the value kinds AMF0 carries: strings, numbers, a boolean, a
        // null and a nested object. Its numbers are doubles (48000d) because the last assert
        // requires Write to refuse an int.
        var connect = new Dictionary<string, object?>
        {
            ["app"] = "live",
            ["tcUrl"] = "rtmp://host/live",
            ["nested"] = new Dictionary<string, object?> { ["stereo"] = true, ["rate"] = 48000d, ["none"] = null },
        };
        var longText = new string('é', 40_000);   // 80,000 UTF-8 bytes: a long string
        using var ms = new MemoryStream();
        foreach (var v in new object?[] { "connect", 1d, connect, null, false, longText }) Amf0.Write(ms, v);

        // ReadAll decodes the concatenated values in the order they were written, so back[i] pairs
        // with the i-th value in the write loop.
        var back = Amf0.ReadAll(ms.ToArray());

        Assert.Equal(6, back.Count);
        Assert.Equal("connect", back[0]);
        Assert.Equal(1d, back[1]);
        var obj = Assert.IsType<Dictionary<string, object?>>(back[2]);
        Assert.Equal("rtmp://host/live", obj["tcUrl"]);
        var inner = Assert.IsType<Dictionary<string, object?>>(obj["nested"]);
        Assert.Equal(true, inner["stereo"]);
        Assert.Equal(48000d, inner["rate"]);
        Assert.Null(inner["none"]);
        Assert.Null(back[3]);
        Assert.Equal(false, back[4]);
        Assert.Equal(longText, back[5]);
        // A boxed int is not among the kinds Write takes, so it throws ArgumentException rather
        // than writing 5 as a number.
        Assert.Throws<ArgumentException>(() => Amf0.Write(new MemoryStream(), 5));
    }

    /// <summary>
    /// The low five bits of each unit's first byte give its NAL type: 0x67 → 7 (SPS), 0x68 → 8
    /// (PPS), 0x65 → 5 (IDR slice).
    /// </summary>
    static readonly byte[] Sps = [0x67, 0x4D, 0x40, 0x1F, 0xAA];
    static readonly byte[] Pps = [0x68, 0xEE, 0x3C];
    static readonly byte[] Idr = [0x65, 0x88, 0x80];

    [Fact]
    public void H264_SplitsBothFramings_AndBuildsAvcC()
    {
        // Mixes four-byte and three-byte start codes and puts an access unit delimiter (0x09 →
        // type 9) between the PPS and the IDR. SplitAny must find all four units whichever start
        // code comes before each.
        byte[] annexB = [0, 0, 0, 1, .. Sps, 0, 0, 1, .. Pps, 0, 0, 0, 1, 0x09, 0xF0, 0, 0, 1, .. Idr];
        var nals = H264.SplitAny(annexB);
        Assert.Equal(4, nals.Count);
        Assert.Equal(Sps, nals[0].ToArray());
        Assert.Equal(Idr, nals[3].ToArray());

        // Only the IDR slice counts as media; the SPS, the PPS and the delimiter are left out.
        var media = H264.MediaNals(nals);
        Assert.Equal(Idr, Assert.Single(media).ToArray());

        // AVCC framing of the same units splits back into them.
        var avcc = H264.ToAvcc(nals);
        Assert.False(H264.IsAnnexB(avcc));
        Assert.Equal(nals.Select(n => n.ToArray()), H264.SplitAny(avcc).Select(n => n.ToArray()));

        var avcC = H264.AvcCFromNals(nals)!;
        // Worked record: version 1, then Sps[1..4] (0x4D, 0x40, 0x1F) as profile, compatibility
        // and level. Next comes 0xFF, whose low two bits give four-byte lengths, then 0xE1, whose
        // low five bits count one SPS, then that SPS's length as two bytes (0, 5).
        Assert.Equal(new byte[] { 1, 0x4D, 0x40, 0x1F, 0xFF, 0xE1, 0, (byte)Sps.Length }, avcC[..8]);
        Assert.Equal(Pps, avcC[^Pps.Length..]);
        // With no SPS among the units there is no record to build, so the result is null.
        Assert.Null(H264.AvcCFromNals(H264.SplitAny((byte[])[0, 0, 1, .. Idr])));
    }

    [Fact]
    public void Channel_FromJson_FillsDefaultsAndTruncatesFractions()
    {
        // The numeric id 7 becomes "7", and viewers 12.9 and fps 29.97 are cut to 12 and 29 rather
        // than rounded. The three Encoding values the JSON lacks (3500, 128, 2) come from
        // defaults.
        var full = Channel.FromJson(JsonNode.Parse("""
            {"id":7,"name":"Main","slug":"main","live_now":true,"viewers":12.9,"can_go_live":true,
             "target":{"server_url":"rtmp://in/live","stream_key":"k"},
             "encoding":{"width":1920,"height":1080,"fps":29.97,"video_kbps":4500}}
            """)!);
        Assert.Equal("7", full.Id);
        Assert.Equal(12, full.Viewers);
        Assert.Equal("rtmp://in/live", full.ServerUrl);
        Assert.Equal(new Encoding(1920, 1080, 29, 4500, 3500, 128, 2), full.Encoding);

        // A channel with only a name: the missing fields give an empty id, not live, no stream key
        // and the default Encoding.
        var bare = Channel.FromJson(JsonNode.Parse("""{"name":"Bare"}""")!);
        Assert.Equal("", bare.Id);
        Assert.False(bare.LiveNow);
        Assert.Null(bare.StreamKey);
        Assert.Equal(new Encoding(), bare.Encoding);
    }

    [Fact]
    public void AppSettings_SaveThenLoad_KeepsPreferences()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var was = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Pointing XDG_DATA_HOME at a fresh folder makes Load and Save use home/TV
        // Broadcaster/settings.json, so the test neither reads nor overwrites another settings
        // file. The finally block restores the old value, even when it was null.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            Assert.Equal("none", AppSettings.Load().Mode);   // no file yet
            var s = new AppSettings { Language = "es", Mode = "meltarel", FixedKbps = 4000, LastChannelId = "7" };
            s.Destinations.Add(new Destination { Name = "YouTube", Url = "rtmp://a.rtmp.youtube.com/live2", Enabled = true });
            s.Save();
            // Only the encrypted forms of the token and manual key reach the file.
            var file = (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(home, "TV Broadcaster", "settings.json")))!;
            Assert.False(file.ContainsKey("Token") || file.ContainsKey("ManualKey"));

            var back = AppSettings.Load();
            Assert.Equal("es", back.Language);
            Assert.Equal("meltarel", back.Mode);
            Assert.Equal(4000, back.FixedKbps);
            var d = Assert.Single(back.Destinations);
            // The test never set the destination's Id, yet that Id must survive the save and load
            // unchanged.
            Assert.Equal((s.Destinations[0].Id, "YouTube", true), (d.Id, d.Name, d.Enabled));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", was);
        }
    }
}
