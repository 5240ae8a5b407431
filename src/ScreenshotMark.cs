/*
 * One screenshot annotation: its tool, endpoints, colour, width and optional text.
 */
namespace JaldaRio;

internal sealed record ScreenshotMark(
    ScreenshotTool Tool,
    Point Start,
    Point End,
    Color Color,
    float Width,
    string Text = "",
    float FontSize = 20F);
