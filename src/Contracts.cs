/*
 * Defines the immutable records a support session exchanges with viewers, plus a binary wrapper
 * that addresses one JPEG screen image to a single viewer. Pack writes a four-byte marker, then
 * the recipient id, then the image; TryUnpack reverses this. Both sides require the id to be a
 * GUID in "N" form.
 */
namespace JaldaRio;

public sealed record SessionDescription(
    MonitorDescription[] Monitors,
    ComputerDescription Computer,
    bool Persistent,
    bool CanRestart,
    bool Service = false,
    bool Elevated = false,
    string Features = "",
    string? DeviceKey = null,
    bool CanRestartOnce = false);

public sealed record SupportNote(
    string Id,
    DateTime CreatedUtc,
    string Author,
    string Text);

public sealed record SupportNoteEdit(
    string DeviceId,
    string Server,
    string Text,
    string? TenantId = null);

public sealed record RemoteProcessItem(
    int Pid,
    long Started,
    string Name,
    double Cpu,
    long Memory,
    long IoBytesPerSecond);

public sealed record RemoteProcessPage(
    int Total,
    int Page,
    RemoteProcessItem[] Items);

public sealed record ProcessStopRequest(
    int Pid,
    long Started);

public static class TargetedFrame
{
    public static byte[] Pack(string id, byte[] jpeg)
    {
        // "N" form is exactly 32 hex characters, so the ASCII id fills bytes 4 to 35 and never
        // overruns the image offset.
        if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("Invalid recipient");
        // A 1000-byte JPEG yields a 1036-byte frame.
        var data = new byte[36 + jpeg.Length];
        "HSF2"u8.CopyTo(data);
        System.Text.Encoding.ASCII.GetBytes(id).CopyTo(data, 4);
        jpeg.CopyTo(data, 36);
        return data;
    }

    public static bool TryUnpack(byte[] data, out string id, out byte[] jpeg)
    {
        id = "";
        jpeg = [];
        // A minimum of 37 bytes means a frame must carry at least one image byte after the 36-byte
        // header.
        if (data.Length < 37 || !data.AsSpan(0, 4).SequenceEqual("HSF2"u8)) return false;
        id = System.Text.Encoding.ASCII.GetString(data, 4, 32);
        if (!Guid.TryParseExact(id, "N", out _)) return false;
        jpeg = data[36..];
        return true;
    }
}
