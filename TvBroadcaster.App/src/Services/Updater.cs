using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TvBroadcaster.App.Services;

/// <summary>
/// Checks for a newer Windows release and, on the user's say-so, downloads the new installer and
/// runs it, which closes the app so the installer can replace its files.
/// </summary>
public static class Updater
{
    public sealed record Release(string Version, int Build, string Url, string Notes);

    public static async Task<Release?> CheckAsync()
    {
        try
        {
            var info = await Studio.Current.Api.WindowsReleaseAsync();
            return info is { Build: > 30, Url: var u } && u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? new Release(info.Value.Version, info.Value.Build, u, info.Value.Notes)
                : null;
        }
        catch (Exception ex)
        {
            App.Log("Update check: " + ex.Message);
            return null;
        }
    }

    /// <summary>Downloads the installer to %TEMP% and runs it; returns when the app is about to exit.</summary>
    public static async Task InstallAsync(Release r, IProgress<double>? progress, CancellationToken ct)
    {
        var path = Path.Combine(Path.GetTempPath(), $"TVBroadcasterSetup-{r.Build}.exe");
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
        using (var res = await http.GetAsync(r.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            res.EnsureSuccessStatusCode();
            var total = res.Content.Headers.ContentLength ?? 0;
            long got = 0;
            await using var src = await res.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(path);
            var buf = new byte[1 << 16];
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                got += n;
                if (total > 0) progress?.Report((double)got / total);
            }
        }
        // The installer starts first, so a declined elevation prompt throws with the studio still
        // running; once it has started, the studio is freed before the app exits.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, "/SILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = true });
        await Studio.Current.DisposeAsync();
        Application.Current.Exit();
    }

    /// <summary>On launch: show the dialog if there's a newer build.</summary>
    public static async Task OfferAsync(XamlRoot root)
    {
        var r = await CheckAsync();
        if (r is null || Studio.Current.IsLive || Studio.Current.IsRecording) return; // never interrupt a show or a take
        await ShowDialogAsync(root, r);
    }

    /// <summary>Shows the update dialog; on "Update now" it downloads with a progress bar.</summary>
    public static async Task ShowDialogAsync(XamlRoot root, Release r)
    {
        var bar = new ProgressBar { Maximum = 1, Visibility = Visibility.Collapsed };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        var panel = new StackPanel { Spacing = 10, Width = 440 };
        panel.Children.Add(new TextBlock { Text = Lang.F("Version {0} is ready (you have {1}).", r.Version, "2.0.0"), TextWrapping = TextWrapping.Wrap });
        if (r.Notes.Length > 0) panel.Children.Add(new TextBlock { Text = r.Notes, TextWrapping = TextWrapping.Wrap, FontSize = 13, Opacity = 0.8 });
        panel.Children.Add(bar);
        panel.Children.Add(status);

        var dlg = new ContentDialog
        {
            XamlRoot = root,
            Title = "Update TV Broadcaster",
            Content = panel,
            PrimaryButtonText = "Update now",
            CloseButtonText = "Later",
            DefaultButton = ContentDialogButton.Primary,
        };
        dlg.PrimaryButtonClick += async (_, a) =>
        {
            a.Cancel = true; // keep the dialog open while we download
            var d = a.GetDeferral();
            dlg.IsPrimaryButtonEnabled = false;
            bar.Visibility = Visibility.Visible;
            status.Text = "Downloading… TV Broadcaster restarts by itself when it's done.";
            try { await InstallAsync(r, new Progress<double>(p => bar.Value = p), CancellationToken.None); }
            catch (Exception ex) { status.Text = "The update couldn't be downloaded: " + ex.Message; dlg.IsPrimaryButtonEnabled = true; }
            finally { d.Complete(); }
        };
        await dlg.ShowAsync();
    }
}
