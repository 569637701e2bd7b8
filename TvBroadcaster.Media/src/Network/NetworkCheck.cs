/*
 * The go-live connection test: uploads random bytes to a test address for a few seconds and turns
 * what went out into megabits per second. The body is written until its time is up, so a slow
 * link sends less rather than taking longer.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;

namespace TvBroadcaster.Media.Network;

public static class NetworkCheck
{
    /// <summary>How long the upload runs.</summary>
    private static readonly TimeSpan Length = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The upload rate to <paramref name="spot"/> in megabits per second: 12,500,000 bytes in 3
    /// seconds read as 33.3. A failed request throws.
    /// </summary>
    public static async Task<double> MeasureUploadAsync(string spot)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var body = new TimedUpload(Length);
        var watch = Stopwatch.StartNew();
        using var res = await http.PostAsync(spot, body).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        return body.Sent * 8 / watch.Elapsed.TotalSeconds / 1_000_000;
    }

    /// <summary>A request body of random 64 KiB blocks, sent until its time is up.</summary>
    private sealed class TimedUpload(TimeSpan length) : HttpContent
    {
        public long Sent { get; private set; }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var block = RandomNumberGenerator.GetBytes(64 * 1024);
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < length)
            {
                await stream.WriteAsync(block).ConfigureAwait(false);
                Sent += block.Length;
            }
        }

        // No length up front: the body goes out chunked.
        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }
    }
}
