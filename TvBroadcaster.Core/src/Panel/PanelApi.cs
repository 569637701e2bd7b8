/*
 * Wraps the panel's phone API: every JSON call goes through SendAsync, which adds the bearer token
 * when one is set and turns any non-2xx reply into a PanelException carrying the status.
 * LoginAsync stores the returned token in Token, so it must succeed, or a token must be given to
 * the constructor, before the channel, viewer, heartbeat, media and logout calls authenticate.
 * UploadMediaAsync is the one path whose chunk requests bypass SendAsync. It handshakes with init,
 * sends the file in 4 MiB chunks over a second client with a longer timeout, moves to whatever
 * offset the server confirms, then finalizes. The other methods each map one endpoint and pick
 * fields out of the reply.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace TvBroadcaster.Core.Panel;

/// <summary>HTTP client for the panel's phone API (/api/app/*).
/// 401 means "sign in again", 429 means "wait", and typed errors carry the
/// server's message verbatim.</summary>
public sealed class PanelApi
{
    /// <summary>
    /// Shared by every SendAsync call; its 20-second timeout and default User-Agent and Accept
    /// headers are set once in the constructor.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Always ends in "/api/app/", so request paths are appended without a leading slash.
    /// </summary>
    private readonly string _base;

    /// <summary>
    /// Sent as a Bearer header whenever it is non-null; LoginAsync overwrites it, and the
    /// constructor accepts an initial value.
    /// </summary>
    public string? Token { get; set; }

    public PanelApi(string baseUrl = "https://tv.panel.example", string? token = null)
    {
        // Trailing slashes are trimmed first, so a base ending in "/" does not produce a doubled
        // slash before "api/app/".
        _base = baseUrl.TrimEnd('/') + "/api/app/";
        Token = token;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TvBroadcasterWindows/1.0");
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>Sends a request, parses the JSON object body, and throws
    /// <see cref="PanelException"/> (with status) on any non-2xx response.</summary>
    private async Task<JsonNode> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, _base + path);
        if (Token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body is not null) req.Content = JsonContent.Create(body);

        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read as text before the status check, so error replies can still supply
        // their own message.
        var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonNode? data = null;
        // A body that is not valid JSON, such as an HTML error page, leaves data null instead of
        // throwing, and the fallbacks below take over.
        try { data = JsonNode.Parse(text); } catch (System.Text.Json.JsonException) { }

        if (!res.IsSuccessStatusCode)
        {
            // The server's "message" field wins, then "error", then a fixed text chosen by status.
            // For example, a 429 with a non-JSON body gives the wait-a-minute text, and a 500
            // gives "Request failed (500)".
            var msg = data?["message"]?.GetValue<string>()
                      ?? data?["error"]?.GetValue<string>()
                      ?? res.StatusCode switch
                      {
                          HttpStatusCode.Unauthorized => "Your session expired. Sign in again.",
                          HttpStatusCode.TooManyRequests => "Too many attempts. Wait a minute and try again.",
                          _ => $"Request failed ({(int)res.StatusCode})",
                      };
            // two_factor_required is passed on so the caller can ask for a code and call
            // LoginAsync again with it.
            throw new PanelException(msg, data?["two_factor_required"]?.GetValue<bool>() ?? false, res.StatusCode);
        }

        // A success with no parseable body becomes an empty object, so callers can index it
        // without a null check and just see missing fields.
        return data ?? new JsonObject();
    }

    /// <summary>POST /login. An error response may carry
    /// two_factor_required=true with no token.</summary>
    public async Task<(string Token, List<Channel> Channels)> LoginAsync(string login, string password, string? code, CancellationToken ct = default)
    {
        // platform is fixed to "windows" and device is this machine's name.
        var body = new Dictionary<string, object?>
        {
            ["login"] = login,
            ["password"] = password,
            ["platform"] = "windows",
            ["device"] = Environment.MachineName,
        };
        // A blank or whitespace-only code is left out of the body entirely; otherwise it is
        // trimmed, so " 123456 " is sent as "123456".
        if (!string.IsNullOrWhiteSpace(code)) body["code"] = code.Trim();

        var data = await SendAsync(HttpMethod.Post, "login", body, ct).ConfigureAwait(false);
        // A 2xx reply without a token string is treated as an error, and Token keeps its previous
        // value.
        var token = data["token"]?.GetValue<string>()
                    ?? throw new PanelException("Unexpected response from the server", false);

        Token = token;   // all later calls authenticate via Bearer
        // The login reply already carries the channel list, so no separate /me call is needed.
        return (token, ParseChannels(data));
    }

    /// <summary>GET /me → the channels this login can access.</summary>
    public async Task<List<Channel>> ChannelsAsync(CancellationToken ct = default)
    {
        var data = await SendAsync(HttpMethod.Get, "me", null, ct).ConfigureAwait(false);
        return ParseChannels(data);
    }

    /// <summary>GET /channels/{id} — the channel's CURRENT settings.</summary>
    public async Task<Channel> ChannelAsync(string id, CancellationToken ct)
    {
        var data = await SendAsync(HttpMethod.Get, $"channels/{id}", null, ct).ConfigureAwait(false);
        // The channel must sit under a "channel" key; a reply without it throws instead of
        // yielding an empty channel.
        var node = data["channel"] ?? throw new PanelException("Unexpected channel response", false);
        return Channel.FromJson(node);
    }

    /// <summary>GET /channels/{id}/state → current server-side viewer count.
    /// Null when the count is unavailable.</summary>
    public async Task<int?> ViewersAsync(string id, CancellationToken ct = default)
    {
        var data = await SendAsync(HttpMethod.Get, $"channels/{id}/state", null, ct).ConfigureAwait(false);
        // The count is read as a double, so both 12 and 12.0 parse, and a fraction is truncated:
        // 12.7 gives 12. A missing, null or non-numeric field gives null.
        return data["viewers"] is JsonValue v && v.TryGetValue<double>(out var d)
            ? (int)d : null;
    }

    /// <summary>The per-second telemetry call.</summary>
    public Task HeartbeatAsync(string id, bool live, object stats, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"channels/{id}/encoder-heartbeat",
            new { live, platform = "windows", device = Environment.MachineName, stats }, ct);

    /// <summary>
    /// 4 MiB; this also sizes the reused read buffer, so no chunk request is ever larger.
    /// </summary>
    const int ChunkBytes = 4 * 1024 * 1024;   // must match the server MediaUploadController

    // Dedicated client with a longer timeout for the large chunks.
    private HttpClient? _upload;

    /// <summary>
    /// Resumable VOD upload: init (handshake — learn what the panel already has) →
    /// chunks of <see cref="ChunkBytes"/> (<paramref name="progress"/> reports bytes
    /// confirmed by the panel, so the UI never runs ahead of what survives a resume)
    /// → finalize into the channel library.
    /// A chunk is retried with a growing delay on transport failures; after five
    /// failures in a row the upload gives up and continues from the confirmed
    /// offset on the next try.
    /// </summary>
    public async Task<string> UploadMediaAsync(string id, string path, string folder,
        IProgress<long>? progress, CancellationToken ct)
    {
        // FileInfo.Length throws if the file does not exist, before any request is made.
        var info = new FileInfo(path);
        var size = info.Length;
        var name = info.Name;
        // Identifies THIS file so a resume/restart lands in the right partial file.
        var fingerprint = Convert.ToHexStringLower(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{id}|{info.FullName}|{name}|{size}")));

        // A change in channel, full path, name or size gives a new fingerprint and so a fresh
        // partial file on the panel.
        var init = await SendAsync(HttpMethod.Post, $"channels/{id}/upload/init",
            new { fingerprint, name, size }, ct).ConfigureAwait(false);
        // "received" is the byte count the panel already holds for this fingerprint; a missing or
        // non-integer value starts at 0. The first progress report therefore shows the amount
        // resumed.
        long sent = init["received"] is JsonValue v
            && v.TryGetValue<long>(out var r) ? r : 0;
        progress?.Report(sent);

        // Created on the first upload and kept for later ones; its 120-second timeout has to cover
        // a whole 4 MiB chunk.
        _upload ??= new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        // One buffer is reused for every chunk, because each request is fully sent before the next
        // read overwrites it.
        var buffer = new byte[ChunkBytes];
        int failures = 0;
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite, 64 * 1024, useAsync: true);

        while (sent < size)
        {
            ct.ThrowIfCancellationRequested();
            // Seeking to sent on every pass is what makes resync and retry work: after a 409 or a
            // transport failure, the next read starts at the confirmed offset, not after the bytes
            // last read.
            file.Position = sent;
            // Only the last chunk is shorter: a 10 MiB file goes out as 4, 4 and 2 MiB.
            var toRead = (int)Math.Min(ChunkBytes, size - sent);
            int read = await file.ReadAtLeastAsync(buffer, toRead, throwOnEndOfStream: false, ct)
                                 .ConfigureAwait(false);
            // A read of zero means the file now ends before size, and the loop stops.
            if (read <= 0) break;

            // Built by hand because the body is raw bytes and _upload does not share _http's
            // default headers, so Accept, User-Agent and Authorization are set per request.
            using var req = new HttpRequestMessage(HttpMethod.Post, _base + $"channels/{id}/upload/chunk");
            req.Content = new ByteArrayContent(buffer, 0, read);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.UserAgent.ParseAdd("TvBroadcasterWindows/1.0");
            if (Token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            // Fingerprint and offset tell the panel which partial file this chunk belongs to and
            // where it starts.
            req.Headers.Add("X-Upload-Fingerprint", fingerprint);
            req.Headers.Add("X-Upload-Offset", sent.ToString());

            try
            {
                using var res = await _upload.SendAsync(req, ct).ConfigureAwait(false);
                var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                JsonNode? data = null;
                try { data = JsonNode.Parse(body); } catch (System.Text.Json.JsonException) { }
                var recv = data?["received"] is JsonValue rv && rv.TryGetValue<long>(out var rr)
                    ? rr : (long?)null;

                // On success the server's "received" overrides local arithmetic, and sent advances
                // by read only when it is absent. A 409 with "received" jumps to the server's
                // count, back or forward. Any other status, or a 409 without it, throws a
                // PanelException. The catch filter below does not match that exception, so the
                // upload ends without a retry.
                if (res.IsSuccessStatusCode)
                    sent = recv ?? sent + read;
                else if (res.StatusCode == HttpStatusCode.Conflict && recv is { } resync)
                    sent = resync;                               // confirmed prefix — continue there
                else
                    throw new PanelException(
                        data?["message"]?.GetValue<string>() ?? $"Upload failed ({(int)res.StatusCode})",
                        false, res.StatusCode);
                // Only a reply the code accepts resets the counter, so the failure limit counts
                // consecutive failures.
                failures = 0;
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException
                                      || (e is TaskCanceledException && !ct.IsCancellationRequested))
            {
                // The first five consecutive failures wait 2, 4, 6, 8 and 10 seconds, and the
                // sixth throws. A TaskCanceledException counts as a failure only when ct is not
                // cancelled, meaning it came from the client timeout.
                if (++failures > 5)
                    throw new PanelException(
                        "Upload interrupted: check your connection and try again. It will continue where it stopped.",
                        false);
                // The next pass re-reads the chunk from the last confirmed offset.
                await Task.Delay(2000 * failures, ct).ConfigureAwait(false);
            }
            // Reported after every pass, including failed ones, where it repeats the previous
            // value.
            progress?.Report(sent);
        }

        // finalize places the file in the chosen folder; the panel's "name" is returned when
        // present, and otherwise the local file name.
        var fin = await SendAsync(HttpMethod.Post, $"channels/{id}/upload/finalize",
            new { fingerprint, name, size, folder }, ct).ConfigureAwait(false);
        return fin["name"]?.GetValue<string>() ?? name;
    }

    /// <summary>Official Windows desktop build as published by the panel.
    /// Null when no build is published (available == false).</summary>
    public async Task<(string Version, int Build, string Url, string Notes)?> WindowsReleaseAsync(CancellationToken ct = default)
    {
        var data = await SendAsync(HttpMethod.Get, "windows-version", null, ct).ConfigureAwait(false);
        // Only an explicit available=false short-circuits; a missing flag falls through to the
        // build and url checks.
        if (data["available"] is JsonValue f && f.TryGetValue<bool>(out var d) && !d) return null;
        var build = data["build"] is JsonValue w && w.TryGetValue<int>(out var e) ? e : 0;
        var url = data["url"]?.GetValue<string>() ?? "";
        // A missing or non-positive build, or an empty url, also means there is nothing to offer.
        if (build <= 0 || url.Length == 0) return null;
        // A missing version or notes field becomes an empty string.
        return (data["version"]?.GetValue<string>() ?? "",
                build, url, data["notes"]?.GetValue<string>() ?? "");
    }

    /// <summary>"Your files" list and whether the channel may add to it.
    /// Null when this panel doesn't expose it.</summary>
    public async Task<(List<string> Folders, bool Uploads)?> MediaFoldersAsync(string id, CancellationToken ct)
    {
        // Only a 404 is turned into null; every other PanelException still propagates.
        try
        {
            var data = await SendAsync(HttpMethod.Get, $"channels/{id}/media-folders", null, ct).ConfigureAwait(false);
            // Null entries are dropped, and a missing or non-array "folders" field gives an empty
            // list.
            var folders = data["folders"] is JsonArray fa
                ? fa.Select(n => n?.GetValue<string>()).OfType<string>().ToList() : [];
            // Uploads default to allowed: only an explicit boolean false disables them.
            var uploads = data["uploads_allowed"] is not JsonValue uv || !uv.TryGetValue<bool>(out var ub) || ub;
            return (folders, uploads);
        }
        catch (PanelException e) when (e.Status == HttpStatusCode.NotFound)
        {
            return null;   // older panel build
        }
    }

    /// <summary>POST /logout — server-side token revoke.</summary>
    public Task LogoutAsync(CancellationToken ct = default) => SendAsync(HttpMethod.Post, "logout", null, ct);

    /// <summary>
    /// Null array entries are skipped, and a missing "channels" key gives an empty list.
    /// </summary>
    private static List<Channel> ParseChannels(JsonNode root) =>
        root["channels"] is JsonArray arr ? arr.Where(n => n is not null).Select(n => Channel.FromJson(n!)).ToList() : [];
}
