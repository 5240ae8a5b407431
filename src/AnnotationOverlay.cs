/*
 * Draws one support annotation over a picture of the remote screen: an arrow, a circle or a
 * pointer ring. The JSON carries the kind and two points as fractions of the screen (x, y, x2, y2
 * from 0 to 1), so the viewer's zoomed picture and the host's own screen draw the same mark.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;

namespace JaldaRio;

internal static class AnnotationOverlay
{
    internal static void Draw(Graphics graphics, Rectangle area, JsonElement annotation)
    {
        double Fraction(string name) => annotation.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? Math.Clamp(value.GetDouble(), 0, 1) : 0;
        PointF At(string x, string y) => new(area.X + (float)(Fraction(x) * area.Width), area.Y + (float)(Fraction(y) * area.Height));
        var kind = annotation.TryGetProperty("kind", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var (start, end) = (At("x", "y"), At("x2", "y2"));
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(Color.Red, 4);
        if (kind == "arrow")
        {
            using var cap = new AdjustableArrowCap(4f, 5f, true);
            pen.CustomEndCap = cap;
            graphics.DrawLine(pen, start, end);
        }
        // The drag's two corners bound the circle.
        else if (kind == "circle") graphics.DrawEllipse(pen, Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));
        // The pointer marks where the customer should click: a ring around a dot at the release
        // point.
        else if (kind == "pointer")
        {
            graphics.DrawEllipse(pen, end.X - 18, end.Y - 18, 36, 36);
            using var dot = new SolidBrush(Color.Red);
            graphics.FillEllipse(dot, end.X - 5, end.Y - 5, 10, 10);
        }
    }
}
