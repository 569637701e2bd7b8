/*
 * Immutable name caption; value equality decides whether it is redrawn. The choices it is drawn
 * with are listed in the order of their chips in the graphics panel.
 */
namespace TvBroadcaster.App.Graphics;

public sealed record LowerThird(string Name, string Title, LowerThirdStyle Style = LowerThirdStyle.News, LowerThirdSize Size = LowerThirdSize.Medium, LowerThirdPosition Position = LowerThirdPosition.Left, Accent Accent = Accent.Gold);

/// <summary>How the caption is drawn; Boxed is the panel card.</summary>
public enum LowerThirdStyle { News, Gold, Minimal, Boxed }

public enum LowerThirdSize { Small, Medium, Large }

public enum LowerThirdPosition { Left, Centre, Right }

/// <summary>The theme colour of a caption or a ticker label (Palette.Light and Deep).</summary>
public enum Accent { Gold, Red, Blue, Green }
