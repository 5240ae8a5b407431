/*
 * Draws one support annotation over a picture of the remote screen: an arrow, a circle or a
 * pointer ring. The JSON carries the kind and two points as fractions of the screen (x, y, x2, y2
 * from 0 to 1), so the viewer's zoomed picture and the host's own screen draw the same mark.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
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

    /// <summary>
    /// The pixels the mark covers on a window of this size, one rectangle per run of a row. Mono's
    /// X11 windows ignore TransparencyKey, so there the host's overlay is cut to this shape, which
    /// also lets clicks through everywhere else.
    /// </summary>
    internal static Region Shape(Size size, JsonElement annotation)
    {
        using var bitmap = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height), PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap)) Draw(graphics, new(Point.Empty, bitmap.Size), annotation);
        using var path = new GraphicsPath();
        var data = bitmap.LockBits(new(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var row = new int[bitmap.Width];
            // Half-covered edge pixels count, fainter ones would only show the window's backdrop.
            bool Covered(int x) => (uint)row[x] >> 24 >= 128;
            for (var y = 0; y < bitmap.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (var x = 0; x < row.Length; x++)
                {
                    if (!Covered(x)) continue;
                    var start = x;
                    while (x < row.Length && Covered(x)) x++;
                    path.AddRectangle(new(start, y, x - start, 1));
                }
            }
        }
        finally { bitmap.UnlockBits(data); }
        return new Region(path);
    }
}
