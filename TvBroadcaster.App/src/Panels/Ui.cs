/*
 * Builds the WinUI elements the panels create in code instead of in XAML: a brush lookup, a grid
 * of chip selectors, a row of colour swatches, a section label, an on-air pill, an image filled
 * from raw pixels, a UI-thread dispatcher, a scroll helper and a quiet button. Both selectors keep
 * a private list of their own buttons, which each click handler uses to restyle the whole group
 * before passing only the picked index to the caller. Brushes and styles are read from the
 * application's resources by key, so every key named here must be defined there.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

namespace TvBroadcaster.App.Panels;

static class Ui                                                 // tiny XAML helpers, so the panels stay terse
{
    /// <summary>
    /// Reads the application's resources on every call, with no caching, and casts the entry to
    /// Brush.
    /// </summary>
    public static Brush B(string key) => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    /// <summary>A grid of mutually-exclusive chip buttons; <paramref name="onPick"/> gets the index.</summary>
    public static Grid Chips(IReadOnlyList<string> labels, int selected, Action<int> onPick, int columns = 0)
    {
        // A zero or negative column count puts every label in a single row: five labels give five
        // columns. With columns 2, the same five labels fill three rows.
        int cols = columns > 0 ? columns : labels.Count;
        var grid = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
        for (int c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition());

        // Every click handler captures this list. It is complete by the time any button can be
        // clicked, so each handler sees the whole group.
        var buttons = new List<ToggleButton>();
        for (int i = 0; i < labels.Count; i++)
        {
            // A row is added only when an index starts a new row. With 2 columns, index 4 opens
            // row 2 and lands in column 0.
            if (i % cols == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var t = new ToggleButton
            {
                Content = labels[i], IsChecked = i == selected,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 34, Padding = new Thickness(4, 0, 4, 0), CornerRadius = new CornerRadius(8),
                FontSize = 13.5, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            };
            // A for loop shares one variable across iterations, so the lambda needs its own copy
            // or every chip would report the final index.
            int index = i;
            t.Click += (_, _) =>
            {
                // Clicking a ToggleButton flips its own state, so clicking the chip that is
                // already checked would clear it. Re-setting every chip here keeps exactly one
                // checked. A selected value outside the range leaves none checked until the first
                // click.
                foreach (var other in buttons) other.IsChecked = other == t;
                onPick(index);
            };
            Grid.SetRow(t, i / cols);
            Grid.SetColumn(t, i % cols);
            buttons.Add(t);
            grid.Children.Add(t);
        }
        return grid;
    }

    /// <summary>A row of round colour dots; clicking one rings it.</summary>
    public static StackPanel Swatches(IReadOnlyList<(Color, Color, string)> colours, int selected, Action<int> onPick)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var rings = new List<Border>();
        for (int i = 0; i < colours.Count; i++)
        {
            // The first colour is the top of the vertical gradient and the second is the bottom;
            // the name becomes the tooltip and the accessible name.
            var (light, deep, name) = colours[i];
            // The outer border is the selection ring. Unselected dots keep the same 2-pixel border
            // in transparent, so ringing a dot never shifts the layout.
            var dot = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(17), Padding = new Thickness(3),
                BorderThickness = new Thickness(2),
                BorderBrush = i == selected ? B("InkBrush") : new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                Child = new Border
                {
                    CornerRadius = new CornerRadius(13),
                    Background = new LinearGradientBrush
                    {
                        StartPoint = new Windows.Foundation.Point(0, 0),
                        EndPoint = new Windows.Foundation.Point(0, 1),
                        GradientStops =
                        {
                            new GradientStop { Color = light, Offset = 0 },
                            new GradientStop { Color = deep, Offset = 1 },
                        },
                    },
                    BorderBrush = B("Line2Brush"), BorderThickness = new Thickness(1),
                },
            };
            // A transparent, borderless button wraps the dot so it can be clicked and reached by
            // the keyboard without adding visible chrome.
            var button = new Button { Content = dot, Padding = new Thickness(0), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0) };
            ToolTipService.SetToolTip(button, name);
            AutomationName(button, name);
            int index = i;
            button.Click += (_, _) =>
            {
                // The index a caller receives is the position in the list passed in, so it must be
                // mapped back through that same list.
                for (int j = 0; j < rings.Count; j++) rings[j].BorderBrush = j == index ? B("InkBrush") : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
                onPick(index);
            };
            rings.Add(dot);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>
    /// A new list is built on every read, in Enum.GetValues order, which is what a picked swatch
    /// index refers to.
    /// </summary>
    public static IReadOnlyList<(Color, Color, string)> AccentSwatches =>
        Enum.GetValues<Graphics.Accent>().Select(a => (Graphics.Palette.Light(a), Graphics.Palette.Deep(a), a.ToString())).ToList();

    /// <summary>
    /// Palette.Bar is called twice per value, once for each colour of the pair.
    /// </summary>
    public static IReadOnlyList<(Color, Color, string)> BarSwatches =>
        Enum.GetValues<Graphics.TickerBar>().Select(b => (Graphics.Palette.Bar(b).Item1, Graphics.Palette.Bar(b).Item2, b.ToString())).ToList();

    /// <summary>The little uppercase section label.</summary>
    public static TextBlock Label(string text) => new()
    {
        Text = text,
        Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SectionLabel"],
    };

    /// <summary>The red "ON AIR" pill.</summary>
    public static Border OnAirPill() => new()
    {
        CornerRadius = new CornerRadius(999), Padding = new Thickness(8, 2, 8, 2),
        Background = B("LiveBrush"), VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = "ON AIR", FontSize = 12.5, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White) },
    };

    /// <summary>Voice Over names what an unlabelled control is — without this a Narrator hears "button".</summary>
    public static void AutomationName(DependencyObject o, string name)
        => Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(o, name);

    /// <summary>Copies the art's BGRA pixels into a bitmap and shows it in the image.</summary>
    public static void ShowArt(Image target, Graphics.Art art)
    {
        // The pixel buffer holds 4 bytes per pixel, so Bgra should hold Width × Height × 4 bytes;
        // 1280 × 720 gives 3,686,400.
        var bitmap = new WriteableBitmap(art.Width, art.Height);
        using (var stream = bitmap.PixelBuffer.AsStream())
            stream.Write(art.Bgra, 0, art.Bgra.Length);
        // Invalidate makes the bitmap redraw with the bytes just written.
        bitmap.Invalidate();
        target.Source = bitmap;
    }

    /// <summary>Run <paramref name="a"/> on the UI thread — media fires off-thread.</summary>
    public static void OnUi(FrameworkElement e, Action a)
    {
        // On the UI thread the action runs at once, before this returns. From any other thread it
        // is only queued, so the caller continues before it runs.
        if (e.DispatcherQueue.HasThreadAccess) a();
        else e.DispatcherQueue.TryEnqueue(() => a());
    }

    /// <summary>Runs <paramref name="act"/> on an object and hands the object back, so a control can be
    /// filled in the middle of an initializer.</summary>
    public static T Also<T>(this T self, Action<T> act)
    {
        act(self);
        return self;
    }

    /// <summary>Call after content <em>changes</em> (a selection) to pull it to the top. Do not call from
    /// loaders: scrolling the editor to a host's listing would hide the editor itself.</summary>
    public static void ScrollTo(ScrollViewer scroller, UIElement item) =>
        scroller.DispatcherQueue.TryEnqueue(() =>
        {
            // The work is queued so it runs after the new content has been laid out and the item's
            // position is settled.
            if (scroller.Content is not UIElement content) return;
            double y = item.TransformToVisual(content).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
            // Places the item about 30% of the way down the viewport. An item at y = 900 in a
            // 600-high viewport scrolls to 720, and items near the top clamp to 0.
            scroller.ChangeView(null, Math.Max(0, y - (scroller.ViewportHeight * 0.3)), null, disableAnimation: true);
        });

    /// <summary>The little quiet button that recurs throughout the panels.</summary>
    public static Button Quiet(string text, RoutedEventHandler click)
    {
        // Stretches to fill its container; the look comes from the QuietButton style.
        var button = new Button
        {
            Content = text,
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["QuietButton"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        button.Click += click;
        return button;
    }
}
