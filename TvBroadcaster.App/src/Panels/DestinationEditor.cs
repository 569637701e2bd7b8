/*
 * Builds and shows a modal dialog for one destination: name and URL boxes appear only for the
 * "custom" kind, while every kind gets a key box and kind-specific help text. Checks run inside
 * the Save click and cancel the close while any fails, so the dialog stays open with the error
 * shown. After it closes, Remove switches the destination off and drops it from settings, Cancel
 * changes nothing, and Save writes the fields and key back. Only Save returns true.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using TvBroadcaster.App.Services;
using TvBroadcaster.Core.Settings;

namespace TvBroadcaster.App.Panels;

/// <summary>
/// Add a custom RTMP destination, or change where a built-in one streams to (Twitch, YouTube or Facebook).
/// </summary>
static class DestinationEditor
{
    /// <summary>
    /// Remove and Cancel both return false, so the result alone cannot tell them apart.
    /// </summary>
    public static async Task<bool> EditAsync(XamlRoot xamlRoot, Destination d, bool isNew = false)
    {
        var studio = Studio.Current;
        var settings = studio.Settings;

        var name = new TextBox
        {
            Header = "Name",
            Text = d.Name,
            PlaceholderText = "Twitch",
        };
        var url = new TextBox { Header = "Server URL", Text = d.Url, PlaceholderText = "rtmp://live.twitch.tv/app" };
        // With no stored key the box starts empty.
        var key = new PasswordBox { Header = "Stream key", Password = settings.KeyOf(d) ?? "", PlaceholderText = "Paste your stream key" };
        var error = new TextBlock { Foreground = Ui.B("LiveTextBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

        var help = new TextBlock
        {
            FontSize = 13.5,
            Foreground = Ui.B("MuteBrush"),
            TextWrapping = TextWrapping.Wrap,
            Text = d.Kind switch
            {
                "youtube" => "Find it in YouTube Studio › Go live › Stream › Stream key. Keep it secret.",
                "facebook" => "Find it in Facebook Live Producer › Streaming software › Stream key. Keep it secret.",
                _ => "Twitch: rtmp://live.twitch.tv/app with the key from your Twitch dashboard. Any RTMP or RTMPS server works.",
            },
        };

        var panel = new StackPanel { Spacing = 12, Width = 440 };
        if (d.Kind == "custom")
        {
            panel.Children.Add(name);
            panel.Children.Add(url);
        }
        panel.Children.Add(key);
        panel.Children.Add(help);
        panel.Children.Add(error);

        // The Remove button appears only for an existing custom destination, because an empty
        // SecondaryButtonText hides it.
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = d.Kind == "custom" ? (isNew ? "Add a destination" : $"Edit {d.Name}") : $"Stream to {d.Name}",
            Content = panel,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            SecondaryButtonText = (!isNew && d.Kind == "custom") ? "Remove" : ""
        };

        dialog.PrimaryButtonClick += (_, a) =>
        {
            string why = null;
            if (d.Kind == "custom" && name.Text.Trim().Length == 0)
                why = "Give it a name.";
            else if (d.Kind == "custom" && !url.Text.Trim().StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase)
                && !url.Text.Trim().StartsWith("rtmps://", StringComparison.OrdinalIgnoreCase))
                why = "The server URL must start with rtmp:// or rtmps://";
            else if (key.Password.Trim().Length == 0)
                why = "Paste the stream key.";

            if (why != null)
            {
                error.Text = why;
                error.Visibility = Visibility.Visible;
                // Cancelling the click keeps the dialog open, so invalid input never reaches the
                // save path below.
                a.Cancel = true;
            }
        };

        var result = await dialog.ShowAsync();

        if (result == ContentDialogResult.Secondary)
        {
            // The destination is disabled through the studio before it leaves the list, so an
            // active one is switched off first.
            studio.SetDestinationEnabled(d, false);
            settings.Destinations.Remove(d);
            settings.Save();
            return false;
        }

        if (result != ContentDialogResult.Primary)
            return false;

        // Built-in kinds keep their existing name and URL; only the key changes.
        if (d.Kind == "custom")
        {
            d.Name = name.Text.Trim();
            d.Url = url.Text.Trim();
        }

        // The key is stored as entered, because the emptiness check above trims only for the test.
        settings.SetKey(d, key.Password);

        // A custom one you just added goes live the next time you go live; anything else can take
        // effect straight away.
        if (isNew)
            d.Enabled = true;
        else
            studio.SetDestinationEnabled(d, true);

        return true;
    }
}
