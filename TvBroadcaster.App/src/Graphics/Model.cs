namespace TvBroadcaster.App.Graphics;

/// <summary>A logo PNG over the picture.</summary>
public sealed record Logo(string Path, LogoPosition Position = LogoPosition.TopRight,
                          int SizePercent = 14, int Opacity = 100, LogoAnimation Animation = LogoAnimation.Still);

/// <summary>Everything that can be composited for one instant of OnAir.</summary>
public sealed record OnAirGraphics(
    LowerThird? LowerThird = null,
    Ticker? Ticker = null,
    Verse? Verse = null,
    TextPlacement VersePlacement = TextPlacement.Full,
    string? Lyric = null,
    bool Clock = false,
    Logo? Logo = null);

public enum LogoPosition { TopLeft, TopRight, BottomLeft, BottomRight }

public enum LogoAnimation { Still, Shine, Pulse, FadeInOut }

/// <summary>A verse over the whole picture, or in a bar along its foot.</summary>
public enum TextPlacement { Full, Lower }
