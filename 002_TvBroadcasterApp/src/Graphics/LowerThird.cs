/*
 * Immutable name caption; value equality decides whether it is redrawn.
 */
namespace TvBroadcaster.App.Graphics;

public sealed record LowerThird(string Name, string Title, LowerThirdStyle Style = LowerThirdStyle.News, LowerThirdSize Size = LowerThirdSize.Medium, LowerThirdPosition Position = LowerThirdPosition.Left, Accent Accent = Accent.Gold);
