/*
 * Lists the .mp4 files in the studio's recordings folder, newest first, as card rows that
 * BuildList rebuilds from scratch whenever the page is shown and after any rename, delete or
 * change in upload state. Row builds each card and starts a background probe that fills in the
 * clip's length later. Upload state lives in static fields so a send keeps running after the page
 * is left: SendAsync writes it, a 400 ms timer redraws the card from it through UpdateUploadCard,
 * and OnCancelUpload either cancels the send or clears the finished state. Sharing registers one
 * DataRequested handler, which reads whichever file Share stored last.
 */
using System.Diagnostics;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.VisualBasic.FileIO;
using TvBroadcaster.App.Panels;
using TvBroadcaster.App.Services;
using TvBroadcaster.Media.Video;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace TvBroadcaster.App.Pages;

/// <summary>
/// Everything saved into the recordings folder, newest first. A clip can be played, shown in
/// its folder, shared, sent to the channel, renamed or moved to the Recycle Bin.
/// </summary>
public sealed partial class ClipsPage : Microsoft.UI.Xaml.Controls.Page
{
    readonly Studio _studio = Studio.Current;

    /// <summary>
    /// Only redraws the upload card; it runs while the page is shown, from OnNavigatedTo until
    /// OnNavigatedFrom.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(400) };

    /// <summary>
    /// The one upload in progress. It is static so it outlives the page, and only one send
    /// runs at a time.
    /// </summary>
    static CancellationTokenSource? _uploadCts;
    /// <summary>
    /// Null means no card is shown. Done with a null Error means the send succeeded. Sent is a byte
    /// count that the progress callback keeps raising toward Total.
    /// </summary>
    static (string Name, long Sent, long Total, string Where, string? Error, bool Done)? _upload;

    /// <summary>
    /// Both are static because the DataRequested handler is attached only once and reads _shareFile
    /// when the sheet asks for data, so each Share must replace _shareFile before it opens the
    /// sheet.
    /// </summary>
    static DataTransferManager? _dtm;
    static StorageFile? _shareFile;

    public ClipsPage()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => UpdateUploadCard();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Rows are rebuilt on every visit, so clips recorded, renamed or deleted elsewhere show
        // up.
        BuildList();
        _timer.Start();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e) => _timer.Stop();

    /// <summary>
    /// Picks the largest unit the value reaches. For example, 1,610,612,736 bytes gives "1.5 GB",
    /// 5,242,880 gives "5 MB", and 300 bytes gives 0 KB, which Math.Max lifts to "1 KB".
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / 1073741824.0:0.0} GB",
        >= 1L << 20 => $"{bytes / 1048576.0:0} MB",
        _ => $"{Math.Max(1, bytes / 1024)} KB",
    };

    /// <summary>
    /// This is non-null only when the mode is "meltarel". It prefers the current target's channel
    /// and falls back to the last one saved. When it is null, the Send button is left out and
    /// SendAsync returns at once.
    /// </summary>
    string? ChannelId =>
        _studio.Settings.Mode == "meltarel" ? _studio.Target?.ChannelId ?? _studio.Settings.LastChannelId : null;

    void BuildList()
    {
        var dir = _studio.RecordingsFolder;
        var freeGb = "";
        try
        {
            // Any failure here, such as a malformed path or a missing drive, is swallowed. That
            // leaves freeGb empty, so only the folder is shown.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!);
            freeGb = " · " + Lang.F("{0} free", Size(drive.AvailableFreeSpace));
        }
        catch { }
        FolderText.Text = Lang.F("Saved in {0}", dir) + freeGb;

        ClipList.Children.Clear();
        // A folder that doesn't exist yet counts as empty and gets the hint text instead of rows.
        var clips = Directory.Exists(dir)
            ? new DirectoryInfo(dir).EnumerateFiles("*.mp4").OrderByDescending(f => f.CreationTime).ToList()
            : new List<FileInfo>();
        if (clips.Count == 0)
        {
            ClipList.Children.Add(new TextBlock
            {
                Text = "No recordings yet. Press Record at the top of the Studio, or switch on "
                     + "\"Record every broadcast\" in Settings.",
                FontSize = 15,
                Foreground = Ui.B("MuteBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 20, 0, 0),
            });
            return;
        }
        foreach (var f in clips) ClipList.Children.Add(Row(f));
    }

    Border Row(FileInfo f)
    {
        // The file currently being written gets a "REC" tile and no actions, because it is still
        // open. The paths are compared without regard to case.
        var recording = string.Equals(f.FullName, _studio.RecordingPath, StringComparison.OrdinalIgnoreCase);
        // This is true only for an unfinished upload of a file with this name. A finished or
        // failed one no longer marks the row.
        var sending = _upload is { Done: false } u && u.Name == f.Name;

        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The clip's length is probed in the background, so no row waits on it; it's filled
        // in once the probe answers.
        TextBlock? length = null;
        var thumb = new Border
        {
            Width = 96,
            Height = 56,
            CornerRadius = new CornerRadius(8),
            Background = Ui.B(recording ? "LiveTintBrush" : "Surface3Brush"),
            Child = length = new TextBlock
            {
                Text = recording ? "REC" : "…",
                FontWeight = FontWeights.Bold,
                FontSize = 14.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Ui.B(recording ? "LiveTextBrush" : "Ink2Brush"),
            },
        };
        grid.Children.Add(thumb);

        if (!recording)
        {
            // Probing runs on the thread pool, and any failure becomes 0 seconds. The result is
            // posted back through DispatcherQueue because the TextBlock may only be touched on the
            // UI thread.
            _ = Task.Run(() =>
            {
                try { return MediaPlayer.Probe(f.FullName).duration; } catch { return 0d; }
            }).ContinueWith(t =>
                DispatcherQueue.TryEnqueue(() =>
                {
                    double seconds = t.Result;
                    // Zero or less shows "–". For example, 95 seconds shows "1:35", and 3725
                    // seconds reaches the hour form and shows "1:02:05".
                    length!.Text = seconds <= 0
                        ? "–"
                        : seconds >= 3600
                            ? TimeSpan.FromSeconds(seconds).ToString(@"h\:mm\:ss")
                            : TimeSpan.FromSeconds(seconds).ToString(@"m\:ss");
                }));
        }

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        text.Children.Add(new TextBlock { Text = f.Name, FontWeight = FontWeights.SemiBold, FontSize = 15, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock
        {
            Text = recording
                ? Lang.T("Recording now…")
                : $"{f.CreationTime.ToString("g", Lang.Culture)} · {Size(f.Length)}" + (sending ? $" · {Lang.T("sending…")}" : ""),
            FontSize = 13.5,
            Foreground = Ui.B(recording ? "LiveTextBrush" : "MuteBrush"),
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var actions = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        if (!recording)
        {
            actions.Children.Add(Ui.Quiet("Play", (_, _) => Open(f.FullName)));
            actions.Children.Add(Ui.Quiet("Show in folder", (_, _) =>
                Process.Start("explorer.exe", "/select,\"" + f.FullName + "\"")));
            actions.Children.Add(Ui.Quiet("Share", (_, _) => Share(f.FullName)));

            if (ChannelId is not null)
            {
                var send = new Button
                {
                    Content = sending ? "Sending…" : "Send to my channel",
                    IsEnabled = !sending && _upload is not { Done: false },
                    Style = (Style)Application.Current.Resources["GoldButton"],
                };
                send.Click += async (_, _) => await SendAsync(f);
                actions.Children.Add(send);
            }

            var more = new Button
            {
                Content = new FontIcon { Glyph = "\uE712", FontSize = 15 },
                Width = 36,
                Padding = new Thickness(0),
                Style = (Style)Application.Current.Resources["QuietButton"],
            };
            Ui.AutomationName(more, "More for " + f.Name);
            var menu = new MenuFlyout();
            var rename = new MenuFlyoutItem { Text = "Rename" };
            rename.Click += async (_, _) => await RenameAsync(f);
            var del = new MenuFlyoutItem { Text = "Delete (to Recycle Bin)" };
            del.Click += async (_, _) => await DeleteAsync(f);
            menu.Items.Add(rename);
            menu.Items.Add(del);
            more.Flyout = menu;
            actions.Children.Add(more);
        }
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        return new Border
        {
            Style = (Style)Application.Current.Resources["Card"],
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Child = grid,
        };
    }

    /// <summary>
    /// UseShellExecute hands the path to the shell, so the clip opens in whatever app is associated
    /// with .mp4.
    /// </summary>
    static void Open(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    void OnOpenFolder(object? sender, RoutedEventArgs e)
    {
        // The folder is created first so Explorer can open it even before anything has been
        // recorded.
        Directory.CreateDirectory(_studio.RecordingsFolder);
        Process.Start("explorer.exe", "\"" + _studio.RecordingsFolder + "\"");
    }

    void OnBack(object? sender, RoutedEventArgs e)
    {
        // This falls back to the Studio when the page was reached without a back stack.
        if (Frame.CanGoBack) Frame.GoBack();
        else Frame.Navigate(typeof(StudioPage));
    }

    /// <summary>
    /// Hands the clip to the system share sheet. The DataTransferManager is asked for once,
    /// for the app's window, and the file handle is read up front.
    /// </summary>
    async void Share(string path)
    {
        try
        {
            // The file is fetched before the sheet opens because the DataRequested handler only
            // reads _shareFile synchronously.
            _shareFile = await StorageFile.GetFileFromPathAsync(path);
            if (_dtm is null)
            {
                // In a desktop app the manager is obtained for a specific window handle. Here that
                // is App.Hwnd, through ShareInterop.
                _dtm = ShareInterop.GetForWindow(App.Hwnd);
                _dtm.DataRequested += (_, args) =>
                {
                    if (_shareFile is null)
                    {
                        args.Request.FailWithDisplayText("Nothing to share.");
                        return;
                    }
                    args.Request.Data.Properties.Title = _shareFile.Name;
                    args.Request.Data.Properties.Description = "Recorded with TV Broadcaster";
                    args.Request.Data.SetStorageItems(new[] { _shareFile });
                };
            }
            ShareInterop.ShowShareUIForWindow(App.Hwnd);
        }
        catch (Exception ex)
        {
            // If the share sheet won't open, show the clip in its folder instead.
            App.Log("Share: " + ex);
            // If the share sheet won't open, the clip is shown in its folder instead.
            Process.Start("explorer.exe", "/select,\"" + path + "\"");
        }
    }

    async Task SendAsync(FileInfo f)
    {
        // The channel is read again because the mode or target may have changed since the row was
        // built.
        var id = ChannelId;
        if (id is null) return;
        var chan = _studio.Target?.Name ?? "your channel";
        string folder;

        // The channel's folders are fetched while the dialog is open; if they can't be, the
        // main folder and /recordings are offered.

        var allFolders = new StackPanel { Spacing = 6 };
        allFolders.Children.Add(new Microsoft.UI.Xaml.Controls.ProgressRing { IsActive = true, Width = 24, Height = 24, HorizontalAlignment = HorizontalAlignment.Left });
        var newFolder = new TextBox { PlaceholderText = "e.g. Sunday services", Header = "Or a new folder" };
        // This starts as the default pick, so the "/recordings" button comes up highlighted once
        // the list arrives.
        string chosen = "/recordings";

        var panel = new StackPanel { Spacing = 12, Width = 460 };
        panel.Children.Add(new TextBlock { Text = $"{f.Name} → {chan}", FontSize = 14.5, Foreground = Ui.B("Ink2Brush"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new ScrollViewer { Content = allFolders, MaxHeight = 260 });
        panel.Children.Add(newFolder);

        var pick = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Send to which folder?",
            Content = panel,
            PrimaryButtonText = "Send to my channel",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        // This local function shares chosen, newFolder and buttons with the dialog. A null result,
        // or any exception, falls back to the main folder plus /recordings.
        async Task LoadFolders()
        {
            List<string> folders;
            try
            {
                folders = (await _studio.Api.MediaFoldersAsync(id, CancellationToken.None))?.Item1
                          ?? new List<string>(2) { "/", "/recordings" };
            }
            catch
            {
                folders = new List<string>(2) { "/", "/recordings" };
            }

            allFolders.Children.Clear();
            var buttons = new List<Button>();
            // If the server returns an empty list, a single "/recordings" button is shown.
            foreach (var name in folders.DefaultIfEmpty("/recordings"))
            {
                var button = new Button
                {
                    Content = name == "/" ? "Main folder" : name.TrimStart('/'),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12, 8, 12, 8),
                    CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(2),
                    BorderBrush = Ui.B(name == chosen ? "GoldBrush" : "LineBrush"),
                };
                button.Click += (_, _) =>
                {
                    chosen = name;
                    newFolder.Text = "";
                    foreach (var other in buttons)
                        other.BorderBrush = Ui.B(other == button ? "GoldBrush" : "LineBrush");
                };
                buttons.Add(button);
                allFolders.Children.Add(button);
            }
        }

        // The load is not awaited, so the dialog opens at once with a spinner that the buttons
        // replace.
        _ = LoadFolders();
        if (await pick.ShowAsync() != ContentDialogResult.Primary) return;

        // A typed name wins over the chosen folder and is normalised to a single leading slash.
        // For example, " /Sunday services/ " becomes "/Sunday services".
        folder = newFolder.Text.Trim().Length > 0 ? "/" + newFolder.Text.Trim().Trim('/') : chosen;
        // A fresh source is created for each send. Because it is static, a later page instance can
        // still cancel it.
        _uploadCts = new CancellationTokenSource();
        var ct = _uploadCts.Token;

        // State this before the long part starts, so the card has something to show even if the
        // first progress report isn't back yet.
        _upload = (f.Name, 0, f.Length, chan, null, false);
        // The rows are rebuilt so this clip shows "sending…" and every Send button is disabled.
        BuildList();

        // The Progress object is created on the UI thread, so its callback runs there too. If the
        // state was cleared meanwhile, the report is ignored.
        var progress = new Progress<long>(sent =>
        {
            if (_upload is { } u) _upload = u with { Sent = sent };
        });

        try
        {
            // The upload runs off the UI thread, and the same token can stop it.
            await Task.Run(async () => await _studio.Api.UploadMediaAsync(id, f.FullName, folder, progress, ct), ct);
            // Sent is forced to the full length so the bar ends full. Every outcome sets Done,
            // which turns the card's button into Close.
            _upload = _upload!.Value with { Sent = f.Length, Done = true };
        }
        catch (OperationCanceledException) { _upload = _upload!.Value with { Error = "Cancelled. Send it again to continue from where it stopped.", Done = true }; }
        catch (Exception ex) { _upload = _upload!.Value with { Error = ex.Message, Done = true }; }
        // The rows are rebuilt to re-enable the Send buttons and drop the "sending…" mark.
        BuildList();
    }

    /// <summary>
    /// Shows the running upload's progress at the top of the page.
    /// </summary>
    void UpdateUploadCard()
    {
        // The positional pattern deconstructs the nullable tuple. When there is no upload, the
        // card is hidden.
        if (_upload is not (var name, var sent, var total, var where, var error, var done))
        {
            UploadCard.Visibility = Visibility.Collapsed;
            return;
        }
        UploadCard.Visibility = Visibility.Visible;
        // A zero-length file gives 0 rather than a division by zero. For example, 52,428,800 of
        // 209,715,200 bytes gives 0.25, shown as "25% · 50 MB / 200 MB".
        var frac = total > 0 ? (double)sent / total : 0;
        UploadBar.Value = frac;
        UploadBar.ShowError = error is not null;
        UploadCancel.Content = done ? "Close" : "Cancel";
        if (error is not null)
        {
            UploadTitle.Text = Lang.F("\"{0}\" wasn't sent", name);
            UploadText.Text = error;
        }
        else if (done)
        {
            UploadTitle.Text = Lang.F("Sent \"{0}\" to {1}", name, where);
            UploadText.Text = "It's in your channel's media library now.";
        }
        else
        {
            UploadTitle.Text = Lang.F("Sending \"{0}\" to {1}…", name, where);
            UploadText.Text = $"{frac * 100:0}% · {Size(sent)} / {Size(total)}";
        }
    }

    void OnCancelUpload(object? sender, RoutedEventArgs e)
    {
        // Once a send has finished, the button acts as Close: it clears the state, hides the card
        // and rebuilds the rows.
        if (_upload is { Done: true })
        {
            _upload = null;
            UpdateUploadCard();
            BuildList();
            return;
        }
        // Cancelling only signals the token. SendAsync's catch then records the cancelled state
        // and rebuilds the list.
        _uploadCts?.Cancel();
    }

    async Task RenameAsync(FileInfo f)
    {
        var box = new TextBox { Text = Path.GetFileNameWithoutExtension(f.Name), Width = 400 };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Rename clip",
            Content = box,
            PrimaryButtonText = "Rename",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // Each character that isn't allowed in a file name becomes '-'. For example, "Sun:day?"
        // becomes "Sun-day-".
        var name = string.Concat(box.Text.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
        // A blank name leaves the file unchanged.
        if (name.Length == 0) return;

        try
        {
            // FileInfo.MoveTo throws if a file with the new name already exists. The catch reports
            // that, along with any other failure, in a dialog.
            f.MoveTo(Path.Combine(f.DirectoryName!, name + ".mp4"));
        }
        catch (Exception ex)
        {
            await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Couldn't rename",
                Content = ex.Message,
                CloseButtonText = "OK",
            }.ShowAsync();
        }
        BuildList();
    }

    async Task DeleteAsync(FileInfo f)
    {
        // Close is the default button, so pressing Enter cancels rather than deletes.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Delete \"{f.Name}\"?",
            Content = "It goes to the Recycle Bin, so you can still get it back from there.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            // The Visual Basic FileSystem call sends the file to the Recycle Bin instead of
            // removing it for good. Only error dialogs from the shell are shown.
            FileSystem.DeleteFile(
                f.FullName,
                UIOption.OnlyErrorDialogs,
                RecycleOption.SendToRecycleBin);
        }
        catch (Exception ex)
        {
            await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Couldn't delete",
                Content = ex.Message,
                CloseButtonText = "OK",
            }.ShowAsync();
        }
        // The list is rebuilt whether or not the delete succeeded, so the rows match what is
        // actually on disk.
        BuildList();
    }
}
