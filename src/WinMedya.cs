/*
 * The binary screen-frame envelope: one kind byte and an eight-byte big-endian sequence number in
 * front of the payload. The receiver acknowledges by that number, which LatestFrameSender waits
 * for before it sends the next frame.
 */
using System.Buffers.Binary;

namespace WinMedya;

public static class Frames
{
    public const byte Video = 1;
    private const int HeaderSize = 9;

    public static byte[] Prefix(byte kind, long number, byte[] payload)
    {
        var frame = new byte[HeaderSize + payload.Length];
        frame[0] = kind;
        BinaryPrimitives.WriteInt64BigEndian(frame.AsSpan(1, 8), number);
        payload.CopyTo(frame, HeaderSize);
        return frame;
    }

    /// <summary>
    /// Reverses Prefix; a message too short to carry at least one payload byte is refused.
    /// </summary>
    public static bool TryRead(byte[] frame, out byte kind, out long number, out byte[] payload)
    {
        kind = 0; number = 0; payload = [];
        if (frame.Length <= HeaderSize) return false;
        kind = frame[0];
        number = BinaryPrimitives.ReadInt64BigEndian(frame.AsSpan(1, 8));
        payload = frame.AsSpan(HeaderSize).ToArray();
        return true;
    }
}
