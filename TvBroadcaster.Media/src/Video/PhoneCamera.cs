/*
 * Maps phone-camera device names to RTMP ports and URLs, and builds the pairing link a phone uses
 * to connect. NameFor, Number and PortFor round-trip, with phone n on BasePort + n - 1.
 * LocalAddresses ranks this machine's IPv4 addresses so the link lists the likeliest reachable one
 * first. Key and ListenHost are static settings read every time a URL or link is built, so
 * changing them affects every phone.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TvBroadcaster.Media.Video;

/// <summary>
/// A phone can come in as a video input over the network, no cable. The pairing link carries
/// the addresses, the port, the shared key and the name of the box that made it; the phone
/// then pushes RTMP to "rtmp://host:port/phonecam/key" on this box.
/// </summary>
public static class PhoneCamera
{
    public const string Name = "Phone camera";     // the first one, and what a single phone pairs as
    /// <summary>
    /// Phone 3 is device "Phone camera 3" on port 19352.
    /// </summary>
    public const int BasePort = 19350;             // phone n listens on BasePort + n - 1
    /// <summary>
    /// NameFor and PortFor don't check this limit.
    /// </summary>
    public const int MaxPhones = 4;

    /// <summary>The shared key the phone puts in its push URL; settable before anything listens.</summary>
    public static string Key { get; set; } = "tvb";
    /// <summary>Where every phone listens. 0.0.0.0 covers every local network.</summary>
    public static string ListenHost { get; set; } = "0.0.0.0";

    /// <summary>The external device name for phone n — "Phone camera", then "… 2", "… 3", "… 4".</summary>
    public static string NameFor(int n) => n <= 1 ? Name : $"{Name} {n}";

    /// <summary>Any of the phone devices, regardless of how many are paired right now.</summary>
    public static bool Is(string device) =>
        device == Name || (device.StartsWith(Name + " ", StringComparison.Ordinal) && int.TryParse(device[(Name.Length + 1)..], out _));
    /// <summary>Phone number for a device name — 1 for the original "Phone camera".</summary>
    public static int Number(string device) =>
        device == Name ? 1 : int.TryParse(device[(Name.Length + 1)..], out var n) ? n : 1;
    /// <summary>The RTMP port phone n pushes to on this box.</summary>
    public static int PortFor(string device) => BasePort + Number(device) - 1;
    /// <summary>
    /// PortFor goes through Number, which slices past the base name. A device string that is
    /// neither the base name nor longer than it plus a space throws there, and an unparsable suffix
    /// falls back to phone 1.
    /// </summary>
    public static string ListenUrl(string device) => $"rtmp://{ListenHost}:{PortFor(device)}/phonecam/{Key}";
    /// <summary>The URL a phone pushes to, given one of this box's addresses.</summary>
    public static string PushUrl(string host, string device) => $"rtmp://{host}:{PortFor(device)}/phonecam/{Key}";

    /// <summary>tvbroadcaster://phonecam?h=a,b,c&amp;p=19350&amp;k=tvb&amp;n=Box&amp;v=1 — h lists every LAN
    /// address, most likely first. p is the port of the device being paired.</summary>
    public static string PairingLink(string device, IEnumerable<string> hosts, string pcName) =>
        "tvbroadcaster://phonecam?h=" + Uri.EscapeDataString(string.Join(",", hosts))
        + "&p=" + PortFor(device)
        + "&k=" + Uri.EscapeDataString(Key)
        + "&n=" + Uri.EscapeDataString(pcName)
        + "&v=1";

    /// <summary>LAN IPv4 addresses worth pairing through, best guess first: a physical NIC with a
    /// gateway (a hotspot has one too), then any other real NIC, then virtual/VPN last.</summary>
    public static List<string> LocalAddresses()
    {
        // Each address is paired with a rank, and a lower rank is listed earlier.
        var found = new List<(string ip, int rank)>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Adapters that are down or loopback are skipped, and so is one whose properties can't
            // be read.
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            IPInterfaceProperties props;
            try { props = nic.GetIPProperties(); } catch { continue; }
            bool hasGateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
            var noise = (nic.Description + " " + nic.Name).ToLowerInvariant();
            // This guess goes by adapter name and description alone. Any text containing "tap"
            // matches, for example.
            bool virtualish = noise.Contains("virtual") || noise.Contains("vmware") || noise.Contains("hyper-v") || noise.Contains("vbox")
                || noise.Contains("wsl") || noise.Contains("vpn") || noise.Contains("tap") || noise.Contains("bluetooth");
            foreach (var addr in props.UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(addr.Address)) continue;
                var b = addr.Address.GetAddressBytes();
                if (b[0] == 169 && b[1] == 254) continue;                    // APIPA — no network at all
                // Wi-Fi with a gateway ranks 0, Ethernet with a gateway 1, and other types with a
                // gateway 5. No gateway adds 10 and virtual adds 20, so a virtual Ethernet adapter
                // with no gateway ranks 31.
                int rank = (hasGateway ? 0 : 10) + (virtualish ? 20 : 0)
                    + (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 0
                        : nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 1 : 5);
                found.Add((addr.Address.ToString(), rank));
            }
        }
        // OrderBy is stable, so equal ranks keep the order they were found in. Distinct keeps an
        // address's first, best-ranked appearance when two adapters report the same one.
        return found.OrderBy(f => f.rank).Select(f => f.ip).Distinct().ToList();
    }
}
