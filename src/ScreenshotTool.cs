/*
 * What a drag on the screenshot canvas does: pick the crop area, or draw an arrow, a rectangle or
 * a text mark.
 */
namespace JaldaRio;

internal enum ScreenshotTool { Select, Arrow, Rectangle, Text }
