/*
 * Captures a screen rectangle, scales it and turns it into PNG or JPEG bytes, or returns null when
 * nothing needs sending. Capture copies the screen with StretchBlt into a bitmap sized by Profile
 * and draws a dot where the cursor is. Encode hashes the raw pixels and compares the result with
 * the last frame it sent. The revision counter, the last hash and lastSent are shared between
 * calls: Refresh bumps the revision to force the next frame out.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace JaldaRio;

internal sealed class ScreenEncoder
{
    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("gdi32.dll")]
    private static extern int SetStretchBltMode(IntPtr dc, int mode);
    [DllImport("gdi32.dll")]
    private static extern bool SetBrushOrgEx(IntPtr dc, int x, int y, IntPtr previous);
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool StretchBlt(IntPtr destination, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int sourceWidth, int sourceHeight, uint operation);

    private long lastSent;
    private int revision;
    private int encodedRevision;
    /// <summary>
    /// Incremented atomically, so another thread can request a resend.
    /// </summary>
    public void Refresh() => Interlocked.Increment(ref revision);
    public byte[]? Capture(Rectangle bounds, Point cursor, string mode)
    {
        if (Program.ServiceAgent)
            ServiceAgentHost.AttachCaptureDesktop();
        var profile = Profile(bounds.Size, mode);
        // Ratio of output width to source width, used to place the cursor dot.
        var scale = (double)profile.size.Width / bounds.Width;
        using var image = new Bitmap(profile.size.Width, profile.size.Height, PixelFormat.Format32bppRgb);
        using (var graphics = Graphics.FromImage(image))
        {
            var screen = GetDC(IntPtr.Zero);
            var target = graphics.GetHdc();
            try
            {
                SetStretchBltMode(target, 4); SetBrushOrgEx(target, 0, 0, IntPtr.Zero);
                if (!StretchBlt(target, 0, 0, image.Width, image.Height, screen, bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x40CC0020))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            finally { graphics.ReleaseHdc(target); ReleaseDC(IntPtr.Zero, screen); }
            // Dot of 6 px centred on the cursor. For example, with bounds.X 1920, cursor.X 2920
            // and scale 0.5, the dot starts at x = 1000·0.5 − 3 = 497.
            graphics.FillEllipse(Brushes.OrangeRed, (float)((cursor.X - bounds.X) * scale - 3), (float)((cursor.Y - bounds.Y) * scale - 3), 6, 6);
        }
        return Encode(image, profile.quality, profile.lossless);
    }

    /// <summary>
    /// Never upscales. Width is capped per mode, height at 8192 and area at 12 million pixels. For
    /// 3840×2160 the default mode gives 0.5, so 1920×1080, while "sharp" keeps 3840×2160 because
    /// 4096/3840 caps to 1 and √(12e6/8294400) ≈ 1.2.
    /// </summary>
    internal static (Size size, long quality, bool lossless) Profile(Size source, string mode)
    {
        var (width, quality, lossless) = mode switch
        {
            "fast" => (1024, 65L, false),
            "sharp" => (4096, 96L, true),
            _ => (1920, 80L, false)
        };
        var scale = Math.Min(1, Math.Min(width / (double)source.Width, 8192 / (double)source.Height));
        scale = Math.Min(scale, Math.Sqrt(12_000_000 / ((double)source.Width * source.Height)));
        return (new Size(Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale))), quality, lossless);
    }

    /// <summary>
    /// The pixel buffer is reused and reallocated only when the frame size changes. previous holds
    /// the hash of the last frame sent.
    /// </summary>
    private byte[] pixels = [];
    private byte[] previous = [];
    internal byte[]? Encode(Bitmap image, long quality, bool lossless = false)
    {
        // The revision is read before the pixels are copied, so a Refresh that arrives during
        // encoding still forces the next frame.
        var captured = Volatile.Read(ref revision);
        var bits = image.LockBits(new Rectangle(Point.Empty, image.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            // The absolute stride allows for bottom-up bitmaps, and checked arithmetic throws on
            // overflow instead of wrapping.
            var byteCount = checked(Math.Abs(bits.Stride) * image.Height);
            if (pixels.Length != byteCount)
                pixels = new byte[byteCount];
            Marshal.Copy(bits.Scan0, pixels, 0, byteCount);
        }
        finally { image.UnlockBits(bits); }
        var hash = SHA256.HashData(pixels);
        var now = Environment.TickCount64;
        // A frame is skipped only if no Refresh happened, the pixels hash the same and less than
        // 2000 ms have passed, so a static screen is still resent every 2 s.
        if (captured == encodedRevision && previous.AsSpan().SequenceEqual(hash) && now - lastSent < 2000)
            return null;
        if (lossless)
        {
            using var png = new MemoryStream();
            image.Save(png, ImageFormat.Png);
            // PNG is kept only up to 4 MiB (4,194,304 bytes). A larger PNG falls through to JPEG.
            if (png.Length <= 4 << 20)
            {
                previous = hash;
                lastSent = now;
                encodedRevision = captured;
                return png.ToArray();
            }
        }
        using var output = new MemoryStream();
        using var parameters = new EncoderParameters(1);
        // Each pass lowers quality by 10 while the output stays over 4 MiB. Starting at 80, it
        // tries 80, 70, 60, 50 and 40, and it stops once quality drops below 40.
        do
        {
            // The previous pass's parameter is disposed before it is replaced.
            parameters.Param[0]?.Dispose();
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
            output.SetLength(0); output.Position = 0;
            image.Save(output, Jpeg, parameters);
            quality -= 10;
        } while (output.Length > 4 << 20 && quality >= 40);
        if (output.Length > 4 << 20)
            throw new IOException("Ekran karesi aktarım sınırını aşıyor. Daha küçük bir monitör veya hızlı profil seçin.");
        previous = hash;
        lastSent = now;
        encodedRevision = captured;
        return output.ToArray();
    }
    /// <summary>
    /// The JPEG encoder is looked up once for all instances.
    /// </summary>
    private static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders().First(x => x.MimeType == "image/jpeg");
}
