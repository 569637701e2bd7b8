namespace TvBroadcaster.App.Graphics;

/// <summary>Card artwork as BGRA pixels.</summary>
public sealed record Art(byte[] Bgra, int Width, int Height);
