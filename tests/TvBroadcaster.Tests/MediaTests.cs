/*
 * The part of Media that runs without FFmpeg: how phone cameras are named, where each one
 * listens and what the pairing link hands the phone.
 */
using TvBroadcaster.Media.Video;

namespace TvBroadcaster.Tests;

public class MediaTests
{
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
