/*
 * Handles the studio page's menu commands and keeps their labels in step with the studio state.
 * UpdateMenu reads live, recording and screen-share state from _studio, and the main window's
 * presenter, to choose each toggle label. OnMenuFullScreen switches the window presenter and then
 * calls UpdateMenu so the full-screen label matches. Tab and settings commands route by the
 * clicked item's Tag, and support links all go through Support.Open. Phone pairing adds a camera
 * to the studio first, then shows a pairing dialog, and QrImage renders a payload as a QR bitmap.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using TvBroadcaster.App.Services;

namespace TvBroadcaster.App.Pages;

public sealed partial class StudioPage : Page
{
    private const string FirewallRule = "TV Broadcaster phone camera";

    /// <summary>
    /// 128 by 72 gives a 16:9 thumbnail.
    /// </summary>
    private const int ThumbW = 128;
    private const int ThumbH = 72;

    private bool _recBusy;
    private bool _recErrorShown;
    private string? _scenesKey;
    private string? _destinationsKey;
    private bool _showToolsReady;
    private bool _swallowSpaceUp;
    private string? _sourceBoxKey;
    private Slider? _boxSeek;
    private TextBlock? _boxPos;
    private TextBlock? _boxDur;
    private bool _boxSeekDragging;
    private bool _boxSettingSeek;
    private Button? _boxPlay;
    private global::Windows.Devices.Enumeration.DeviceWatcher? _camWatcher;
    private global::Windows.Devices.Enumeration.DeviceWatcher? _micWatcher;
    private string? _cameraListKey;
    private bool _deckOpen;
    private byte[]? _thumbBuf;
    private Button? _ftbButton;
    private bool _ftbBlink;
    private WriteableBitmap? _bitmap;
    private byte[]? _shown;
    private DateTime? _liveSince;
    private int? _viewers;
    private int? _peakViewers;
    private DateTime _lastViewerPoll;
    private DateTime _lastHeartbeat;
    private bool _countingDown;
    private int _darkTicks;

    private void UpdateMenu()
    {
        // Each item toggles, so its label names the action the current state allows; call this
        // again after any of these states change.
        MenuGoLive.Text = Lang.T(_studio.IsLive ? "End broadcast" : "Go live");
        MenuRecord.Text = Lang.T(_studio.IsRecording ? "Stop recording" : "Start recording");
        MenuShare.Text = Lang.T(_studio.Screen != null ? "Stop sharing" : "Share screen");
        // If the main window or its presenter is null, the chain yields null, which is not
        // FullScreen, so the label reads "Full screen".
        MenuFullScreen.Text = Lang.T(App.Main?.AppWindow?.Presenter?.Kind == Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen
            ? "Exit full screen"
            : "Full screen");
    }

    private void OnMenuTab(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag holds the tab name; the cast throws if Tag is set to something other
        // than a string.
        SelectTab((string)((FrameworkElement)sender).Tag);
    }

    private void OnMenuSettings(object sender, RoutedEventArgs e)
    {
        // The section is set before navigating to SettingsPage.
        SettingsPage.OpenAt((string)((FrameworkElement)sender).Tag);
        Frame.Navigate(typeof(SettingsPage));
    }

    private void OnMenuAbout(object sender, RoutedEventArgs e)
    {
        SettingsPage.OpenAt("About & updates");
        Frame.Navigate(typeof(SettingsPage));
    }

    private void OnMenuAddCamera(object sender, RoutedEventArgs e)
    {
        // Reuses the toolbar's add-camera handler, passing the menu item as sender.
        OnAddCamera(sender, e);
    }

    private void OnMenuRecordingsFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            // CreateDirectory does nothing when the folder exists, and it makes opening work
            // before any recording has been made.
            Directory.CreateDirectory(_studio.RecordingsFolder);
            System.Diagnostics.Process.Start("explorer.exe", "\"" + _studio.RecordingsFolder + "\"");
        }
        catch (Exception ex)
        {
            // A bad path or a refused open is only logged; the user sees no error dialog.
            App.Log("Recordings folder: " + ex.Message);
        }
    }

    private void OnMenuFullScreen(object sender, RoutedEventArgs e)
    {
        var appWindow = App.Main?.AppWindow;
        // With no main window there is nothing to toggle.
        if (appWindow == null)
        {
            return;
        }
        // FullScreen always goes back to Overlapped, and any other presenter kind goes to
        // FullScreen.
        var next = appWindow.Presenter.Kind == Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen
            ? Microsoft.UI.Windowing.AppWindowPresenterKind.Overlapped
            : Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen;
        appWindow.SetPresenter(next);
        // Refresh so the label reads "Exit full screen" after entering full screen, and the
        // reverse.
        UpdateMenu();
    }

    private void OnMenuWhatsApp(object sender, RoutedEventArgs e)
    {
        // Every support link opens a fixed URI from Support through the same Support.Open call.
        Support.Open(Support.WhatsAppUri);
    }

    private void OnMenuMobileApp(object sender, RoutedEventArgs e)
    {
        Support.Open(Support.MobileApp);
    }

    private void OnMenuRadioWindows(object sender, RoutedEventArgs e)
    {
        Support.Open(Support.RadioEncoderWindows);
    }

    private void OnMenuRadioAndroid(object sender, RoutedEventArgs e)
    {
        Support.Open(Support.RadioEncoderAndroid);
    }

    private void OnMenuRadioPage(object sender, RoutedEventArgs e)
    {
        Support.Open(Support.RadioEncoderPage);
    }

    private void OnMenuDirectory(object sender, RoutedEventArgs e)
    {
        Support.Open(Support.Directory);
    }

    private void OnMenuOrderStation(object sender, RoutedEventArgs e)
    {
        Support.Open(Support.OrderStationUri);
    }

    private void OnMenuWebsite(object sender, RoutedEventArgs e)
    {
        Support.Open(Support.Website);
    }

    private async void OnAddPhoneCamera()
    {
        // The camera is added before pairing starts, and its returned name is passed to the
        // pairing dialog.
        var name = _studio.AddPhoneCamera();
        await UseAPhoneAsCamera(name);
    }

    /// <summary>
    /// Render a QR code for a payload, black on white, with error level M.
    /// </summary>
    private static BitmapImage QrImage(string text)
    {
        using var generator = new QRCoder.QRCodeGenerator();
        // ECC level M lets a scanner recover roughly 15% of damaged codewords.
        using var data = generator.CreateQrCode(
            text, QRCoder.QRCodeGenerator.ECCLevel.M);
        // Each module is drawn 8 pixels wide, and the two byte triples are the RGB dark and light
        // colours.
        var png = new QRCoder.PngByteQRCode(data).GetGraphic(8, new byte[] { 0, 0, 0 }, new byte[] { 255, 255, 255 });

        var image = new BitmapImage();
        // The PNG bytes are wrapped in a stream, and that stream is disposed when the method
        // returns.
        using var stream = new MemoryStream(png);
        image.SetSource(stream.AsRandomAccessStream());
        return image;
    }
}
