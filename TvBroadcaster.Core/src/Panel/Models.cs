/*
 * Defines immutable records for a panel channel and its encoding settings. It builds a Channel
 * from one JSON node and fills in a default wherever a field is missing.
 */
using System.Text.Json.Nodes;

namespace TvBroadcaster.Core.Panel;

/// <summary>Transcoding settings for a channel.</summary>
public sealed record Encoding(
    int Width = 1280, int Height = 720, int Fps = 30,
    int VideoKbps = 2500, int MaxVideoKbps = 3500, int AudioKbps = 128, int KeyframeSec = 2);

/// <summary>A broadcast channel of the panel.</summary>
public sealed record Channel(
    string Id,
    string Name,
    string Slug,
    string? LogoUrl,
    string? WatchUrl,
    bool LiveNow,
    int Viewers,
    bool CanGoLive,
    string? ServerUrl,
    string? StreamKey,
    Encoding Encoding)
{
    /// <summary>
    /// Reads any JSON number and truncates it to int, so 29.97 becomes 29. A null node, a missing
    /// key or a non-numeric value yields the default d.
    /// </summary>
    internal static int Num(JsonNode? x, string k, int d) => x?[k] is JsonValue v && v.TryGetValue<double>(out var n) ? (int)n : d;

    public static Channel FromJson(JsonNode n)
    {
        // If target is absent, ServerUrl and StreamKey are null. If encoding is absent, every
        // encoding field falls back to its default, such as 1280x720 at 30 fps.
        var t = n["target"];
        var e = n["encoding"];
        return new Channel(
            n["id"]?.ToString() ?? "",
            n["name"]?.GetValue<string>() ?? "",
            n["slug"]?.GetValue<string>() ?? "",
            n["logo_url"]?.GetValue<string>(),
            n["watch_url"]?.GetValue<string>(),
            n["live_now"]?.GetValue<bool>() ?? false,
            Num(n, "viewers", 0),
            n["can_go_live"]?.GetValue<bool>() ?? false,
            t?["server_url"]?.GetValue<string>(),
            t?["stream_key"]?.GetValue<string>(),
            new Encoding(
                Num(e, "width", 1280),
                Num(e, "height", 720),
                Num(e, "fps", 30),
                Num(e, "video_kbps", 2500),
                Num(e, "max_video_kbps", 3500),
                Num(e, "audio_kbps", 128),
                Num(e, "keyframe_sec", 2)));
    }
}
