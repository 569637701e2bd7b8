/*
 * Runs the end-of-broadcast flow of the studio page. A confirmation dialog ends the stream on
 * every destination only when its primary button is chosen. A summary dialog is then built from
 * the stream stats, the time since going live and the peak viewer count, and shows the last
 * recording file if there is one. ShowBroadcastSummary reads and clears _liveSince, polls the
 * recording state, lays out three stat cells through StatsValue, and can navigate to ClipsPage.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using TvBroadcaster.Media.Engine;

namespace TvBroadcaster.App.Pages;

/// <summary>The Studio page - the control room.</summary>
public sealed partial class StudioPage : Page
{
    /// <summary>One cell of the post-broadcast card: a small label over a big number.</summary>
    private static void StatsValue(int col, string label, string value, ref Grid grid)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = label, Style = (Style)Application.Current.Resources["SectionLabel"] });
        panel.Children.Add(new TextBlock { Text = value, FontSize = 22, FontWeight = FontWeights.Bold });

        var card = new Border
        {
            Style = (Style)Application.Current.Resources["Card"],
            CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10, 12, 10),
            Child = panel,
        };
        // The card goes into column col, so the caller must already have defined at least col + 1
        // columns; the summary defines three before calling.
        Grid.SetColumn(card, col);
        grid.Children.Add(card);
    }

    /// <summary>Asks before ending the broadcast on every destination.</summary>
    private async Task ConfirmEndBroadcastAsync()
    {
        // DefaultButton is Close, so pressing Enter keeps the broadcast running, and ending it
        // takes the explicit primary button.
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "End the broadcast?",
            Content = "This stops the stream on every destination.",
            PrimaryButtonText = "End broadcast",
            CloseButtonText = "Keep going",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dlg.ShowAsync() == ContentDialogResult.Primary)
            await _studio.EndBroadcastAsync();
    }

    /// <summary>The post-broadcast card: time on air, peak viewers, reconnects and the saved recording.</summary>
    private async void ShowBroadcastSummary(StreamStats? s)
    {
        // With no recorded start time the duration shows as zero; clearing the field afterwards
        // keeps a later summary from reusing this start.
        var onAir = _liveSince.HasValue ? DateTime.UtcNow - _liveSince.Value : TimeSpan.Zero;
        _liveSince = null;

        // Wait up to two seconds for the recording to be closed.
        for (int i = 0; i < 20 && _studio.IsRecording && _studio.Settings.RecordBroadcasts; i++)
            await Task.Delay(100);

        var panel = new StackPanel { Spacing = 10, MinWidth = 460 };
        // s may be null, in which case the broadcast counts as not failed and the reconnects cell
        // falls back to "0".
        bool failed = s?.State == StreamState.Failed;
        if (failed && s.Error != null)
            panel.Children.Add(new TextBlock { Text = s.Error, Foreground = B("LiveTextBrush"), TextWrapping = TextWrapping.Wrap });

        var grid = new Grid { ColumnSpacing = 10 };
        for (int c = 0; c < 3; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Durations under an hour drop the hour, e.g. 42 min 5 s gives "42:05", while 1 h 3 min 7
        // s gives "1:03:07".
        StatsValue(0, "ON AIR", onAir.TotalHours >= 1 ? onAir.ToString(@"h\:mm\:ss") : onAir.ToString(@"mm\:ss"), ref grid);
        // A null peak means no viewer count was recorded, and the cell shows a dash instead of a
        // number.
        StatsValue(1, "PEAK VIEWERS", _peakViewers?.ToString() ?? "–", ref grid);
        StatsValue(2, "RECONNECTS", s?.Reconnects.ToString() ?? "0", ref grid);
        panel.Children.Add(grid);

        var recording = _studio.LastRecording;
        // The existence check runs before FileInfo reads Length, so a recording path whose file is
        // gone adds no lines.
        if (recording != null && File.Exists(recording))
        {
            panel.Children.Add(new TextBlock { Text = "Recording saved", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
            panel.Children.Add(new TextBlock
            {
                Text = System.IO.Path.GetFileName(recording) + " · " + ClipsPage.Size(new FileInfo(recording).Length),
                FontSize = 14.5, Foreground = B("Ink2Brush"), TextWrapping = TextWrapping.Wrap,
            });
        }

        // An empty primary button text means the dialog shows only the close button.
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = failed ? "The broadcast stopped" : "Great broadcast!",
            Content = panel,
            CloseButtonText = "Back to Studio",
            PrimaryButtonText = recording != null ? "Open recorded clips" : "",
        };
        // Only the primary choice leaves the page; closing the dialog returns to the studio
        // unchanged.
        if (await dlg.ShowAsync() == ContentDialogResult.Primary)
            Frame.Navigate(typeof(ClipsPage));
    }
}
