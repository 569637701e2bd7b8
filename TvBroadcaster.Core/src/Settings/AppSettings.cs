/*
 * Keeps user preferences in one indented JSON file under the local application data folder: Load
 * reads it back and Save writes it. The token and stream keys are held as Base64 text of bytes
 * encrypted for the current Windows user. The Token, ManualKey and KeyOf accessors decrypt on each
 * read, and the setters and SetKey encrypt. A value that cannot be decrypted reads as null rather
 * than throwing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TvBroadcaster.Core.Settings;

/// <summary>A custom multistream destination. <c>KeyProtected</c> encrypted at rest.</summary>
public sealed class Destination
{
    /// <summary>
    /// A new destination gets "x-" plus the first 8 hex digits of a fresh GUID. Loading a saved
    /// file replaces that value with the stored one.
    /// </summary>
    public string Id { get; set; } = "x-" + Guid.NewGuid().ToString("N")[..8];
    public bool Enabled { get; set; }
    public string Kind { get; set; } = "custom";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";                 // rtmp(s)://host/app (without the key)
    public string? KeyProtected { get; set; }
}

/// <summary>
/// Application settings — a single JSON file in LocalAppData. The sensitive ones (token, manual key)
/// are stored encrypted with the Windows DPAPI (CurrentUser), so they don't live plaintext on disk.
/// </summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string? Language { get; set; }

    /// <summary>"none" | "meltarel" (signed in to the panel) | "anonymous" (a server URL and stream key).</summary>
    public string Mode { get; set; } = "none";

    // ── Panel mode (RensaVel Pro personal token) ──
    public string? TokenProtected { get; set; }
    public string? LastChannelId { get; set; }

    // ── Manual mode (any RTMP destination: YouTube, Twitch, Kick…) ──
    public string? ManualServerUrl { get; set; }
    public string? ManualKeyProtected { get; set; }
    public string? ManualName { get; set; }
    public int ManualHeight { get; set; } = 720;
    public int ManualFps { get; set; } = 30;

    // ── Devices and quality (shared by both) ──
    public string? CameraName { get; set; }
    public string? MicName { get; set; }
    /// <summary>The upload key a phone streams to this computer with.</summary>
    public string? PhoneKey { get; set; }
    public int FixedKbps { get; set; }
    public bool RecordBroadcasts { get; set; }             // save a copy to disk (footage)
    public string? RecordingsFolder { get; set; }

    /// <summary>Where the go-live checklist's connection test uploads to.</summary>
    public string TestSpot { get; set; } = "https://tv.panel.example/api/app/speedtest";

    // ── Multistream (YouTube, Facebook, Twitch simultaneously) ──
    public List<Destination> Destinations { get; set; } = new();

    public string? KeyOf(Destination d) => Unprotect(d.KeyProtected);
    /// <summary>
    /// Blank or whitespace-only input clears the key to null. Otherwise the trimmed text is
    /// encrypted, so " abc " is stored as the encryption of "abc".
    /// </summary>
    public void SetKey(Destination d, string? key) => d.KeyProtected = string.IsNullOrWhiteSpace(key) ? null : Protect(key.Trim());

    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TV Broadcaster");
    private static string FilePath => Path.Combine(Dir, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            // A missing file, unreadable text or invalid JSON all fall through to a fresh instance
            // with defaults, and so does a JSON null literal.
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        // The text is written to a .tmp sibling first and then moved over settings.json, so the
        // real file is replaced only after all of the text has been written.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>The RensaVel personal token as plaintext (encrypted on disk).</summary>
    [JsonIgnore]
    public string? Token { get => Unprotect(TokenProtected); set => TokenProtected = Protect(value); }
    /// <summary>Manual stream key as plaintext (encrypted on disk).</summary>
    [JsonIgnore]
    public string? ManualKey { get => Unprotect(ManualKeyProtected); set => ManualKeyProtected = Protect(value); }

    private static string? Protect(string? s)
    {
        // Null passes through, so assigning null to Token or ManualKey leaves no stored secret.
        if (s is null) return null;
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser));
    }

    private static string? Unprotect(string? s)
    {
        if (s is null) return null;
        // Bad Base64, or data that cannot be decrypted for this user, returns null, so callers see
        // an absent secret instead of an exception.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }
}
