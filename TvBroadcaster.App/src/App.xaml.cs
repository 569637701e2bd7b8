/*
 * Starts the program: one window with a root frame whose pages Lang keeps translated, the first
 * page chosen from the saved settings, one update offer once that page is up, and the studio
 * closed down before the window goes. Log appends to a file beside the settings from any thread,
 * before or after there is a window.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using TvBroadcaster.App.Pages;
using TvBroadcaster.App.Services;

namespace TvBroadcaster.App;

public partial class App : Application
{
    private static readonly object LogGate = new();
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TV Broadcaster", "log.txt");

    /// <summary>The main window; pages reach its AppWindow to change the presenter.</summary>
    public static Window? Main { get; private set; }
    /// <summary>The main window's handle, for pickers and the share UI.</summary>
    public static nint Hwnd { get; private set; }

    private bool _closedDown;

    public App()
    {
        InitializeComponent();
        UnhandledException += (_, e) => Log("Unhandled: " + e.Exception);
    }

    /// <summary>One time-stamped line in log.txt; a log that can't be written is skipped.</summary>
    public static void Log(string line)
    {
        try
        {
            lock (LogGate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
        }
        catch { }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var frame = new Frame();
        Main = new Window { Title = "TV Broadcaster", Content = frame };
        Hwnd = WinRT.Interop.WindowNative.GetWindowHandle(Main);
        Lang.Watch(frame);

        // A first start asks for the language; after that the saved one is loaded.
        var settings = Studio.Current.Settings;
        if (settings.Language is null) frame.Navigate(typeof(LanguagePage));
        else
        {
            Lang.Load(settings.Language);
            StartAfterLanguage(frame);
        }

        frame.Loaded += OfferUpdate;
        async void OfferUpdate(object sender, RoutedEventArgs e)
        {
            frame.Loaded -= OfferUpdate;
            await Updater.OfferAsync(frame.XamlRoot);
        }

        Main.AppWindow.Closing += OnClosing;
        Main.Activate();
    }

    /// <summary>
    /// The first working page for the saved mode: the channel list for a panel sign-in, the studio
    /// for a saved server and key, the welcome page otherwise.
    /// </summary>
    public static void StartAfterLanguage(Frame frame)
    {
        var studio = Studio.Current;
        var settings = studio.Settings;
        if (settings.Mode == "meltarel" && settings.Token is { Length: > 0 })
            frame.Navigate(typeof(ChannelsPage));
        else if (settings.Mode == "anonymous" && settings.ManualServerUrl is { Length: > 0 } server
                 && settings.ManualKey is { Length: > 0 })
        {
            studio.Target = new MainTarget(string.IsNullOrWhiteSpace(settings.ManualName) ? "My TV server" : settings.ManualName, server, settings.ManualKey, Studio.ManualEncoding(settings), null, true);
            frame.Navigate(typeof(StudioPage));
        }
        else frame.Navigate(typeof(WelcomePage));
    }

    /// <summary>
    /// The first close is held until the studio has saved its file and finished any recording;
    /// then the window closes for real.
    /// </summary>
    private async void OnClosing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs e)
    {
        if (_closedDown) return;
        e.Cancel = true;
        try { await Studio.Current.DisposeAsync(); }
        catch (Exception ex) { Log("Closing the studio: " + ex.Message); }
        _closedDown = true;
        Main!.Close();
    }
}
