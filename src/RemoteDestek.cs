/*
 * Defines one JSON message record for every kind of traffic and wraps a WebSocket so that sends go
 * out one at a time with a 10-second limit and receives are reassembled under size caps. Both Send
 * and Read link the caller's token to a shared token that Dispose cancels, so pending calls end
 * when the peer is disposed. An ObjectDisposedException from the socket is rethrown as
 * OperationCanceledException, so callers handle a single exception type when the connection goes
 * away.
 */
using System.Net.WebSockets;
using System.Text.Json;

namespace JaldaRio {
    /// <summary>
    /// Every message kind uses this one flat record; Type tells them apart, and fields a message
    /// does not use keep their defaults.
    /// </summary>
    public record Packet(string Type, string? Id = null, string? Password = null, string? Name = null, bool Control = false,
        string? Action = null, double X = 0, double Y = 0, int Key = 0,
        string? To = null, string? TransferId = null, long Size = 0, long Offset = 0, string? Data = null, string? Hash = null,
        string? Token = null, bool Unattended = false, long? UptimeSeconds = null, RemoteFileEntry[]? Entries = null,
        string? DeviceKey = null, string? FreeDeviceId = null, string? FreeDeviceToken = null, string? FreeDevicePassword = null, string? LocalIp = null,
        string? ClientVersion = null, string? UpdateStatus = null, int Index = 0, string? Quality = null, int Button = 0);

    public sealed record RemoteFileEntry(string Name, string Path, bool Directory, long Size = 0);

    public sealed class Peer : IDisposable {
        /// <summary>
        /// With a count of 1, only one SendAsync can be outstanding at a time, which a WebSocket
        /// requires.
        /// </summary>
        private readonly SemaphoreSlim sending = new(1);
        private readonly CancellationTokenSource closed = new();
        /// <summary>
        /// Holds 0 while live and 1 after Dispose; it is set atomically and read with Volatile.
        /// </summary>
        private int disposed;

        public Peer(WebSocket socket) {
            Socket = socket;
        }

        public WebSocket Socket { get; }
        public bool IsOpen {
            get {
                try {
                    // An ObjectDisposedException from State is treated as a closed connection.
                    return Volatile.Read(ref disposed) == 0 && Socket.State == WebSocketState.Open;
                } catch (ObjectDisposedException) {
                    return false;
                }
            }
        }

        public Task Send(Packet message, CancellationToken ct = default) =>
            Send(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, ct);

        public async Task Send(byte[] data, WebSocketMessageType type, CancellationToken ct = default) {
            var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, closed.Token);
            try {
                await sending.WaitAsync(lifetime.Token);
                try {
                    // Checked again after taking the lock, because Dispose may have run while this
                    // call was waiting.
                    lifetime.Token.ThrowIfCancellationRequested();
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    // A timeout surfaces as OperationCanceledException, the same as caller
                    // cancellation or disposal.
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    await Socket.SendAsync(data.AsMemory(), type, true, timeout.Token);
                } catch (ObjectDisposedException exception) {
                    throw new OperationCanceledException("Bağlantı kapandı.", exception, lifetime.Token);
                } finally {
                    // Released in finally so that a failed or timed-out send does not block later
                    // sends.
                    sending.Release();
                }
            } finally {
                lifetime.Dispose();
            }
        }

        public async Task<(byte[] Payload, WebSocketMessageType Kind)?> Read(CancellationToken ct = default) {
            using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, closed.Token);
            using var stream = new MemoryStream();
            var buffer = new byte[64 * 1024];
            ValueWebSocketReceiveResult result;
            do {
                try {
                    result = await Socket.ReceiveAsync(buffer.AsMemory(), lifetime.Token);
                } catch (ObjectDisposedException exception) {
                    throw new OperationCanceledException("Bağlantı kapandı.", exception, lifetime.Token);
                }
                // A close frame returns null, so callers can tell a normal end apart from data.
                if (result.MessageType == WebSocketMessageType.Close) return null;
                // Any message is capped at 4 MiB and a text message at 64 KiB. For example, a text
                // message arriving as two 40 KiB frames fails on the second frame, since 80 KiB
                // exceeds 64 KiB. The check runs before writing, so the buffer never grows past
                // the cap.
                if (stream.Length + result.Count > 4 * 1024 * 1024 ||
                    result.MessageType == WebSocketMessageType.Text && stream.Length + result.Count > 64 * 1024) {
                    throw new InvalidDataException("İleti sınırı aşıldı.");
                }
                stream.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return (stream.ToArray(), result.MessageType);
        }

        public static Packet Parse(byte[] data) {
            var packet = JsonSerializer.Deserialize<Packet>(data) ?? throw new InvalidDataException();
            // Type must be non-blank and at most 40 characters long.
            if (string.IsNullOrWhiteSpace(packet.Type) || packet.Type.Length > 40) throw new InvalidDataException("İleti türü geçersiz.");
            return packet;
        }

        public void Dispose() {
            // The exchange makes Dispose run only once, even when called from several threads.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // Cancelling first makes pending Send and Read calls end as cancellations before the
            // socket is aborted.
            closed.Cancel();
            try {
                Socket.Abort();
            } catch (ObjectDisposedException) {
            }
            Socket.Dispose();
        }
    }
}
