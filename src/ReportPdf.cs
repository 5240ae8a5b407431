/*
 * Renders report text onto white 1240×1754 bitmaps, one per page, and encodes each as JPEG. It
 * then writes a minimal PDF that shows each JPEG as a full-page image. The objects are written by
 * hand, and each object's byte offset is recorded for the cross-reference table at the end.
 */
using System.Drawing.Imaging;

namespace JaldaRio;

internal static class ReportPdf {
    public static void Save(string path, string text) {
        using var font = new Font("Segoe UI", 18);
        using var title = new Font("Segoe UI", 28, FontStyle.Bold);
        var pages = new List<byte[]>();
        var rest = text;
        do {
            using var bmp = new Bitmap(1240, 1754);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            g.DrawString("HEH SÜPER · SERVİS FORMU", title, Brushes.DarkGreen, 70, 60);
            g.MeasureString(rest, font, new SizeF(1100, 1470), StringFormat.GenericTypographic, out int fitted, out int _);
            // MeasureString reports how many characters fit in the text area. Clamping to at least
            // one character forces progress, so the loop ends even if nothing fits. Empty text
            // gives a single blank page with fitted at 0.
            fitted = Math.Clamp(fitted, Math.Min(1, rest.Length), rest.Length);
            g.DrawString(rest[..fitted], font, Brushes.Black, new RectangleF(70, 150, 1100, 1470), StringFormat.GenericTypographic);
            g.DrawString($"Sayfa {pages.Count + 1}", font, Brushes.Gray, 70, 1670);
            using var stream = new MemoryStream(); bmp.Save(stream, ImageFormat.Jpeg); pages.Add(stream.ToArray());
            rest = rest[fitted..];
        } while (rest.Length > 0);
        using var output = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(output, System.Text.Encoding.ASCII);
        // The leading 0 stands for object 0, so offsets[n] is the position of object n, and
        // Skip(1) later leaves only the real objects.
        var offsets = new List<long> { 0 };
        void Raw(string s) => writer.Write(System.Text.Encoding.ASCII.GetBytes(s));
        void Object(int id, string value) { offsets.Add(output.Position); Raw($"{id} 0 obj\n{value}\nendobj\n"); }
        Raw("%PDF-1.4\n");
        Object(1, "<< /Type /Catalog /Pages 2 0 R >>");
        // Each page takes three consecutive ids: page, image and content. Page i gets id 3+3i, so
        // three pages are objects 3, 6 and 9.
        int firstPage = 3; Object(2, $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => $"{firstPage + i * 3} 0 R"))}] /Count {pages.Count} >>");
        // The image object is written directly because its stream holds raw JPEG bytes, which
        // DCTDecode lets a viewer read as they are. Objects are written in id order, so the
        // offsets stay aligned. The content stream stretches the image over the 595×842 page.
        for (int i = 0; i < pages.Count; i++) { int page = firstPage + i * 3, content = page + 2; var data = pages[i]; Object(page, $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /XObject << /Im0 {page + 1} 0 R >> >> /Contents {content} 0 R >>"); offsets.Add(output.Position); Raw($"{page + 1} 0 obj\n<< /Type /XObject /Subtype /Image /Width 1240 /Height 1754 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {data.Length} >>\nstream\n"); writer.Write(data); Raw("\nendstream\nendobj\n"); string c = "q 595 0 0 842 0 0 cm /Im0 Do Q\n"; Object(content, $"<< /Length {c.Length} >>\nstream\n{c}endstream"); }
        // Each xref entry is a ten-digit offset, a generation and a flag, in a fixed-width line.
        // The first line is the free entry for object 0.
        long xref = output.Position; int count = offsets.Count; Raw($"xref\n0 {count}\n0000000000 65535 f \n"); foreach (var off in offsets.Skip(1)) Raw(off.ToString("D10") + " 00000 n \n");
        Raw($"trailer\n<< /Size {count} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    }
}
