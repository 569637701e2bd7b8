/*
 * Microseconds since the program started, read from one shared high-resolution stopwatch.
 */
using System.Diagnostics;
namespace TvBroadcaster.Media;

public static class Clock
{
    private static readonly Stopwatch Watch = Stopwatch.StartNew();

    public static long NowUs => Watch.Elapsed.Ticks / TimeSpan.TicksPerMicrosecond;
}
