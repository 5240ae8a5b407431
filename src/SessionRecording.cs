/*
 * Records a support session's screen into an AVI file of MJPEG frames at two frames per second.
 * The constructor writes every header up front, with zeros where the frame counts and chunk sizes
 * will go, and remembers where those fields sit. Capture encodes each bitmap and appends it as a
 * movi chunk. It repeats a frame when calls come late, so playback keeps real-time pacing. Dispose
 * appends the idx1 index and then patches the saved header fields, so a file is only complete once
 * it has been disposed.
 */
using System.Drawing.Imaging;
using System.Text;

namespace JaldaRio;

internal sealed class SessionRecording : IDisposable
{
    /// <summary>
    /// Counts index entries, including the repeated copies Capture writes to fill gaps, so it
    /// matches the frame count that Dispose patches into both headers.
    /// </summary>
    public int Frames => index.Count;
    private readonly BinaryWriter writer;
    private readonly List<(uint Offset, uint Size)> index = new();
    /// <summary>
    /// Stream positions recorded by the constructor: Dispose overwrites the zero placeholders at
    /// totalFrames, streamFrames and moviSize, and moviBase marks the movi tag that idx1 offsets
    /// are measured from.
    /// </summary>
    private readonly long totalFrames, streamFrames, moviSize, moviBase;
    private readonly int width, height;
    private long nextFrame, lastFrame;
    private bool disposed;

    public SessionRecording(string path, int width, int height)
    {
        this.width = width;
        this.height = height;
        writer = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read));
        // The RIFF size is written as zero and patched in Dispose; the hdrl LIST size is a fixed
        // value because every header field below has a fixed length.
        Four("RIFF"); writer.Write(0); Four("AVI "); Four("LIST"); writer.Write(192); Four("hdrl"); Four("avih"); writer.Write(56);
        // The microseconds-per-frame value equals the 500 ms capture interval, and the flags word
        // marks that an idx1 index will follow the movi list.
        writer.Write(500000); writer.Write(0); writer.Write(0); writer.Write(0x10);
        totalFrames = writer.BaseStream.Position; writer.Write(0); writer.Write(0); writer.Write(1); writer.Write(width * height * 3);
        writer.Write(width); writer.Write(height); for (int i = 0; i < 4; i++) writer.Write(0);
        Four("LIST"); writer.Write(116); Four("strl"); Four("strh"); writer.Write(56); Four("vids"); Four("MJPG"); writer.Write(0);
        // A scale of 1 and a rate of 2 give the stream a rate of two frames per second.
        writer.Write((short)0); writer.Write((short)0); writer.Write(0); writer.Write(1); writer.Write(2); writer.Write(0);
        streamFrames = writer.BaseStream.Position; writer.Write(0); writer.Write(width * height * 3); writer.Write(-1); writer.Write(0);
        writer.Write((short)0); writer.Write((short)0); writer.Write((short)width); writer.Write((short)height);
        Four("strf"); writer.Write(40); writer.Write(40); writer.Write(width); writer.Write(height); writer.Write((short)1); writer.Write((short)24);
        Four("MJPG"); writer.Write(width * height * 3); for (int i = 0; i < 4; i++) writer.Write(0);
        Four("LIST"); moviSize = writer.BaseStream.Position; writer.Write(0); moviBase = writer.BaseStream.Position; Four("movi");
    }

    public void Capture(Bitmap image)
    {
        // Calls that arrive sooner than 500 ms after the last accepted frame are dropped, as are
        // all calls after Dispose.
        if (disposed || Environment.TickCount64 < nextFrame) return;
        long now = Environment.TickCount64;
        nextFrame = now + 500;
        using var frame = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(frame))
        {
            graphics.Clear(Color.Black);
            // Letterboxes the image onto black, keeping its aspect ratio. For example, 1024x768
            // into 1280x720 gives a scale of min(1.25, 0.9375) = 0.9375, so the image is drawn at
            // 960x720 at x = 160.
            double scale = Math.Min((double)width / image.Width, (double)height / image.Height);
            int scaledWidth = (int)(image.Width * scale), scaledHeight = (int)(image.Height * scale);
            graphics.DrawImage(image, (width - scaledWidth) / 2, (height - scaledHeight) / 2, scaledWidth, scaledHeight);
        }
        using var jpeg = new MemoryStream();
        frame.Save(jpeg, ImageFormat.Jpeg);
        byte[] data = jpeg.ToArray();
        // Repeats the frame once per 500 ms elapsed since the previous capture, so the video
        // timeline stays real-time. A gap of 1600 ms gives 3 copies, and the count is capped at
        // 120 (one minute).
        int copies = index.Count == 0 ? 1 : Math.Clamp((int)((now - lastFrame) / 500), 1, 120);
        for (int copy = 0; copy < copies; copy++)
        {
            // Checked before every copy, so frames already written in this call stay in the file
            // when the limit is reached. The limit also keeps positions within what the int size
            // fields and uint offsets can hold.
            if (writer.BaseStream.Position + data.Length > 1_500_000_000)
                throw new IOException("Kayıt 1,5 GB sınırına ulaştı. Yeni kayıt başlatın.");
            uint offset = (uint)(writer.BaseStream.Position - moviBase);
            Four("00dc"); writer.Write(data.Length); writer.Write(data);
            // RIFF chunks must start on even offsets, so an odd-length JPEG gets one pad byte,
            // while the size field keeps the unpadded length.
            if ((data.Length & 1) != 0) writer.Write((byte)0);
            index.Add((offset, (uint)data.Length));
        }
        lastFrame = now;
    }

    private void Four(string value) => writer.Write(Encoding.ASCII.GetBytes(value));

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try
        {
            // Everything written after the movi list belongs to idx1, so this position is also
            // where the movi list ends.
            long idxStart = writer.BaseStream.Position;
            Four("idx1"); writer.Write(index.Count * 16);
            foreach (var (offset, size) in index)
            {
                Four("00dc"); writer.Write(16); writer.Write(offset); writer.Write(size);
            }
            long end = writer.BaseStream.Length;
            // The RIFF size excludes the 8-byte RIFF tag and size field. The movi size counts from
            // the movi tag up to idx1.
            Patch(4, (int)(end - 8)); Patch(totalFrames, index.Count); Patch(streamFrames, index.Count);
            Patch(moviSize, (int)(idxStart - moviSize - 4));
            writer.Flush();
        }
        finally { writer.Dispose(); }
    }

    private void Patch(long offset, int value)
    {
        writer.BaseStream.Position = offset;
        writer.Write(value);
    }
}
