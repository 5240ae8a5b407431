/*
 * Keeps a screenshot bitmap and a list of vector marks apart, and merges them into one new bitmap
 * only when the user copies, saves or crops. The canvas turns mouse positions into image pixels,
 * so marks are stored in image coordinates. The same Draw routine renders them on screen under a
 * scale transform and at full size in Render. A crop pushes the earlier image and marks onto a
 * stack, so Undo first removes marks one at a time and then reverses crops. A separate helper
 * accepts a server certificate only when TLS reported no policy errors.
 */
using System.Security.Cryptography.X509Certificates;

namespace JaldaRio;

internal sealed class ScreenshotDocument : IDisposable
{
    /// <summary>
    /// Each entry holds a bitmap from before a crop and a snapshot of its marks; the document owns
    /// these bitmaps and disposes them in Undo or Dispose.
    /// </summary>
    readonly Stack<(Bitmap Image, ScreenshotMark[] Marks)> crops = new();
    public ScreenshotDocument(Bitmap image) { Image = image; Marks = new(); }
    public Bitmap Image { get; private set; }
    public List<ScreenshotMark> Marks { get; }

    /// <summary>
    /// Returns a new bitmap that the caller must dispose; Image itself is never changed, and marks
    /// line up because the base image is drawn pixel for pixel at the origin.
    /// </summary>
    public Bitmap Render()
    {
        var output = new Bitmap(Image.Width, Image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(output);
        g.DrawImageUnscaled(Image, 0, 0);
        foreach (var mark in Marks) Draw(g, mark);
        return output;
    }

    /// <summary>
    /// Puts two corners in order whatever the drag direction, e.g. (50,40) and (10,90) give left
    /// 10, top 40, right 50, bottom 90, which is a 40 by 50 rectangle.
    /// </summary>
    public static Rectangle Bounds(Point a, Point b) => Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
    public void Crop(Rectangle area)
    {
        // A drag that runs past the image is trimmed to it, and one wholly outside becomes empty.
        area.Intersect(new Rectangle(Point.Empty, Image.Size));
        // Areas under 2 pixels on a side, such as a click without a drag, leave the image and the
        // undo stack unchanged.
        if (area.Width < 2 || area.Height < 2) return;
        // Marks are flattened into pixels before clipping so they survive the crop, while the
        // stack keeps them as separate marks so Undo can restore them.
        using var flattened = Render();
        var next = flattened.Clone(area, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        crops.Push((Image, Marks.ToArray()));
        Image = next;
        // The old marks use coordinates of the uncropped image and are now part of its pixels, so
        // keeping them would draw them twice and in the wrong place.
        Marks.Clear();
    }
    /// <summary>
    /// Used by both the canvas and Render, with width and font size in image pixels so they scale
    /// with the on-screen zoom; the antialias setting stays on the passed Graphics.
    /// </summary>
    public static void Draw(Graphics g, ScreenshotMark mark)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var pen = new Pen(mark.Color, mark.Width) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
        if (mark.Tool == ScreenshotTool.Arrow) { using var cap = new System.Drawing.Drawing2D.AdjustableArrowCap(4f, 5f, true); pen.CustomEndCap = cap; g.DrawLine(pen, mark.Start, mark.End); }
        else if (mark.Tool == ScreenshotTool.Rectangle) g.DrawRectangle(pen, Bounds(mark.Start, mark.End));
        else if (mark.Tool == ScreenshotTool.Text) { using var font = new Font("Segoe UI", mark.FontSize, FontStyle.Bold, GraphicsUnit.Pixel); using var brush = new SolidBrush(mark.Color); g.DrawString(mark.Text, font, brush, mark.Start); }
    }
    public void Undo()
    {
        // Marks are undone newest first, and a crop is reversed only once no marks are left; e.g.
        // crop then two arrows takes three Undo calls to get back the full image.
        if (Marks.Count > 0) { Marks.RemoveAt(Marks.Count - 1); return; }
        // The cropped bitmap is disposed before the swap, and Marks is empty at this point, so
        // AddRange restores exactly the list from before the crop.
        if (crops.TryPop(out var previous)) { Image.Dispose(); Image = previous.Image; Marks.AddRange(previous.Marks); }
    }
    public void Save(string path, System.Drawing.Imaging.ImageFormat format) { using var output = Render(); output.Save(path, format); }
    public void Dispose() { Image.Dispose(); while (crops.TryPop(out var item)) item.Image.Dispose(); }
}

internal sealed class ScreenshotCanvas : Control
{
    public ScreenshotDocument Document { get; }
    public ScreenshotTool Tool { get; set; }
    public Color MarkColor { get; set; } = Color.Red;
    public float MarkWidth { get; set; } = 4;
    public float TextSize { get; set; } = 24;
    /// <summary>
    /// Non-null only while a left-button drag is in progress; current holds the latest pointer
    /// position in image pixels.
    /// </summary>
    Point? start;
    Point current;
    Rectangle ImageArea
    {
        get
        {
            var size = Document.Image.Size;
            // Fits the image within 12-pixel margins and keeps its aspect ratio, e.g. a 2000x1000
            // image in a 1024x624 control gets scale min(0.5, 0.6) = 0.5, giving 1000x500 at (12,
            // 62).
            var scale = Math.Min((double)Math.Max(1, Width - 24) / size.Width, (double)Math.Max(1, Height - 24) / size.Height);
            // The 1-pixel minimum keeps the divisions in Pixel from ever dividing by zero.
            var width = Math.Max(1, (int)(size.Width * scale)); var height = Math.Max(1, (int)(size.Height * scale));
            return new Rectangle((Width - width) / 2, (Height - height) / 2, width, height);
        }
    }
    /// <summary>
    /// A partial capture starts in Select mode so the user first picks an area; ResizeRedraw
    /// re-fits the image whenever the control is resized.
    /// </summary>
    public ScreenshotCanvas(ScreenshotDocument document, bool partial) { Document = document; Tool = partial ? ScreenshotTool.Select : ScreenshotTool.Arrow; Dock = DockStyle.Fill; DoubleBuffered = true; BackColor = Color.FromArgb(32, 39, 45); Cursor = Cursors.Cross; ResizeRedraw = true; }
    /// <summary>
    /// Reverses the ImageArea mapping, e.g. with the example above, control point (512, 312)
    /// becomes (500·2, 250·2) = (1000, 500); clamping pins drags past an edge to that edge, so a
    /// crop to it keeps the last column or row.
    /// </summary>
    Point Pixel(Point point) { var area = ImageArea; return new Point(Math.Clamp((int)((point.X - area.X) * (double)Document.Image.Width / area.Width), 0, Document.Image.Width), Math.Clamp((int)((point.Y - area.Y) * (double)Document.Image.Height / area.Height), 0, Document.Image.Height)); }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); var area = ImageArea;
        e.Graphics.DrawImage(Document.Image, area);
        // Sets up the same coordinate space Render uses, so stored marks appear in place at any
        // zoom.
        var state = e.Graphics.Save(); e.Graphics.TranslateTransform(area.X, area.Y); e.Graphics.ScaleTransform(area.Width / (float)Document.Image.Width, area.Height / (float)Document.Image.Height);
        foreach (var mark in Document.Marks) ScreenshotDocument.Draw(e.Graphics, mark);
        e.Graphics.Restore(state);
        if (start is not { } origin) return;
        // The selection is scaled by hand rather than with a transform, so the dashed pen stays 2
        // screen pixels wide at any zoom.
        if (Tool == ScreenshotTool.Select) { var r = ScreenshotDocument.Bounds(origin, current); var sx = area.Width / (float)Document.Image.Width; var sy = area.Height / (float)Document.Image.Height; using var pen = new Pen(Color.White, 2) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }; e.Graphics.DrawRectangle(pen, area.X + r.X * sx, area.Y + r.Y * sy, r.Width * sx, r.Height * sy); }
        else { var previewState = e.Graphics.Save(); e.Graphics.TranslateTransform(area.X, area.Y); e.Graphics.ScaleTransform(area.Width / (float)Document.Image.Width, area.Height / (float)Document.Image.Height); ScreenshotDocument.Draw(e.Graphics, new ScreenshotMark(Tool, origin, current, MarkColor, MarkWidth, "", 20)); e.Graphics.Restore(previewState); }
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !ImageArea.Contains(e.Location)) return;
        var origin = Pixel(e.Location);
        // Text is placed at the click point through a modal prompt; blank or whitespace-only input
        // adds no mark.
        if (Tool == ScreenshotTool.Text)
        {
            using var font = new Font("Segoe UI", 12);
            using var prompt = new Form { Text = "Metin ekle", Size = new Size(440, 230), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
            var text = new TextBox { Multiline = true, Dock = DockStyle.Fill, Font = font };
            var ok = new Button { Text = "Ekle", Dock = DockStyle.Bottom, Height = 38, DialogResult = DialogResult.OK };
            prompt.Controls.Add(text); prompt.Controls.Add(ok); prompt.AcceptButton = ok;
            if (prompt.ShowDialog(FindForm()) == DialogResult.OK && !string.IsNullOrWhiteSpace(text.Text)) Document.Marks.Add(new(Tool, origin, origin, MarkColor, MarkWidth, text.Text, TextSize));
            Invalidate();
        }
        else { start = current = origin; Capture = true; }
    }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (start != null) { current = Pixel(e.Location); Invalidate(); } }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        // A release from another button, or with no drag in progress, is ignored.
        base.OnMouseUp(e); if (e.Button != MouseButtons.Left || start is not { } origin) return;
        current = Pixel(e.Location); start = null; Capture = false;
        // The tool switches to Arrow even when Crop rejected the area, so the next drag draws
        // instead of cropping.
        if (Tool == ScreenshotTool.Select) { Document.Crop(ScreenshotDocument.Bounds(origin, current)); Tool = ScreenshotTool.Arrow; }
        else if (origin != current) Document.Marks.Add(new(Tool, origin, current, MarkColor, MarkWidth, "", 20));
        Invalidate();
    }
}

internal sealed class ScreenshotEditor : Form
{
    readonly ScreenshotCanvas canvas;
    readonly ToolStripLabel status = new();
    internal ScreenshotDocument Document { get; }
    public ScreenshotEditor(Bitmap snapshot, bool partial)
    {
        // The document takes the snapshot bitmap and disposes it when the form is disposed.
        Document = new(snapshot); canvas = new(Document, partial);
        Text = "Heh Süper - Ekran görüntüsü düzenle"; Icon = Brand.CreateIcon(); Size = new Size(Math.Min(1200, Screen.PrimaryScreen.WorkingArea.Width - 40), Math.Min(820, Screen.PrimaryScreen.WorkingArea.Height - 40)); MinimumSize = new Size(760, 480); StartPosition = FormStartPosition.CenterScreen;
        var tools = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        foreach (var (text, tool) in new[] { ("Alan seç", ScreenshotTool.Select), ("Ok", ScreenshotTool.Arrow), ("Dikdörtgen", ScreenshotTool.Rectangle), ("Metin", ScreenshotTool.Text) })
        { var button = new ToolStripButton(text); button.Click += (_, _) => { canvas.Tool = tool; status.Text = text + " aracını kullanmak için görüntüye tıklayıp sürükleyin."; }; tools.Items.Add(button); }
        var color = new ToolStripButton("Renk"); color.Click += (_, _) => { using var dialog = new ColorDialog { Color = canvas.MarkColor }; if (dialog.ShowDialog(this) == DialogResult.OK) canvas.MarkColor = dialog.Color; }; tools.Items.Add(color);
        // Index 1 selects 4, which matches the canvas default MarkWidth, and every entry parses as
        // an integer.
        var thickness = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 50 }; thickness.Items.AddRange(new object[] { "2", "4", "7", "10" }); thickness.SelectedIndex = 1; thickness.SelectedIndexChanged += (_, _) => canvas.MarkWidth = int.Parse(thickness.Text); tools.Items.Add(new ToolStripLabel("Çizgi:")); tools.Items.Add(thickness);
        // Index 1 selects 24, which matches the canvas default TextSize.
        var font = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 50 }; font.Items.AddRange(new object[] { "16", "24", "32", "48", "64" }); font.SelectedIndex = 1; font.SelectedIndexChanged += (_, _) => canvas.TextSize = int.Parse(font.Text); tools.Items.Add(new ToolStripLabel("Yazı:")); tools.Items.Add(font);
        // Undo changes the document without notifying the canvas, so a repaint has to be requested
        // here.
        var undo = new ToolStripButton("Geri al"); undo.Click += (_, _) => { Document.Undo(); canvas.Invalidate(); }; tools.Items.Add(undo);
        var copy = new ToolStripButton("Kopyala") { Name = "CopyScreenshot" }; copy.Click += (_, _) => CopyImage(); tools.Items.Add(copy);
        var save = new ToolStripButton("Kaydet…") { Name = "SaveScreenshot" }; save.Click += (_, _) => SaveImage(); tools.Items.Add(save);
        var statusBar = new StatusStrip { Items = { status } };
        status.Text = partial ? "Almak istediğiniz alanı sürükleyerek seçin." : "Tam uzak ekran alındı. Ok, dikdörtgen veya metin ekleyebilirsiniz.";
        // Docking is laid out in reverse z-order, so the toolbar and status bar claim their edges
        // first and the canvas, added first, fills what remains.
        Controls.Add(canvas); Controls.Add(tools); Controls.Add(statusBar);
    }
    protected override void Dispose(bool disposing) { if (disposing) Document.Dispose(); base.Dispose(disposing); }
    internal void CopyImage()
    {
        try
        {
            // Clipboard.SetImage throws ExternalException when the clipboard cannot be opened, and
            // the handler below reports that as busy so the user can retry.
            using var output = Document.Render(); Clipboard.SetImage(output); status.Text = "Görüntü kopyalandı. Ctrl+V ile başka bir uygulamaya yapıştırabilirsiniz.";
        }
        catch (System.Runtime.InteropServices.ExternalException) { status.Text = "Pano meşgul. Kopyala'yı yeniden deneyin."; }
    }
    void SaveImage()
    {
        using var dialog = new SaveFileDialog { Title = "Ekran görüntüsünü kaydet", Filter = "PNG görüntüsü|*.png|JPEG görüntüsü|*.jpg|Bitmap görüntüsü|*.bmp", FileName = "HehSuper-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), DefaultExt = "png", AddExtension = true, OverwritePrompt = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // FilterIndex is 1-based: 2 gives JPEG, 3 gives BMP, and anything else gives PNG, so the
        // format follows the chosen filter rather than a typed extension.
        try { Document.Save(dialog.FileName, dialog.FilterIndex == 2 ? System.Drawing.Imaging.ImageFormat.Jpeg : dialog.FilterIndex == 3 ? System.Drawing.Imaging.ImageFormat.Bmp : System.Drawing.Imaging.ImageFormat.Png); status.Text = "Kaydedildi: " + dialog.FileName; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.ExternalException) { status.Text = "Kaydedilemedi: " + ex.Message; }
    }
}

internal static class ServerTrust
{
    /// <summary>
    /// Returns true only when a certificate was presented and no policy error was reported, so an
    /// untrusted chain, a name mismatch or a missing certificate each reject the connection.
    /// </summary>
    public static bool Validate(Uri endpoint, X509Certificate? certificate, System.Net.Security.SslPolicyErrors errors) => certificate != null && errors == System.Net.Security.SslPolicyErrors.None;
}
