/*
 * Fills the form from saved settings, treats the platform toggles as one exclusive choice that may
 * prefill the server address, and on save checks the address scheme and key before storing the
 * trimmed values. The broadcast target is built from the settings only after they are saved, so it
 * matches what was stored.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using TvBroadcaster.App.Services;

namespace TvBroadcaster.App.Pages;

/// <summary>Pick YouTube / Facebook / Twitch or your own server, then paste the stream key. Nothing to sign into.</summary>
public sealed partial class StreamKeyPage : Page
{
    public StreamKeyPage()
    {
        InitializeComponent();
        // Null saved values become empty strings, so the boxes start blank.
        var s = Studio.Current.Settings;
        ServerBox.Text = s.ManualServerUrl ?? "";
        KeyBox.Password = s.ManualKey ?? "";
        NameBox.Text = s.ManualName ?? "";
    }

    private void OnPlatform(object sender, RoutedEventArgs e)
    {
        // All four toggles share this handler; clicking one unchecks the rest, and clicking the
        // checked one keeps it checked.
        var pressed = (ToggleButton)sender;
        foreach (var b in new[] { RtmpChoice, YtChoice, FbChoice, TwChoice })
            b.IsChecked = b == pressed;

        var server = (string)pressed.Tag;
        // An empty tag, as on the own-server choice, leaves the typed address in place.
        if (server.Length > 0)
            ServerBox.Text = server;

        HelpText.Text = pressed == YtChoice ? "Find it in YouTube Studio › Go live › Stream key."
                      : pressed == FbChoice ? "Find it in Facebook Live Producer › Stream key."
                      : pressed == TwChoice ? "Find it in your Twitch dashboard › Settings › Stream."
                      : "Enter your TV server's RTMP address and stream key (ask your streaming provider if unsure).";
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var server = ServerBox.Text.Trim();
        if (!server.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase)
            && !server.StartsWith("rtmps://", StringComparison.OrdinalIgnoreCase)) { ErrorText.Text = "The server URL must start with rtmp:// or rtmps://"; ErrorText.Visibility = Visibility.Visible; return; }
        // A whitespace-only key is rejected; on either failure nothing is saved.
        if (string.IsNullOrWhiteSpace(KeyBox.Password)) { ErrorText.Text = "Paste your stream key."; ErrorText.Visibility = Visibility.Visible; return; }

        var studio = Studio.Current;
        var settings = studio.Settings;
        settings.Mode = "anonymous";
        settings.ManualServerUrl = server;
        settings.ManualKey = KeyBox.Password.Trim();
        settings.ManualName = NameBox.Text.Trim();
        settings.Save();

        // A blank name falls back to "My TV server".
        studio.Target = new MainTarget(string.IsNullOrWhiteSpace(settings.ManualName) ? "My TV server" : settings.ManualName, server, settings.ManualKey, Studio.ManualEncoding(settings), null, true);
        Frame.Navigate(typeof(StudioPage));
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        // With no history, such as when this is the first page, it goes to the welcome page
        // instead.
        if (Frame.CanGoBack) Frame.GoBack(); else Frame.Navigate(typeof(WelcomePage));
    }
}
