using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace TvBroadcaster.App.Graphics;

/// <summary>Card artwork as BGRA pixels.</summary>
public sealed record Art(byte[] Bgra, int Width, int Height);
