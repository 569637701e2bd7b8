/*
 * Maps the fixed palette and the enum choices for accent, banner colour, lower-third size and
 * ticker speed to colours, scale factors and scroll speeds. Every colour is built by C from a
 * packed ARGB literal. Each switch sends any value it does not list to its last arm, so an
 * unexpected enum value still gets a usable result.
 */
using Windows.UI;

namespace TvBroadcaster.App.Graphics;

/// <summary>Fixed colours, written as 0xAARRGGBB literals.</summary>
public static class Palette
{
    public static readonly Color Text = C(0xFFF4F4F2);
    public static readonly Color TitleText = C(0xFFE9ECF2);
    public static readonly Color DarkText = C(0xFF141414);
    public static readonly Color NavyTop = C(0xFF162445);
    public static readonly Color NavyBottom = C(0xFF0A1228);
    public static readonly Color Panel = C(0xFF101216);
    /// <summary>
    /// The only fixed colour with alpha below 0xFF, so the picture shows partly through it.
    /// </summary>
    public static readonly Color CardPanel = C(0xE00B0C0E);
    public static readonly Color Gold = C(0xFFFFBF00);

    /// <summary>
    /// Shifts each byte into place and truncates it to byte; for example, 0xE00B0C0E gives alpha
    /// 0xE0, red 0x0B, green 0x0C and blue 0x0E.
    /// </summary>
    private static Color C(uint argb) =>
        Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>Theme accent's light/deep versions.</summary>
    public static Color Light(Accent a) => a switch
    {
        Accent.Red   => C(0xFFE8343F),
        Accent.Blue  => C(0xFF2F7BEA),
        Accent.Green => C(0xFF22B865),
        _            => C(0xFFFFCF3A),   // Gold (default)
    };

    /// <summary>
    /// Unlisted accents fall to the gold arm, as in Light.
    /// </summary>
    public static Color Deep(Accent a) => a switch
    {
        Accent.Red   => C(0xFF9E0F1A),
        Accent.Blue  => C(0xFF0F3C8F),
        Accent.Green => C(0xFF0B6B37),
        _            => C(0xFFE09A00),   // Gold
    };

    public static Color OnAccent(Accent a) =>
        a == Accent.Gold ? DarkText : C(0xFFFFFFFF);   // DarkText on gold, White elsewhere

    /// <summary>Banner colours per bar colour.</summary>
    public static (Color Panel, Color Border, Color Text) Bar(TickerBar b) => b switch
    {
        TickerBar.Navy   => (C(0xFF16264A), C(0xFF0A1430), C(0xFFFFFFFF)),
        TickerBar.Maroon => (C(0xFF5A1018), C(0xFF33070C), C(0xFFFFFFFF)),
        TickerBar.White  => (C(0xFFFFFFFF), C(0xFFE6E8EC), C(0xFF111317)),
        _                => (C(0xFF1A1C21), C(0xFF0B0C0E), C(0xFFFFFFFF)),
    };

    /// <summary>
    /// Small gives 0.8 and Large gives 1.25; every other value keeps a factor of 1.
    /// </summary>
    public static float Scale(LowerThirdSize s) => s switch
    {
        LowerThirdSize.Small => 0.8f,
        LowerThirdSize.Large => 1.25f,
        _                    => 1f,
    };

    /// <summary>Pixels-per-second for the three ticker speeds (at 720p scale).</summary>
    public static int PxPerSecAt720(TickerSpeed s) => s switch
    {
        TickerSpeed.Slow  => 70,
        TickerSpeed.Fast  => 220,
        _                 => 130,   // Normal
    };
}
