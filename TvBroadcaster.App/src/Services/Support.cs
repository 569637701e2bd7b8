/*
 * Keeps the help, ordering and download links as fixed URIs that are built once, and opens any of
 * them through the Windows launcher. Callers pass one of the properties to Open and never deal
 * with the launch themselves.
 */
using Windows.System;

namespace TvBroadcaster.App.Services;

/// <summary>
/// The help and ordering links in one place. Each opens through the system launcher rather than
/// inside the app window.
/// </summary>
public static class Support
{
    public const string WhatsAppNumber = "15555550100";
    public const string WhatsAppMessage = "Please i need assistance with the TV Broadcaster Windows App.";

    /// <summary>Hand a link to the system; a failure is logged rather than shown.</summary>
    public static async void Open(Uri uri)
    {
        // Open is async void, so the caller cannot await it or catch anything from it. A launch
        // failure therefore only ever shows up as a log line.
        try { await Launcher.LaunchUriAsync(uri); }
        catch (Exception e) { App.Log("Open link: " + e.Message); }
    }

    /// <summary>
    /// EscapeDataString percent-encodes the spaces and punctuation of the message so that it
    /// survives whole as the text query value.
    /// </summary>
    public static Uri WhatsAppUri { get; } = new($"https://wa.me/{WhatsAppNumber}?text={Uri.EscapeDataString(WhatsAppMessage)}");

    /// <summary>The ordering page, scrolled to the pricing section.</summary>
    public static Uri OrderStationUri { get; } = new("https://vendor.example/webtv.php#pricing");
    public static Uri Website { get; } = new("https://vendor.example/");
    public static Uri Directory { get; } = new("https://directory.example/");
    public static Uri MobileApp { get; } = new("https://play.google.com/store/apps/details?id=com.example.tvapp");
    public static Uri RadioEncoderAndroid { get; } = new("https://play.google.com/store/apps/details?id=com.example.radioapp");
    public static Uri RadioEncoderWindows { get; } = new("https://vendor.example/download.php?f=win");
    public static Uri RadioEncoderPage { get; } = new("https://vendor.example/radio-encoder-pro.php");
}
