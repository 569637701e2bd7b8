/*
 * Immutable verse; equal reference and text count as unchanged.
 */
namespace TvBroadcaster.App.Graphics;

public sealed record Verse(string Reference, string Text);
