// Stands in for the server's WebSocket relay (/ws). It speaks the client's Packet JSON (PascalCase
// property names, as System.Text.Json writes them by default) and binary frames:
//   host      -> registered {Id: 9 digits, Password: 4-digit PIN, Token: device token, DeviceKey, Unattended}
//                (the same Token, or an unseen saved identity, keeps its ID, PIN and key)
//   join      -> waiting {Id: the viewer's relay id}; the host gets join {Id, Name, Control, Action};
//                host accept {Id|To, Control} -> connected {Id, Name, Control, DeviceKey, Size: free seconds, Offset: free sessions left}
//                host decline {Id|To} or a refused join -> error {Data: message}, then the socket closes
//   viewer packets reach the host with Id set to the viewer's id; host packets reach the viewer
//   named by To (or Id), or every approved viewer when neither is set, with Id set to "host";
//   a browser-result keeps the Id its sender set (the transfer window's reply tag) either way;
//   binary frames from the host go to the viewer named by the TargetedFrame ("HSF2" + id) they
//   carry, or to every approved viewer; a viewer's frames go to its host; frame acknowledgements
//   are ordinary packets and travel the same way.
//   disconnect ends the sender's side: a leaving viewer is announced to its host as disconnect
//   {Id}, a leaving host sends disconnect to its viewers; a host that drops without it only has
//   its viewers' sockets closed, so they reconnect once it is back. kick {Id|To} from the host removes a
//   viewer. enable-persistent {Token: device token} -> enable-persistent {identity, Unattended:
//   true}; revoke clears it. Any host packet with UptimeSeconds (heartbeat, host, ...) updates
//   presence. A viewer without a staff Token uses the free quota of its own registered computer
//   (FreeDeviceId/FreeDeviceToken/FreeDevicePassword): 6 sessions a UTC day, 5 minutes each.
//   presence {Id, Token} on a fresh socket -> presence {Control: that computer is online}, then close.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Server;

/// <summary>A registered computer: its ID, PIN, secret device token and public device key.</summary>
sealed class Device(string id, string pin, string token, string key)
{
    public readonly string Id = id, Token = token, Key = key;
    public string Pin = pin;
    public bool Persistent;
    public DateTime? AccessEnabledUtc, LastSeenUtc, ConnectedUtc;
    public long TotalOnlineSeconds;
    public long? Uptime;
    public DateTime UptimeAt;
    public Link? Host;
}

/// <summary>One WebSocket: a host when Device is set, a viewer when Host is set.</summary>
sealed class Link(WebSocket socket)
{
    private readonly Channel<(byte[] Data, WebSocketMessageType Type)> outbox = Channel.CreateUnbounded<(byte[], WebSocketMessageType)>(new() { SingleReader = true });
    public readonly CancellationTokenSource Reading = new();
    public Device? Device;
    public readonly Dictionary<string, Link> Viewers = [];
    public Link? Host;
    public string ViewerId = "", User = "";
    public string? Tenant, FreeDevice;
    public bool Approved, Ended;
    public DateTime Since;

    // Letters stay unescaped, so a forwarded packet keeps its size under the client's 64 KiB cap.
    private static readonly JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    // Sends are queued so that a slow viewer never holds up its host's reading loop.
    public void Send(JsonObject packet) => outbox.Writer.TryWrite((Encoding.UTF8.GetBytes(packet.ToJsonString(Json)), WebSocketMessageType.Text));
    public void Send(byte[] frame) => outbox.Writer.TryWrite((frame, WebSocketMessageType.Binary));
    public void Close() => outbox.Writer.TryComplete();

    /// <summary>Writes the queue in order; after Close it sends a close frame and gives the peer five seconds to answer.</summary>
    public async Task Pump()
    {
        try
        {
            await foreach (var (data, type) in outbox.Reader.ReadAllAsync())
                await socket.SendAsync(data, type, true, Reading.Token);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(Reading.Token);
            timeout.CancelAfter(5000);
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
            await Task.Delay(5000, Reading.Token);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        socket.Abort();
    }
}

sealed class Relay(Store store)
{
    private const int FreeSessions = 6;
    private static readonly TimeSpan FreeTime = TimeSpan.FromMinutes(5);
    private readonly Dictionary<string, Device> devices = [];
    private readonly Dictionary<(string Device, DateOnly Day), int> freeUsed = [];
    private object Gate => store.Gate;

    public async Task Run(WebSocket socket)
    {
        var link = new Link(socket);
        var pump = link.Pump();
        var buffer = new byte[64 * 1024];
        try
        {
            while (await Receive(socket, buffer) is { } message)
            {
                JsonObject? packet = null;
                if (message.Type == WebSocketMessageType.Text)
                {
                    try { packet = JsonNode.Parse(message.Data) as JsonObject; } catch (JsonException) { }
                    // The same rule as the client's Peer.Parse: a non-blank type of at most 40 characters.
                    if (Text(packet, "Type") is not { Length: > 0 and <= 40 } type || string.IsNullOrWhiteSpace(type)) continue;
                }
                lock (Gate)
                {
                    if (link.Ended) continue;
                    if (packet is null) Binary(link, message.Data); else Handle(link, packet);
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or InvalidDataException or OperationCanceledException) { }
        finally
        {
            lock (Gate) End(link);
            link.Reading.Cancel();
            await pump;
        }
    }

    private static async Task<(byte[] Data, WebSocketMessageType Type)?> Receive(WebSocket socket, byte[] buffer)
    {
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            if (message.Length + result.Count > 16 * 1024 * 1024) throw new InvalidDataException("Message too large.");
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return (message.ToArray(), result.MessageType);
        }
    }

    private static string? Text(JsonObject? p, string name) => p?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    private static bool Flag(JsonObject p, string name) => p[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    private static bool Digits(string? s, int length) => s?.Length == length && s.All(char.IsAsciiDigit);
    private static JsonObject Packet(string type, string? data = null) => new() { ["Type"] = type, ["Data"] = data };
    private static JsonObject Identity(string type, Device d) =>
        new() { ["Type"] = type, ["Id"] = d.Id, ["Password"] = d.Pin, ["Token"] = d.Token, ["DeviceKey"] = d.Key, ["Unattended"] = d.Persistent };
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow);
    private int FreeUsed(string device) => freeUsed.GetValueOrDefault((device, Today));

    /// <summary>Types only the relay sends to a host; a viewer may not pass them on.</summary>
    private static readonly HashSet<string> RelayOnly = ["host", "join", "registered", "waiting", "connected", "enable-persistent", "revoke", "kick", "accept", "decline", "heartbeat", "error"];

    private void Handle(Link link, JsonObject p)
    {
        var type = Text(p, "Type")!;
        if (link.Device is null && link.Host is null)
        {
            if (type == "host") Register(link, p);
            else if (type == "join") Join(link, p);
            else if (type == "presence") Probe(link, p);
            else if (type == "disconnect") End(link);
            return;
        }
        if (type == "disconnect") End(link, true);
        else if (link.Device is { } device) FromHost(link, device, type, p);
        else if (link.Approved && !RelayOnly.Contains(type))
        {
            if (type != "browser-result" || Text(p, "Id") is null) p["Id"] = link.ViewerId;
            link.Host!.Send(p);
        }
    }

    private void Register(Link link, JsonObject p)
    {
        string? token = Text(p, "Token"), id = Text(p, "Id"), pin = Text(p, "Password"), key = Text(p, "DeviceKey");
        var device = token is null ? null : devices.Values.FirstOrDefault(d => d.Token == token);
        if (device is null)
        {
            // A saved identity this process has not seen (nothing is kept across restarts) is
            // taken over while its ID is free; anything else gets a fresh ID, token and key.
            var adopt = token is { Length: >= 16 } && Digits(id, 9) && !devices.ContainsKey(id!);
            string newId;
            do newId = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(); while (devices.ContainsKey(newId));
            device = new Device(adopt ? id! : newId, Digits(pin, 4) ? pin! : RandomNumberGenerator.GetInt32(0, 10_000).ToString("D4"),
                adopt ? token! : Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), adopt && key is { Length: > 0 } ? key : Guid.NewGuid().ToString("N"));
            devices[device.Id] = device;
            store.Audit("device_registered", null, device.Id);
        }
        // The owner of the token may set its own PIN (e.g. the one chosen when enabling persistent access).
        else if (Digits(pin, 4)) device.Pin = pin!;
        // A new connection of the same computer replaces an older one that has not gone yet.
        if (device.Host is { } old) End(old);
        var now = DateTime.UtcNow;
        device.Host = link; link.Device = device; device.ConnectedUtc = device.LastSeenUtc = now;
        if (Flag(p, "Unattended") && !device.Persistent) { device.Persistent = true; device.AccessEnabledUtc = now; }
        Heard(device, p);
        link.Send(Identity("registered", device));
    }

    private static void Heard(Device device, JsonObject p)
    {
        device.LastSeenUtc = DateTime.UtcNow;
        if (p["UptimeSeconds"] is JsonValue value && value.TryGetValue<long>(out var uptime)) { device.Uptime = uptime; device.UptimeAt = DateTime.UtcNow; }
    }

    private void Join(Link link, JsonObject p)
    {
        string? id = Text(p, "Id"), token = Text(p, "Token");
        if (id is null || !devices.TryGetValue(id, out var device) || device.Host is not { } host) { Refuse(link, "Bu ID ile çevrimiçi bir bilgisayar bulunamadı.", id); return; }
        if (Text(p, "Password") != device.Pin) { Refuse(link, "ID veya parola hatalı.", id); return; }
        if (token is not null)
        {
            if (store.UserFor(token) is not { } user) { Refuse(link, "Personel oturumu geçersiz veya süresi doldu. Yeniden giriş yapın.", id); return; }
            if (!user.CanConnect) { Refuse(link, "Lisansınız etkin değil. Yöneticinizden lisans bitiş tarihi tanımlamasını isteyin.", id, user.UserName); return; }
            link.User = user.UserName; link.Tenant = user.TenantId;
        }
        else
        {
            // Free use is counted against the viewer's own computer, proven by its device token.
            string? free = Text(p, "FreeDeviceId"), password = Text(p, "FreeDevicePassword");
            if (free is null || !devices.TryGetValue(free, out var source) || source.Token != Text(p, "FreeDeviceToken") || password is not null && password != source.Pin)
            { Refuse(link, "Ücretsiz bağlantı için bu bilgisayarın kayıtlı cihaz kimliği gerekli.", id); return; }
            if (FreeUsed(free) >= FreeSessions) { Refuse(link, $"Bu bilgisayarın bugünkü {FreeSessions} ücretsiz bağlantı hakkı doldu.", id); return; }
            link.FreeDevice = free;
            link.User = Text(p, "Name") is { Length: > 0 } name ? name : "Ücretsiz kullanıcı";
        }
        link.Host = host;
        link.ViewerId = Guid.NewGuid().ToString("N");
        host.Viewers[link.ViewerId] = link;
        link.Send(new JsonObject { ["Type"] = "waiting", ["Id"] = link.ViewerId, ["Name"] = device.Id });
        host.Send(new JsonObject { ["Type"] = "join", ["Id"] = link.ViewerId, ["Name"] = link.User, ["Control"] = Flag(p, "Control"), ["Action"] = Text(p, "Action") });
    }

    /// <summary>The owner of a computer (its device token) asks whether that computer is connected, e.g. through its Windows service.</summary>
    private void Probe(Link link, JsonObject p)
    {
        var online = Text(p, "Id") is { } id && devices.TryGetValue(id, out var device) && device.Token == Text(p, "Token") && device.Host is not null;
        link.Send(new JsonObject { ["Type"] = "presence", ["Id"] = Text(p, "Id"), ["Control"] = online });
        End(link);
    }

    private void Refuse(Link link, string message, string? device, string? user = null)
    {
        link.Send(Packet("error", message));
        store.Audit("join_refused", user, device, detail: message);
        End(link);
    }

    private void FromHost(Link link, Device device, string type, JsonObject p)
    {
        Heard(device, p);
        var target = Text(p, "To") ?? Text(p, "Id");
        var viewer = target is null ? null : link.Viewers.GetValueOrDefault(target);
        switch (type)
        {
            case "heartbeat" or "host" or "join" or "registered" or "waiting" or "connected":
                return;
            case "accept":
                if (viewer is { Approved: false }) Accept(device, viewer, Flag(p, "Control"));
                return;
            case "decline":
                if (viewer is not null) Refuse(viewer, Text(p, "Data") ?? "Bağlantı isteği reddedildi.", device.Id, viewer.User);
                return;
            case "kick":
                if (viewer is not null) { viewer.Send(Packet("kick", "Bilgisayardaki kullanıcı bağlantınızı sonlandırdı.")); End(viewer); }
                return;
            case "enable-persistent":
                if (Text(p, "Token") != device.Token) { link.Send(Packet("error", "Cihaz kimliği doğrulanamadı.")); return; }
                if (!device.Persistent) { device.Persistent = true; device.AccessEnabledUtc = DateTime.UtcNow; store.Audit("persistent_enabled", null, device.Id); }
                link.Send(Identity("enable-persistent", device));
                return;
            case "revoke":
                device.Persistent = false; device.AccessEnabledUtc = null;
                store.Audit("persistent_revoked", null, device.Id);
                return;
        }
        if (type != "browser-result" || Text(p, "Id") is null) p["Id"] = "host";
        if (target is null) { foreach (var each in link.Viewers.Values) if (each.Approved) each.Send(p); }
        else if (viewer is { Approved: true }) viewer.Send(p);
    }

    private void Accept(Device device, Link viewer, bool control)
    {
        // Joins wait for the host, so the day's free count is checked again as each one starts.
        if (viewer.FreeDevice is { } waiting && FreeUsed(waiting) >= FreeSessions)
        { Refuse(viewer, $"Bu bilgisayarın bugünkü {FreeSessions} ücretsiz bağlantı hakkı doldu.", device.Id, viewer.User); return; }
        viewer.Approved = true;
        viewer.Since = DateTime.UtcNow;
        var packet = new JsonObject { ["Type"] = "connected", ["Id"] = viewer.ViewerId, ["Name"] = device.Id, ["Control"] = control, ["DeviceKey"] = device.Key };
        if (viewer.FreeDevice is { } free)
        {
            // A free session is counted when it starts and is never given back.
            var used = freeUsed[(free, Today)] = FreeUsed(free) + 1;
            packet["Size"] = (long)FreeTime.TotalSeconds;
            packet["Offset"] = FreeSessions - used;
            _ = Expire(viewer);
        }
        viewer.Send(packet);
        store.Audit("connection_opened", viewer.User, device.Id, tenant: viewer.Tenant);
    }

    private async Task Expire(Link viewer)
    {
        await Task.Delay(FreeTime);
        lock (Gate)
            if (!viewer.Ended) { viewer.Send(Packet("error", "Ücretsiz bağlantı süresi doldu.")); End(viewer); }
    }

    private void Binary(Link link, byte[] data)
    {
        if (link.Host is { } host) { if (link.Approved) host.Send(data); return; }
        if (link.Device is null) return;
        // A TargetedFrame ("HSF2" + 32-character viewer id) at the start or behind a short frame
        // header names the one viewer it is for.
        var at = data.AsSpan(0, Math.Min(data.Length, 128)).IndexOf("HSF2"u8);
        if (at >= 0 && data.Length >= at + 36)
        {
            if (link.Viewers.TryGetValue(Encoding.ASCII.GetString(data, at + 4, 32), out var viewer) && viewer.Approved) viewer.Send(data);
            return;
        }
        foreach (var each in link.Viewers.Values) if (each.Approved) each.Send(data);
    }

    /// <summary>left: the sender said disconnect, so its session ends on purpose rather than dropping.</summary>
    private void End(Link link, bool left = false)
    {
        if (link.Ended) return;
        link.Ended = true;
        var now = DateTime.UtcNow;
        if (link.Device is { } device)
        {
            if (device.Host == link)
            {
                device.Host = null; device.LastSeenUtc = now;
                device.TotalOnlineSeconds += (long)(now - device.ConnectedUtc!.Value).TotalSeconds;
            }
            foreach (var viewer in link.Viewers.Values.ToList()) { if (left) viewer.Send(Packet("disconnect", "Karşı bilgisayar bağlantıyı kapattı.")); End(viewer); }
        }
        else if (link.Host is { } host)
        {
            host.Viewers.Remove(link.ViewerId);
            if (!host.Ended) host.Send(new JsonObject { ["Type"] = "disconnect", ["Id"] = link.ViewerId });
            if (link.Approved) store.Audit("connection_closed", link.User, host.Device!.Id, (now - link.Since).TotalSeconds, link.Tenant);
        }
        link.Close();
    }

    public DevicePresence? Presence(string id)
    {
        lock (Gate)
        {
            if (!devices.TryGetValue(id, out var d)) return null;
            var now = DateTime.UtcNow;
            var online = d.Host is not null;
            var total = d.TotalOnlineSeconds + (online ? (long)(now - d.ConnectedUtc!.Value).TotalSeconds : 0);
            // Uptime runs on from the last report while the computer stays connected.
            long? uptime = online && d.Uptime is { } reported ? reported + (long)(now - d.UptimeAt).TotalSeconds : null;
            return new(online, d.Persistent, d.AccessEnabledUtc, d.LastSeenUtc, online ? d.ConnectedUtc : null, total, uptime);
        }
    }

    public string? DeviceKey(string id) { lock (Gate) return devices.GetValueOrDefault(id)?.Key; }
}
