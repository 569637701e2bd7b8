/*
 * A small working stand-in for the station's panel web service, with exactly the /api/app/ calls
 * PanelApi makes, plus the connection test's speedtest. It is not the real panel: it works from a
 * seed file of accounts (password, optional second-factor code), channels (target, encoding, media
 * folders) and the Windows release, listens on 127.0.0.1, and keeps what changes in memory and in
 * a data folder: bearer tokens, each channel's live state from its heartbeats, and uploads, whose
 * chunks are stored per fingerprint at the offset given until finalize moves the file into
 * library/<channel>/<folder>, making the folder.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

namespace TvBroadcaster.Stubs;

/// <summary>
/// Create reads the seed once, keeps tokens, heartbeats and upload locks in memory, and returns a
/// built app that the caller still has to run. Every call but login, windows-version and speedtest
/// needs the bearer token that login hands out; a token lasts until logout, and each channel route
/// then goes through Guard, which answers 401 for an unknown token and 404 for a channel the
/// account doesn't list. A heartbeat stores the live flag with its UTC time, and ChannelJson
/// reports live_now only while that time is under 90 seconds old. An upload is init, which reports
/// the bytes already held, then chunks, each appended under that fingerprint's lock only when its
/// offset equals the held length (otherwise 409 with that length), then finalize, which moves the
/// file once its length equals the given size and the folder resolves inside the channel's library.
/// Speedtest lifts the request size limit, then counts and drops the body.
/// </summary>
public static class PanelServer
{
    /// <summary>How long a heartbeat keeps its channel's live state.</summary>
    private static readonly TimeSpan HeartbeatLife = TimeSpan.FromSeconds(90);

    public static WebApplication Create(string seedPath, string dataDir, string url)
    {
        var seed = JsonNode.Parse(File.ReadAllText(seedPath))!;
        var accounts = seed["accounts"]!.AsArray().Select(a => a!).ToList();
        var channels = seed["channels"]!.AsArray().ToDictionary(c => c!["id"]!.ToString(), c => c!);
        var tokens = new ConcurrentDictionary<string, JsonNode>();        // token → account
        var beats = new ConcurrentDictionary<string, (bool Live, DateTime At)>();
        var uploads = new ConcurrentDictionary<string, object>();          // fingerprint → its lock
        var partial = Path.Combine(dataDir, "partial");
        Directory.CreateDirectory(partial);

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var api = app.MapGroup("/api/app");

        static IResult Error(int status, string message, bool twoFactor = false) =>
            Results.Json(new JsonObject { ["message"] = message, ["two_factor_required"] = twoFactor }, statusCode: status);

        JsonNode? Account(HttpContext http)
        {
            var header = http.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && tokens.TryGetValue(header[7..], out var a) ? a : null;
        }

        JsonNode? OwnChannel(JsonNode account, string id) =>
            account["channels"]!.AsArray().Any(c => c!.ToString() == id) ? channels.GetValueOrDefault(id) : null;

        JsonNode ChannelJson(JsonNode c)
        {
            var copy = c.DeepClone();
            var id = c["id"]!.ToString();
            copy["live_now"] = beats.TryGetValue(id, out var b) && b.Live && DateTime.UtcNow - b.At < HeartbeatLife;
            return copy;
        }

        JsonArray ChannelList(JsonNode account) =>
            new(account["channels"]!.AsArray().Select(id => channels.GetValueOrDefault(id!.ToString())).OfType<JsonNode>().Select(ChannelJson).ToArray());

        // Every channel call: a valid token, and a channel of that account.
        IResult? Guard(HttpContext http, string id, out JsonNode channel)
        {
            channel = null!;
            var account = Account(http);
            if (account is null) return Error(401, "Your session expired. Sign in again.");
            var c = OwnChannel(account, id);
            if (c is null) return Error(404, "No such channel.");
            channel = c;
            return null;
        }

        string PartialPath(string fingerprint) =>
            Path.Combine(partial, new string(fingerprint.Where(char.IsAsciiLetterOrDigit).ToArray()));

        long Received(string fingerprint) => File.Exists(PartialPath(fingerprint)) ? new FileInfo(PartialPath(fingerprint)).Length : 0;

        api.MapPost("/login", (JsonObject body) =>
        {
            var login = body["login"]?.ToString();
            var account = accounts.FirstOrDefault(a => string.Equals(a["login"]!.ToString(), login, StringComparison.OrdinalIgnoreCase));
            if (account is null || account["password"]!.ToString() != body["password"]?.ToString())
                return Error(401, "Wrong email or password.");
            if (account["code"] is { } code)
            {
                if (body["code"] is null) return Error(401, "Enter the code from your authenticator app.", twoFactor: true);
                if (body["code"]!.ToString() != code.ToString()) return Error(401, "That code isn't right.", twoFactor: true);
            }
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            tokens[token] = account;
            return Results.Json(new JsonObject { ["token"] = token, ["channels"] = ChannelList(account) });
        });

        api.MapGet("/me", (HttpContext http) =>
            Account(http) is { } account
                ? Results.Json(new JsonObject { ["channels"] = ChannelList(account) })
                : Error(401, "Your session expired. Sign in again."));

        api.MapGet("/channels/{id}", (HttpContext http, string id) =>
            Guard(http, id, out var c) ?? Results.Json(new JsonObject { ["channel"] = ChannelJson(c) }));

        api.MapGet("/channels/{id}/state", (HttpContext http, string id) =>
            Guard(http, id, out var c) ?? Results.Json(new JsonObject { ["viewers"] = c["viewers"]?.DeepClone() }));

        api.MapPost("/channels/{id}/encoder-heartbeat", (HttpContext http, string id, JsonObject body) =>
        {
            if (Guard(http, id, out _) is { } refused) return refused;
            beats[id] = (body["live"]?.GetValue<bool>() == true, DateTime.UtcNow);
            return Results.Json(new JsonObject { ["ok"] = true });
        });

        api.MapGet("/channels/{id}/media-folders", (HttpContext http, string id) =>
        {
            if (Guard(http, id, out var c) is { } refused) return refused;
            if (c["media_folders"] is not JsonArray folders) return Error(404, "This channel has no media library.");
            return Results.Json(new JsonObject { ["folders"] = folders.DeepClone(), ["uploads_allowed"] = c["uploads_allowed"]?.DeepClone() ?? true });
        });

        api.MapPost("/channels/{id}/upload/init", (HttpContext http, string id, JsonObject body) =>
        {
            if (Guard(http, id, out var c) is { } refused) return refused;
            if (c["uploads_allowed"]?.GetValue<bool>() == false) return Error(403, "This channel doesn't take uploads.");
            return Results.Json(new JsonObject { ["received"] = Received(body["fingerprint"]!.ToString()) });
        });

        api.MapPost("/channels/{id}/upload/chunk", async (HttpContext http, string id) =>
        {
            if (Guard(http, id, out _) is { } refused) return refused;
            var fingerprint = http.Request.Headers["X-Upload-Fingerprint"].ToString();
            if (fingerprint.Length == 0 || !long.TryParse(http.Request.Headers["X-Upload-Offset"], out var offset))
                return Error(400, "The chunk has no fingerprint or offset.");
            using var data = new MemoryStream();
            await http.Request.Body.CopyToAsync(data);
            lock (uploads.GetOrAdd(fingerprint, _ => new object()))
            {
                var held = Received(fingerprint);
                // A chunk that doesn't start where the panel's copy ends is refused with what it holds.
                if (offset != held) return Results.Json(new JsonObject { ["received"] = held }, statusCode: 409);
                using (var file = new FileStream(PartialPath(fingerprint), FileMode.Append)) data.WriteTo(file);
                return Results.Json(new JsonObject { ["received"] = held + data.Length });
            }
        });

        api.MapPost("/channels/{id}/upload/finalize", (HttpContext http, string id, JsonObject body) =>
        {
            if (Guard(http, id, out _) is { } refused) return refused;
            var fingerprint = body["fingerprint"]!.ToString();
            var folder = body["folder"]?.ToString() ?? "";
            // Folders are "/"-rooted in the channel's library ("/" is its top); a new one is made,
            // but none may lead out of the library.
            var library = Path.GetFullPath(Path.Combine(dataDir, "library", id));
            var dir = Path.GetFullPath(Path.Combine(library, folder.TrimStart('/')));
            if (dir != library && !dir.StartsWith(library + Path.DirectorySeparatorChar))
                return Error(422, $"There is no folder \"{folder}\".");
            lock (uploads.GetOrAdd(fingerprint, _ => new object()))
            {
                var held = Received(fingerprint);
                if (held != body["size"]!.GetValue<long>())
                    return Results.Json(new JsonObject { ["message"] = "The upload isn't complete.", ["received"] = held }, statusCode: 409);
                var name = Path.GetFileName(body["name"]!.ToString());
                Directory.CreateDirectory(dir);
                File.Move(PartialPath(fingerprint), Path.Combine(dir, name), overwrite: true);
                return Results.Json(new JsonObject { ["name"] = name });
            }
        });

        api.MapGet("/windows-version", () =>
            seed["release"] is JsonObject release
                ? Results.Json(new JsonObject
                {
                    ["available"] = true, ["version"] = release["version"]?.DeepClone(), ["build"] = release["build"]?.DeepClone(),
                    ["url"] = release["url"]?.DeepClone(), ["notes"] = release["notes"]?.DeepClone(),
                })
                : Results.Json(new JsonObject { ["available"] = false }));

        api.MapPost("/logout", (HttpContext http) =>
        {
            var header = http.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ") || !tokens.TryRemove(header[7..], out _))
                return Error(401, "Your session expired. Sign in again.");
            return Results.Json(new JsonObject { ["ok"] = true });
        });

        // The connection test's upload: read to the end, however long, and thrown away.
        api.MapPost("/speedtest", async (HttpContext http) =>
        {
            http.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = null;
            var buffer = new byte[64 * 1024];
            long total = 0;
            int n;
            while ((n = await http.Request.Body.ReadAsync(buffer)) > 0) total += n;
            return Results.Json(new JsonObject { ["received"] = total });
        });

        return app;
    }
}
