/*
 * Immutable ticker content; equal values skip rebuilding the band.
 */
namespace TvBroadcaster.App.Graphics;

public sealed record Ticker(string Text, TickerSpeed Speed = TickerSpeed.Normal, string Label = "", Accent LabelColour = Accent.Red, TickerBar Bar = TickerBar.Dark);

public enum TickerSpeed { Slow, Normal, Fast }

/// <summary>The band's colour (Palette.Bar).</summary>
public enum TickerBar { Dark, Navy, Maroon, White }
