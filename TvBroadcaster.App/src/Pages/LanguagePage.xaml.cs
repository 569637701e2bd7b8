/*
 * Builds one card per language from the language service. Any click rebuilds the page, so it
 * previews the picked language before anything is saved. The starting choice depends on how the
 * page was reached: the current language when coming from Settings, otherwise the suggested one.
 * Continue stores the picked tag in the studio settings and saves them. It then returns to
 * Settings or hands the frame on to the next setup step.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using TvBroadcaster.App.Panels;
using TvBroadcaster.App.Services;
using LangSvc = TvBroadcaster.App.Services.Lang;

namespace TvBroadcaster.App.Pages;

/// <summary>Choose the interface language. Shown before the rest of the setup and on demand
/// from Settings.</summary>
public sealed partial class LanguagePage : Page
{
    private bool _fromSettings;
    private LangSvc.Language _picked = LangSvc.Current;

    public LanguagePage() { InitializeComponent(); }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Only the exact string "settings" counts; a null or any other parameter means first-run
        // setup.
        _fromSettings = e.Parameter as string == "settings";
        _picked = _fromSettings ? LangSvc.Current : LangSvc.Suggested();
        LangSvc.Load(_picked.Tag);           // show the UI in the choice being evaluated
        Build();
    }

    private void Build()
    {
        LangGrid.Children.Clear();
        foreach (var l in LangSvc.All)
        {
            var lang = l;
            // Compared by Tag rather than by instance, so a Language from Suggested or Current
            // still matches its entry in All.
            bool selected = l.Tag == _picked.Tag;

            var col = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            col.Children.Add(new TextBlock
            {
                Text = l.Native, FontSize = 18, FontWeight = FontWeights.SemiBold,
                FlowDirection = l.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            });
            col.Children.Add(new TextBlock
            {
                Text = l.English, FontSize = 13,
                Foreground = Ui.B("MuteBrush"),
            });

            // The first column takes the remaining width for the names. The Auto column sizes to
            // the check badge, which only the selected card gets.
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(col);
            if (selected)
            {
                var dot = new Border
                {
                    Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                    Background = Ui.B("GoldBrush"), VerticalAlignment = VerticalAlignment.Center,
                    Child = new FontIcon { Glyph = "\uE73E", FontSize = 13,
                        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 20, 20, 20)) },
                };
                Grid.SetColumn(dot, 1);
                row.Children.Add(dot);
            }

            // The stretch alignments make the button fill the 260x80 cell the wrap grid gives each
            // child. The right and bottom margins space the cards.
            var btn = new Button
            {
                Content = row,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(16, 10, 16, 10),
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(selected ? 2 : 1),
                BorderBrush = Ui.B(selected ? "GoldBrush" : "Line2Brush"),
                Background = selected ? Ui.B("GoldTintBrush") : Ui.B("CardBrush"),
            };
            AutomationProperties.SetName(btn, l.Native + " (" + l.English + ")");
            // Rebuilding moves the highlight and re-translates heading, hint and button; the
            // settings stay untouched until Continue.
            btn.Click += (_, _) =>
            {
                _picked = lang;
                LangSvc.Load(lang.Tag);   // re-render the picker in the chosen language
                Build();
            };
            LangGrid.Children.Add(btn);
        }

        Heading.Text = LangSvc.T("Choose your language");
        Hint.Text = LangSvc.T("You can change it any time in Settings.");
        ContinueButton.Content = LangSvc.T("Continue");
    }

    private void OnContinue(object sender, RoutedEventArgs e)
    {
        var s = Studio.Current.Settings;
        s.Language = _picked.Tag;
        s.Save();

        // From Settings, go back only if a page exists to return to. Otherwise fall through to the
        // first-run path.
        if (_fromSettings && Frame.CanGoBack) { Frame.GoBack(); return; }
        App.StartAfterLanguage(Frame);
    }
}
