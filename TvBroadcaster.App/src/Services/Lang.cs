/*
 * Holds the selected UI language and its string table, and pushes translations onto live WinUI
 * element trees. Load reads the current language's index|text file against the English key list
 * into _map and raises Changed; T and F then look strings up by their English text. Watch attaches
 * a page root, and LayoutUpdated or Changed schedule a single pass over that tree and any open
 * popups, rewriting the known text properties. Per-element slots in a weak table remember each
 * property's English original, so a language switch retranslates from English rather than from the
 * previous translation.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace TvBroadcaster.App.Services;

/// <summary>
/// Multi-language support for the TV screens.
/// Translations live in Assets/i18n/&lt;tag&gt;.txt as "index|text" lines (newlines written as \n), the index
/// pointing into the English strings listed in Assets/i18n/en.json, so the strings don't have to be registered
/// anywhere — a screen picks a language and every text element in its tree is localized. Strings missing from
/// a file fall back to English.
/// </summary>
public static class Lang
{
    public sealed record Language(string Tag, string Native, string English, bool Rtl = false);

    /// <summary>
    /// The first entry, English, is the fallback in Load and Suggested; each other Tag names its
    /// .txt file under Assets/i18n.
    /// </summary>
    public static readonly Language[] All =
    [
        new("en", "English", "English"),
        new("fr", "Français", "French"),
        new("es", "Español", "Spanish"),
        new("pt-BR", "Português (Brasil)", "Portuguese (Brazil)"),
        new("pt", "Português (Portugal)", "Portuguese (Portugal)"),
        new("de", "Deutsch", "German"),
        new("it", "Italiano", "Italian"),
        new("nl", "Nederlands", "Dutch"),
        new("pl", "Polski", "Polish"),
        new("ru", "Русский", "Russian"),
        new("uk", "Українська", "Ukrainian"),
        new("tr", "Türkçe", "Turkish"),
        new("ar", "العربية", "Arabic", true),
        new("he", "עברית", "Hebrew", true),
        new("fa", "فارسی", "Persian", true),
        new("ur", "اردو", "Urdu", true),
        new("hi", "हिन्दी", "Hindi"),
        new("bn", "বাংলা", "Bengali"),
        new("zh-CN", "简体中文", "Chinese (Simplified)"),
        new("zh-TW", "繁體中文", "Chinese (Traditional)"),
        new("ja", "日本語", "Japanese"),
        new("ko", "한국어", "Korean"),
        new("vi", "Tiếng Việt", "Vietnamese"),
        new("th", "ไทย", "Thai"),
        new("id", "Bahasa Indonesia", "Indonesian"),
        new("ms", "Bahasa Melayu", "Malay"),
        new("fil", "Filipino", "Filipino"),
        new("sw", "Kiswahili", "Swahili"),
        new("am", "አማርኛ", "Amharic"),
    ];

    /// <summary>
    /// Stays English, with an empty map, until Load runs.
    /// </summary>
    public static Language Current { get; private set; } = All[0];
    public static event Action? Changed;
    /// <summary>
    /// English text to translated text; only strings the file supplied are present, and T returns
    /// anything absent unchanged.
    /// </summary>
    private static Dictionary<string, string> _map = new();

    /// <summary>The current language as a culture (for number formatting in screens).</summary>
    public static CultureInfo Culture
    {
        get
        {
            // GetCultureInfo throws for a tag the system doesn't know; the invariant culture is
            // returned then.
            try { return CultureInfo.GetCultureInfo(Current.Tag); }
            catch { return CultureInfo.InvariantCulture; }
        }
    }

    /// <summary>The language to preselect for this user: the Windows display language when we support it,
    /// else a same-language family (e.g. "es-MX" → Español), else English.</summary>
    public static Language Suggested()
    {
        // Matching order is the full culture name, then the two-letter language, then Hebrew's
        // legacy code, then English. "pt-BR" matches exactly, "pt-PT" falls to "pt", and "zh-HK"
        // finds no "zh" entry and ends at English.
        var ui = CultureInfo.CurrentUICulture;
        return All.FirstOrDefault(l => string.Equals(l.Tag, ui.Name, StringComparison.OrdinalIgnoreCase))
            ?? All.FirstOrDefault(l => string.Equals(l.Tag, ui.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
            // Hebrew used to be "iw" in .NET and may still surface that way on older systems.
            ?? (ui.TwoLetterISOLanguageName == "iw" ? All.First(l => l.Tag == "he") : null)
            ?? All[0];
    }

    public static void Load(string tag)
    {
        // An unknown tag selects English.
        Current = All.FirstOrDefault(l => l.Tag == tag) ?? All[0];
        // The map is reset before reading, so if reading fails at once, every string stays
        // English.
        _map = new Dictionary<string, string>();
        if (Current.Tag != "en")
        {
            // Any I/O or JSON error is logged, and lines read before it stay in _map.
            try
            {
                var dir = Path.Combine(AppContext.BaseDirectory, "Assets", "i18n");
                // en.json is a JSON array of English strings; a line's index i refers to keys[i -
                // 1], so indices are 1-based.
                var keys = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(Path.Combine(dir, "en.json")))!;
                foreach (var line in File.ReadLines(Path.Combine(dir, Current.Tag + ".txt")))
                {
                    var bar = line.IndexOf('|');
                    // Skips lines with no bar, a bar in the first column, a non-numeric index, or
                    // an index outside 1..keys.Count; "3|Bonjour" maps keys[2] to "Bonjour".
                    if (bar < 1 || !int.TryParse(line.AsSpan(0, bar), out var i) || i < 1 || i > keys.Count) continue;
                    // Everything after the first bar is kept, so the text may itself contain bars,
                    // and literal backslash-n pairs become real newlines.
                    var text = line[(bar + 1)..].Replace("\\n", "\n");
                    if (text.Length > 0) _map[keys[i - 1]] = text;   // missing keys fall back to English
                }
            }
            catch (Exception ex) { App.Log($"Language {Current.Tag}: {ex.Message}"); }
        }
        // Raised even when reading failed, so watched pages are repainted with whatever map
        // resulted.
        Changed?.Invoke();
    }

    /// <summary>The current translation of an English string (or the string itself).</summary>
    public static string T(string english) => _map.TryGetValue(english, out var v) ? v : english;
    /// <summary>String.Format over a localized format string; falls back to the English one if a
    /// translated format ever ended up with mismatched braces.</summary>
    public static string F(string englishFormat, params object[] args)
    {
        // If the translated format throws FormatException, for example "{1}" with one argument,
        // the English format is tried; an exception from the English format itself propagates.
        try { return string.Format(T(englishFormat), args); }
        catch (FormatException) { return string.Format(englishFormat, args); }
    }

    // -- localizing a windowed page = localize its visual tree as it changes -------------

    private static bool _queued;
    /// <summary>
    /// Only one root is tracked; a later Watch replaces it for future passes.
    /// </summary>
    private static FrameworkElement? _root;

    /// <summary>Keep a page's visual tree in the current language, whether it was built already or is
    /// built lazily on navigation. Coalesces LayoutUpdated storms into one pass per dispatcher tick.</summary>
    public static void Watch(FrameworkElement root)
    {
        _root = root;
        // LayoutUpdated fires very often; Queue collapses these events into one pass.
        root.LayoutUpdated += (_, _) => Queue();
        Changed += Queue;
    }

    private static void Queue()
    {
        // _queued stays true from scheduling until the callback starts, so any number of triggers
        // in between produce one pass.
        if (_queued || _root is null) return;
        _queued = true;
        _root.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.High, () =>
        {
            // Cleared before Apply, so layout changes caused by Apply's own writes can schedule
            // another pass; that pass finds values already translated, Fix writes nothing, and the
            // loop settles.
            _queued = false;
            if (_root is null) return;
            Apply(_root);
            // Open popups have their own roots, and XamlRoot is null until the page is in a
            // window.
            if (_root.XamlRoot is not null)
                foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(_root.XamlRoot))
                    if (popup.Child is not null) Apply(popup.Child);   // flyouts live outside the visual tree
        });
    }

    private static void Apply(DependencyObject node)
    {
        switch (node)
        {
            // A TextBlock with several inlines is skipped, because setting Text would replace its
            // runs.
            case TextBlock tb when tb.Inlines.Count <= 1:
                Fix(tb, nameof(TextBlock.Text), tb.Text, v => tb.Text = v); break;
            case TextBox tx:
            {
                // Headers are translated only when they are plain strings; element headers are
                // reached, if at all, through the child walk.
                if (tx.Header is string h) Fix(tx, nameof(TextBox.Header), h, v => tx.Header = v);
                Fix(tx, "Placeholder", tx.PlaceholderText, v => tx.PlaceholderText = v);
                break;
            }
            case PasswordBox pb:
            {
                if (pb.Header is string h) Fix(pb, nameof(PasswordBox.Header), h, v => pb.Header = v);
                Fix(pb, "Placeholder", pb.PlaceholderText, v => pb.PlaceholderText = v);
                break;
            }
            case ComboBox cb:
            {
                if (cb.Header is string h) Fix(cb, nameof(ComboBox.Header), h, v => cb.Header = v);
                Fix(cb, "Placeholder", cb.PlaceholderText, v => cb.PlaceholderText = v);
                break;
            }
            case ToggleSwitch ts:
            {
                if (ts.Header is string h) Fix(ts, nameof(ToggleSwitch.Header), h, v => ts.Header = v);
                // Slot names such as "On" and "Off" are only keys in this element's slots and need
                // only be distinct per property.
                if (ts.OnContent is string on) Fix(ts, "On", on, v => ts.OnContent = v);
                if (ts.OffContent is string off) Fix(ts, "Off", off, v => ts.OffContent = v);
                break;
            }
            case ContentDialog d:
            {
                if (d.Title is string t) Fix(d, nameof(ContentDialog.Title), t, v => d.Title = v);
                Fix(d, "Primary", d.PrimaryButtonText, v => d.PrimaryButtonText = v);
                Fix(d, "Secondary", d.SecondaryButtonText, v => d.SecondaryButtonText = v);
                Fix(d, "Close", d.CloseButtonText, v => d.CloseButtonText = v);
                if (d.Content is string c) Fix(d, nameof(ContentDialog.Content), c, v => d.Content = v);
                break;
            }
            case MenuFlyoutItem mi:
                Fix(mi, nameof(MenuFlyoutItem.Text), mi.Text, v => mi.Text = v); break;
            // Submenu and menu bar items aren't visual children while closed, so their Items are
            // walked explicitly.
            case MenuFlyoutSubItem ms:
                Fix(ms, nameof(MenuFlyoutSubItem.Text), ms.Text, v => ms.Text = v);
                foreach (var item in ms.Items)
                    Apply(item);
                break;
            case MenuBarItem mb:
                Fix(mb, nameof(MenuBarItem.Title), mb.Title, v => mb.Title = v);
                foreach (var item in mb.Items)
                    Apply(item);
                break;
            case TeachingTip tt:
            {
                Fix(tt, nameof(TeachingTip.Title), tt.Title, v => tt.Title = v);
                if (tt.Content is string c) Fix(tt, nameof(ContentControl.Content), c, v => tt.Content = v);
                break;
            }
            // Dialogs and teaching tips are content controls too, so this general case comes after
            // them. Only string content is translated here; content that is another element is
            // visited by the child walk below.
            case ContentControl cc when cc.Content is string c:
                Fix(cc, nameof(ContentControl.Content), c, v => cc.Content = v); break;
        }
        // Every UIElement, whichever case matched above, also gets its string tooltip and
        // automation name localized.
        if (node is UIElement ui)
        {
            if (ToolTipService.GetToolTip(ui) is string tip) Fix(ui, "Tip", tip, v => ToolTipService.SetToolTip(ui, v));
            Fix(ui, "Name", AutomationProperties.GetName(ui), v => AutomationProperties.SetName(ui, v));
        }
        // Recurses depth-first through visual children.
        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++) Apply(VisualTreeHelper.GetChild(node, i));
    }

    /// <summary>
    /// ConditionalWeakTable keys on the element without keeping it alive, so its slots go away with
    /// discarded controls.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, Slots> Seen = new();
    /// <summary>
    /// Maps a slot name to the English original and the value last written.
    /// </summary>
    private sealed class Slots : Dictionary<string, (string Base, string Translated)> { }

    /// <summary>Localize one property value, remembering the English original so a language switch can
    /// be undone/redone: the stored original is only kept when this object's value still matches
    /// what we last wrote (i.e. something else didn't change it in the meantime).</summary>
    private static void Fix(DependencyObject owner, string slot, string current, Action<string> set)
    {
        if (string.IsNullOrEmpty(current)) return;
        var slots = Seen.GetOrCreateValue(owner);
        // If the property still shows what was last written, the stored English is reused;
        // otherwise the current value becomes the new original. A TextBlock "Save" under French
        // becomes "Enregistrer", stored as ("Save", "Enregistrer"), so switching to German looks
        // up T("Save"); if code later sets "Saved!", that becomes the new original.
        string prev = slots.TryGetValue(slot, out var e) && e.Translated == current ? e.Base : current;
        string next = T(prev);
        slots[slot] = (prev, next);
        // Writes only when the value changes, which lets repeated passes leave settled elements
        // untouched.
        if (next != current) set(next);
    }
}
