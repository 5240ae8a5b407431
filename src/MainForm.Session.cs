/*
 * Runs one session against the relay. Start connects, registers as host ("host" → "registered")
 * or joins as viewer ("join" → "waiting" → "connected"), then reads packets until End cancels the
 * session or the connection drops; a dropped viewer retries through retryOutgoing and a dropped
 * host through the reconnect timer. The host admits each viewer, sends it screen frames through
 * its own LatestFrameSender (TargetedFrame inside a Frames envelope, acknowledged by
 * "frame-ack"), applies its input and chat, and serves files; the relay addresses host packets by
 * To, else Id, and stamps each viewer packet's Id with the viewer's id. Files move in acknowledged
 * 24 KiB chunks and resume from a verified checkpoint.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using WinMedya;

namespace JaldaRio;

public sealed partial class MainForm : Form
{
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern void mouse_event(uint flags, int dx, int dy, int data, nint extraInfo);
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, nint extraInfo);

    private readonly Dictionary<string, LatestFrameSender> senders = [];
    private readonly Dictionary<string, ScreenEncoder> encoders = [];
    private readonly Dictionary<string, ViewSettings> views = [];
    /// <summary>Who sent each incoming file, so a leaving viewer's files can be set aside.</summary>
    private readonly Dictionary<string, string> incomingFrom = [];
    /// <summary>Files this side pulls into a chosen folder: transfer id → folder, the requester's key and id.</summary>
    private readonly Dictionary<string, (string Directory, string Key, string From)> panelTargets = [];
    /// <summary>Remote paths of pulled files, so a download cut by a drop is asked for again.</summary>
    private readonly Dictionary<string, string> downloadSources = [];
    /// <summary>Viewers whose join still waits for the local user's answer.</summary>
    private readonly HashSet<string> joining = [];
    private readonly HashSet<int> heldKeys = [];
    private readonly HashSet<uint> heldButtons = [];
    private SessionScope? viewerScope;
    private string? participantId, hostDeviceKey, outgoingTo;
    private bool capturing;
    private Overlay? overlay;
    private JsonElement? mark;

    private async Task Start(bool host, bool automatic)
    {
        if (session is not null || IsDisposed || exiting || host && serviceIdentity is not null || !host && !ValidTarget()) return;
        // A restart continuation belongs to the automatic start after Windows comes back.
        if (!automatic) restartedSession = null;
        var lifetime = session = new CancellationTokenSource();
        hosting = host; approved = false; participantId = null;
        var scope = new SessionScope { form = this, lifetime = lifetime };
        ClientWebSocket? socket = null; Peer? current = null;
        bool connected = false, ended = false;
        status.Text = host ? "Güvenli bağlantı hazırlanıyor…" : "Müşteriye bağlanılıyor…";
        try
        {
            scope.uri = new Uri(server.Text.Trim());
            // Plain ws is for loopback tests only, the rule the connection check uses too.
            if (scope.uri.Scheme is not "wss" and not "ws" || scope.uri.Scheme == "ws" && !scope.uri.IsLoopback) throw new IOException("Güvenli bir sunucu adresi gerekli (wss://).");
            var hello = host ? HostHello() : JoinPacket(scope.uri);
            socket = new ClientWebSocket();
            socket.Options.Proxy = HttpClient.DefaultProxy;
            socket.Options.RemoteCertificateValidationCallback = scope.ValidateCertificate;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                await socket.ConnectAsync(scope.uri, timeout.Token);
            }
            peer = current = new Peer(socket);
            await current.Send(hello, lifetime.Token);
            while (ReferenceEquals(session, lifetime) && await current.Read(lifetime.Token) is { } message && ReferenceEquals(session, lifetime))
            {
                if (message.Kind == WebSocketMessageType.Binary) { if (!host) await ViewerFrame(message.Payload, current, lifetime); continue; }
                var p = Peer.Parse(message.Payload);
                // These end the session on purpose, so a viewer does not try again. A host hears
                // disconnect with an Id when a viewer leaves. A rejoin refused while reconnecting
                // (the customer is not back yet) keeps trying until the wait runs out.
                if (p.Type is "disconnect" or "kick" or "error" && (!host || p.Type != "error" && p.Id is null)) { ended = p.Type != "error" || !reconnecting; status.Text = p.Data ?? "Bağlantı karşı taraftan kapatıldı."; break; }
                if (host) await HostPacket(p, current, lifetime);
                else if (p.Type == "connected") { connected = true; Connected(p, scope); }
                else await ViewerPacket(p, current, lifetime);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or WebSocketException or JsonException or UriFormatException or ObjectDisposedException or CryptographicException or InvalidOperationException or UnauthorizedAccessException)
        {
            if (!lifetime.IsCancellationRequested) status.Text = (connected || everRegistered && host ? "Bağlantı koptu: " : "Bağlanılamadı: ") + ex.Message;
        }
        finally
        {
            if (ReferenceEquals(peer, current)) { peer = null; current?.Dispose(); }
            if (current is null) socket?.Dispose();
            if (ReferenceEquals(session, lifetime)) { session = null; lifetime.Cancel(); Teardown(!ended && !host && (connected || reconnecting)); }
        }
    }

    private void End(bool stop)
    {
        // Pausing keeps the reconnect timer from hosting again; any end stops a viewer's retries.
        if (stop && !supportOnly) paused = true;
        reconnecting = false; retryOutgoing.Stop();
        if (session is not { } lifetime) return;
        session = null;
        var current = peer; peer = null;
        Teardown(false);
        // The session's last status would otherwise stay, e.g. "… bağlandı" after a pause.
        status.Text = "Bağlantı kapandı.";
        _ = Leave(current, lifetime);
    }

    /// <summary>
    /// Says goodbye before closing, so the relay can tell an ended session from a lost one.
    /// </summary>
    private static async Task Leave(Peer? current, CancellationTokenSource lifetime)
    {
        try { if (current is { IsOpen: true }) { using var timeout = new CancellationTokenSource(1000); await current.Send(new("disconnect"), timeout.Token); } }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or WebSocketException or ObjectDisposedException) { }
        finally { lifetime.Cancel(); current?.Dispose(); }
    }

    private void Teardown(bool retry)
    {
        approved = false;
        heartbeat.Stop(); capture.Stop();
        foreach (var sender in senders.Values) sender.Dispose();
        senders.Clear(); encoders.Clear(); views.Clear(); permissions.Clear(); joining.Clear();
        participants.Items.Clear(); hostChat.Reset(); hostChatWindow?.SetActive(false);
        recordingPeers.Clear(); RefreshRecordingNotice(); clipboardWatchers.Clear();
        foreach (var (id, file) in incomingFiles)
        {
            // Resumable parts stay for the next offer of the same file.
            file.Interrupt();
            if (retry && downloadSources.TryGetValue(id, out var source) && !resumeDownloads.Contains(source)) resumeDownloads.Add(source);
        }
        incomingFiles.Clear(); incomingFrom.Clear(); panelTargets.Clear(); downloadSources.Clear();
        CleanupBrowser(); ReleaseInput(); overlay?.Hide();
        SetSharingWindow(false);
        ShowTools(false);
        if (retry && !exiting && !IsDisposed)
        {
            reconnectConnection = new(target.Text.Trim(), server.Text.Trim(), password.Text, hostDeviceKey, quickStart?.TenantId);
            if (!reconnecting) { reconnecting = true; reconnectUntil = Environment.TickCount64 + 120_000; }
            retryOutgoing.Start();
            status.Text = "Bağlantı koptu, yeniden bağlanılıyor…";
            return;
        }
        if (viewer is { } open)
        {
            viewer = null;
            open.FinishSupportReport(Program.Authenticated);
            if (!open.IsDisposed) open.Close();
        }
    }

    private void ShowTools(bool visible)
    {
        sessionTools.Visible = visible;
        if (WindowState == FormWindowState.Normal && TopLevel) FitOpeningLayout(root, !visible);
    }

    private static string? LocalAddress()
    {
        try { return Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString(); }
        catch (SocketException) { return null; }
    }

    /// <summary>
    /// Without Id and Token the relay issues a new identity; with them it keeps the same ID. The
    /// PIN is the saved one, or the one-off enrollment password while persistence is set up.
    /// </summary>
    private Packet HostHello()
    {
        var identity = device ?? transientIdentity;
        return new("host", identity?.Id, enrollmentPassword ?? identity?.Password, Token: identity?.Token, DeviceKey: identity?.DeviceKey, Unattended: device is not null || enrollmentPassword is not null,
            UptimeSeconds: Environment.TickCount64 / 1000, LocalIp: LocalAddress(), ClientVersion: Application.ProductVersion);
    }

    /// <summary>
    /// A staff token admits a licensed connection. Without one the relay counts the free quota per
    /// source device, so this computer's own identity goes along.
    /// </summary>
    private Packet JoinPacket(Uri uri)
    {
        var token = Program.StaffTokenFor(uri);
        DeviceSettings? free = null;
        if (token is null)
        {
            if (!allowFree) throw new IOException("Personel girişi gerekli.");
            free = (requireOwnStorage ? null : home?.device ?? home?.transientIdentity) ?? DeviceSettings.LoadFor(server.Text.Trim())
                ?? throw new IOException("Ücretsiz bağlantı için bu bilgisayarın ID'si gerekli. Ana pencerenin ID almasını bekleyin veya personel girişi yapın.");
        }
        return new("join", target.Text.Trim(), password.Text, Program.PersonnelName, Action: "frames-v1", Token: token, DeviceKey: quickStart?.DeviceKey,
            FreeDeviceId: free?.Id, FreeDeviceToken: free?.Token, FreeDevicePassword: free?.Password, ClientVersion: Application.ProductVersion);
    }

    private void Registered(Packet p)
    {
        if (p.Id is null || p.Password is null || p.Token is null) return;
        var identity = new DeviceSettings(p.Id, p.Password, p.Token, server.Text.Trim(), allowControl.Checked, false, p.DeviceKey ?? (device ?? transientIdentity)?.DeviceKey);
        everRegistered = true;
        ownId.Text = p.Id; ownPassword.Text = p.Password;
        try
        {
            if (device is null && enrollmentPassword is null) { transientIdentity = identity; identity.Save(); }
            else
            {
                var enrolled = device is null;
                device = identity with { PersistentAccess = true, AllowControl = device?.AllowControl ?? allowControl.Checked };
                transientIdentity = null;
                device.Save();
                if (enrolled)
                {
                    DeviceSettings.SetStartup(true);
                    startup.Tag = true; startup.Checked = true; startup.Tag = null;
                    enableAccess.Enabled = false; revokeAccess.Enabled = startup.Enabled = true; tray.Visible = true;
                    accessStatus.Text = "Kalıcı erişim açık · ID değişmez · kapatınca arka planda çalışır";
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or System.Security.SecurityException) { accessStatus.Text = "Kimlik kaydedilemedi: " + ex.Message; }
        status.Text = device is null ? "Destek almak için ID ve parolayı paylaşın." : "Sabit erişim açık · bağlantılar yeniden onay istemeden kabul edilir.";
        heartbeat.Start(); _ = SendHeartbeat();
        if (!supportOnly) reconnect.Start();
    }

    internal async Task SendHeartbeat()
    {
        if (!hosting || peer is not { IsOpen: true } current || session is not { } lifetime) return;
        // Token names the staff member signed in on this computer, if any; null reports a sign-out.
        try { await current.Send(new("heartbeat", Token: Program.HostStaffToken(server.Text.Trim()), Unattended: device is not null, UptimeSeconds: Environment.TickCount64 / 1000, LocalIp: LocalAddress(), ClientVersion: Application.ProductVersion, UpdateStatus: UpdateUi.LastCheck("client")), lifetime.Token); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or WebSocketException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Asks the relay whether the Windows service that owns this identity is online.
    /// </summary>
    private async Task CheckOwnerOnline(DeviceSettings d)
    {
        ownId.Text = d.Id; ownPassword.Text = d.Password;
        status.Text = "Windows servisinin bağlantısı denetleniyor…";
        try
        {
            var probe = new SessionScope { uri = new Uri(d.Server) };
            using var socket = new ClientWebSocket();
            socket.Options.Proxy = HttpClient.DefaultProxy;
            socket.Options.RemoteCertificateValidationCallback = probe.ValidateCertificate;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await socket.ConnectAsync(probe.uri, timeout.Token);
            using var current = new Peer(socket);
            await current.Send(new("presence", d.Id, Token: d.Token), timeout.Token);
            var reply = await current.Read(timeout.Token) is { } message ? Peer.Parse(message.Payload) : null;
            status.Text = reply is { Type: "presence", Control: true } ? "Bu bilgisayar Windows servisi üzerinden çevrimiçi; sabit erişim açık." : "Windows servisi şu anda sunucuya bağlı değil. Bilgisayarı yeniden başlatın veya servisi yeniden kurun.";
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or WebSocketException or JsonException or UriFormatException) { status.Text = "Sunucuya ulaşılamadı: " + ex.Message; }
    }

    private async Task HostPacket(Packet p, Peer current, CancellationTokenSource lifetime)
    {
        switch (p.Type)
        {
            case "registered": Registered(p); break;
            case "enable-persistent": CompletePersistentEnable(p); break;
            case "error": status.Text = p.Data ?? "Sunucu isteği reddetti."; break;
            case "join" when p.Id is not null && joining.Add(p.Id): _ = Admit(p, current); break;
            case "disconnect" when p.Id is not null: joining.Remove(p.Id); RemoveParticipant(p.Id); break;
            case "frame-ack" when p.Id is not null && senders.TryGetValue(p.Id, out var frames): frames.Acknowledge(p.Offset); break;
            case "input" when p.Id is not null: Input(p); break;
            case "control-request" when p.Id is not null: _ = GrantControl(p.Id, current); break;
            case "annotation" when p.Id is not null && permissions.ContainsKey(p.Id): ShowOverlay(p); break;
            case "chat" when p.Id is not null && permissions.ContainsKey(p.Id): HostChat(p.Id, p.Data ?? ""); break;
            // Not awaited: a restart question or an enable request must not stall frames and input.
            case "assist": _ = HandleAssist(p); break;
            default: await Transfers(p, current, lifetime); break;
        }
    }

    /// <summary>
    /// Persistent access was agreed to once for later connections, and check runs have nobody to
    /// click; otherwise the local user decides, choosing view-only or full control.
    /// </summary>
    private async Task Admit(Packet p, Peer current)
    {
        var name = string.IsNullOrWhiteSpace(p.Name) ? "Destek personeli" : p.Name!;
        var returning = restartedSession is not null; restartedSession = null;
        bool? control = device is not null && !returning ? device.AllowControl : Program.CheckMode ? true : null;
        if (control is null)
        {
            await Task.Yield();
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            control = MessageBox.Show(this, $"{name} bu bilgisayara bağlanmak istiyor{(returning ? " (yeniden başlatma sonrası)" : "")}.\n\nEvet: ekranı göster ve fare/klavye kontrolüne izin ver\nHayır: yalnızca ekranı göster\nİptal: reddet",
                "Heh Süper · Bağlantı isteği", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button3) switch { DialogResult.Yes => true, DialogResult.No => false, _ => null };
        }
        // The viewer may have left, or the session ended, while the question was open.
        if (!joining.Remove(p.Id!) || !ReferenceEquals(peer, current)) return;
        try
        {
            if (control is not { } allowed) { await current.Send(new("decline", p.Id, Data: "Bilgisayardaki kullanıcı bağlantıyı reddetti.")); return; }
            await current.Send(new("accept", p.Id, Control: allowed));
            AddParticipant(p.Id!, name, allowed, current);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or WebSocketException or ObjectDisposedException) { }
    }

    private void AddParticipant(string id, string name, bool control, Peer current)
    {
        permissions[id] = control;
        participants.Items.Add(new Person(id, name));
        if (participants.SelectedIndex < 0) participants.SelectedIndex = 0;
        views[id] = new();
        encoders[id] = new();
        senders[id] = new(current, null, () => permissions.ContainsKey(id));
        PeersChanged();
        _ = SendSessionInfo(id);
        if (!approved) { approved = true; SetSharingWindow(true); capture.Start(); ShowTools(true); }
        status.Text = $"{name} bağlandı · ekran paylaşılıyor" + (control ? " · fare/klavye kontrolü açık" : "");
    }

    private void RemoveParticipant(string id)
    {
        if (!permissions.Remove(id)) return;
        if (participants.Items.Cast<Person>().FirstOrDefault(x => x.Id == id) is { } person) participants.Items.Remove(person);
        if (senders.Remove(id, out var sender)) sender.Dispose();
        encoders.Remove(id); views.Remove(id); clipboardWatchers.Remove(id);
        if (recordingPeers.Remove(id)) RefreshRecordingNotice();
        foreach (var transfer in incomingFrom.Where(x => x.Value == id).Select(x => x.Key).ToArray())
        {
            incomingFrom.Remove(transfer);
            if (incomingFiles.Remove(transfer, out var file)) file.Interrupt();
        }
        PeersChanged();
        if (permissions.Count > 0) return;
        approved = false; capture.Stop(); ReleaseInput(); overlay?.Hide();
        SetSharingWindow(false); ShowTools(false);
        status.Text = "Bağlantı kapandı. Destek almak için ID ve parolayı paylaşın.";
    }

    private void PeersChanged()
    {
        var people = participants.Items.Cast<Person>().Select(x => (x.Id, x.Name)).ToArray();
        hostChat.SetPeers(people);
        hostChatWindow?.SetActive(people.Length > 0);
    }

    private string NameOf(string id) => participants.Items.Cast<Person>().FirstOrDefault(x => x.Id == id)?.Name ?? "Destek personeli";

    private async Task CaptureFrame()
    {
        if (capturing || !approved || !hosting || peer is not { } current) return;
        capturing = true;
        try
        {
            var cursor = Cursor.Position;
            foreach (var id in senders.Keys.ToArray())
            {
                if (!senders.TryGetValue(id, out var sender) || !views.TryGetValue(id, out var view) || !encoders.TryGetValue(id, out var encoder)) continue;
                // A frame left unacknowledged ends its sender; a fresh one resends the whole screen.
                if (sender.Completion.IsCompleted) { sender.Dispose(); senders[id] = sender = new(current, null, () => permissions.ContainsKey(id)); encoder.Refresh(); }
                var bounds = MonitorBounds(view.Monitor);
                var frame = await Task.Run(() => encoder.Capture(bounds, cursor, view.Quality));
                if (frame is not null && senders.TryGetValue(id, out var latest)) latest.Offer(TargetedFrame.Pack(id, frame));
            }
        }
        catch (Exception ex) when (ex is IOException or ExternalException or ArgumentException or InvalidOperationException) { status.Text = "Ekran alınamadı: " + ex.Message; }
        finally { capturing = false; }
    }

    /// <summary>
    /// Monitor and quality are each viewer's own view; pointer and keys need the control
    /// permission. X and Y are fractions of the viewer's chosen monitor.
    /// </summary>
    private void Input(Packet p)
    {
        var id = p.Id!;
        if (!permissions.TryGetValue(id, out var control) || !views.TryGetValue(id, out var view)) return;
        if (p.Action is "monitor" or "quality")
        {
            views[id] = p.Action == "monitor" ? view with { Monitor = p.Quality ?? "" } : view with { Quality = p.Quality is "fast" or "sharp" ? p.Quality : "balanced" };
            encoders[id].Refresh();
            return;
        }
        if (!control) return;
        if (p.Action is "move" or "down" or "up")
        {
            var bounds = MonitorBounds(view.Monitor);
            SetCursorPos(bounds.X + (int)Math.Round(Math.Clamp(p.X, 0, 1) * (bounds.Width - 1)), bounds.Y + (int)Math.Round(Math.Clamp(p.Y, 0, 1) * (bounds.Height - 1)));
        }
        var (press, lift) = p.Button switch { 2 => (0x8u, 0x10u), 3 => (0x20u, 0x40u), _ => (0x2u, 0x4u) };
        switch (p.Action)
        {
            case "down": heldButtons.Add(lift); mouse_event(press, 0, 0, 0, 0); break;
            case "up": heldButtons.Remove(lift); mouse_event(lift, 0, 0, 0, 0); break;
            case "wheel": mouse_event(0x800, 0, 0, p.Button, 0); break;
            case "keyDown": heldKeys.Add(p.Button & 0xff); keybd_event((byte)p.Button, 0, 0, 0); break;
            case "keyUp": heldKeys.Remove(p.Button & 0xff); keybd_event((byte)p.Button, 0, 2, 0); break;
            case "release": ReleaseInput(); break;
        }
    }

    /// <summary>
    /// Lifts every key and button a viewer left pressed, so nothing stays held on this computer.
    /// </summary>
    private void ReleaseInput()
    {
        foreach (var key in heldKeys) keybd_event((byte)key, 0, 2, 0);
        foreach (var button in heldButtons) mouse_event(button, 0, 0, 0, 0);
        heldKeys.Clear(); heldButtons.Clear();
    }

    private async Task GrantControl(string id, Peer current)
    {
        if (!permissions.TryGetValue(id, out var control) || control) return;
        if (!Program.CheckMode && ShowRestartApproval($"{NameOf(id)} fare ve klavye kontrolü istiyor. İzin verilsin mi?", "Kontrol isteği") != DialogResult.Yes) return;
        if (!permissions.ContainsKey(id) || !ReferenceEquals(peer, current)) return;
        permissions[id] = true;
        try { await current.Send(new("control", To: id, Control: true)); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or WebSocketException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Draws a viewer's mark over the monitor that viewer watches for five seconds; "clear"
    /// removes it.
    /// </summary>
    private void ShowOverlay(Packet p)
    {
        try { using var document = JsonDocument.Parse(p.Data ?? "{}"); mark = document.RootElement.Clone(); }
        catch (JsonException) { return; }
        overlayTimer.Stop();
        if (mark.Value.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String && kind.GetString() == "clear") { overlay?.Hide(); return; }
        if (overlay is null)
        {
            overlay = new Overlay();
            overlay.Paint += (_, e) => { if (mark is { } drawn) AnnotationOverlay.Draw(e.Graphics, overlay.ClientRectangle, drawn); };
        }
        overlay.Bounds = MonitorBounds(views.TryGetValue(p.Id!, out var view) ? view.Monitor : "");
        // Without TransparencyKey (Mono on X11) the window is cut to the mark instead.
        if (!OperatingSystem.IsWindows()) { var shape = overlay.Region; overlay.Region = AnnotationOverlay.Shape(overlay.Size, mark.Value); shape?.Dispose(); }
        overlay.Show(); overlay.Invalidate();
        overlayTimer.Start();
    }

    /// <summary>
    /// A transparent, click-through window that never takes focus from the user's work.
    /// </summary>
    private sealed class Overlay : Form
    {
        public Overlay() { FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual; BackColor = TransparencyKey = Color.Magenta; }
        protected override bool ShowWithoutActivation => true;
    }

    /// <summary>
    /// An end-of-session note opens its own window; the receipt goes out once it has been shown.
    /// </summary>
    private void HostChat(string id, string text)
    {
        var name = NameOf(id);
        if (text.StartsWith(EndSessionNote.Prefix, StringComparison.Ordinal) && EndSessionNote.CanShow)
        {
            var note = new EndSessionNote(name, text[EndSessionNote.Prefix.Length..]);
            note.Shown += (_, _) => EndSessionNote.Confirm(id, text);
            note.FormClosed += (_, _) => note.Dispose();
            note.Show();
        }
        hostChat.Receive(id, name, text);
    }

    private void Connected(Packet p, SessionScope scope)
    {
        approved = true; reconnecting = false; retryOutgoing.Stop();
        hostDeviceKey = p.DeviceKey ?? hostDeviceKey;
        participants.Items.Clear(); participants.Items.Add(new Person("host", "Müşteri")); participants.SelectedIndex = 0;
        ShowTools(true);
        var connection = new CustomerConnection(target.Text.Trim(), server.Text.Trim(), password.Text, hostDeviceKey, quickStart?.TenantId);
        status.Text = "Bağlandı · " + connection.DeviceId;
        RecentConnections.Add(connection);
        if (viewer is { IsDisposed: false } open)
        {
            // After a reconnect the window stays; closing it now ends the new session.
            if (viewerScope?.closedHandler is { } previous) open.FormClosed -= previous;
            open.Reconnected(p.Control);
        }
        else
        {
            ViewerForm? created = null;
            // The relay marks a browser host with its WebPilot version.
            created = open = new ViewerForm(p.Control, SendInput, ChooseFile, connection.DeviceId, () => Program.SaveConnection(connection with { DeviceKey = created!.DeviceIdentityKey ?? connection.DeviceKey }),
                ReceiveFile, SendChat, DropFiles, connection.Server, connection.TenantId, p.Action is "webpilot" or "webpilot-v2", p.Action == "webpilot-v2");
            viewer = open;
            open.FormClosing += new ViewerCloseScope { openedViewer = open, sessionScope = scope }.OnViewerClosing;
            // Forgotten first, so the session end that follows does not close it a second time;
            // its service report is finished here instead.
            open.FormClosed += (_, _) => { if (ReferenceEquals(viewer, created)) { viewer = null; created.FinishSupportReport(Program.Authenticated); } };
            if (TopLevelControl is not SupportWorkspace workspace || !workspace.AttachViewer(open, this)) Program.ShowViewer(open, this);
        }
        scope.closedHandler = scope.OnViewerClosed;
        open.FormClosed += scope.closedHandler;
        viewerScope = scope;
        if (p.Size > 0) open.SetFreeLimit(p.Size, p.Offset);
        _ = ResumePending();
    }

    private async Task ViewerPacket(Packet p, Peer current, CancellationTokenSource lifetime)
    {
        switch (p.Type)
        {
            case "waiting": participantId = p.Id; status.Text = "Karşı bilgisayarın onayı bekleniyor…"; break;
            case "session-info" when viewer is { } open && p.Data is not null:
                if (JsonSerializer.Deserialize<SessionDescription>(p.Data) is { } info) open.SetDescription(info with { DeviceKey = info.DeviceKey ?? hostDeviceKey });
                break;
            case "assist-result" when p.Action == "end-note":
                if (endNoteReceipt is { } receipt && p.Data == receipt.Digest) receipt.Delivered.TrySetResult();
                break;
            case "assist-result" when viewer is { } open: await open.FeatureReply(p); break;
            case "chat" when viewer is { } open: open.Chat.Receive("host", "Müşteri", p.Data ?? ""); break;
            case "control" when viewer is { } open: open.SetControl(p.Control); break;
            case "annotation" when viewer is { } open: open.ShowAnnotation(p.Data ?? "{}"); break;
            default: await Transfers(p, current, lifetime); break;
        }
    }

    private async Task ViewerFrame(byte[] data, Peer current, CancellationTokenSource lifetime)
    {
        if (!Frames.TryRead(data, out var kind, out var number, out var payload) || kind != Frames.Video || !TargetedFrame.TryUnpack(payload, out var id, out var image) || id != participantId) return;
        // Acknowledged on arrival, so the host prepares the next frame while this one decodes.
        await current.Send(new("frame-ack", Offset: number), lifetime.Token);
        if (viewer is { IsDisposed: false } open) await open.AcceptFrame(image, lifetime.Token);
    }

    /// <summary>
    /// Sends one packet to the other side. A dead connection is closed here, so the session ends
    /// as dropped and a viewer reconnects.
    /// </summary>
    private async Task SendInput(Packet packet)
    {
        if (peer is not { } current || session is not { } lifetime) return;
        if (!current.IsOpen) { current.Dispose(); return; }
        try { await current.Send(packet, lifetime.Token); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or WebSocketException or ObjectDisposedException) { if (!lifetime.IsCancellationRequested) current.Dispose(); }
    }

    private async Task SendChat(string to, string text)
    {
        if (peer is not { } current || session is not { } lifetime) throw new IOException("Bağlantı kapalı.");
        await current.Send(new("chat", Name: hosting ? Environment.MachineName : Program.PersonnelName, To: hosting ? to : null, Data: text), lifetime.Token);
    }

    private async Task DropFiles(string to, string[] paths)
    {
        foreach (var path in paths) if (!await SendFilePath(path, to)) throw new IOException(transferStatus.Text);
    }

    private async Task ChooseFile()
    {
        if (!approved || participants.SelectedItem is not Person person) { transferStatus.Text = "Önce bir bağlantı seçin."; return; }
        using var dialog = new OpenFileDialog { Multiselect = true, Title = "Gönderilecek dosyaları seçin" };
        if (dialog.ShowDialog(viewer ?? (IWin32Window)this) != DialogResult.OK) return;
        foreach (var file in dialog.FileNames) if (!await SendFilePath(file, person.Id)) break;
    }

    private Task CancelFiles()
    {
        var current = peer;
        if (outgoing is { } send)
        {
            send.Lifetime.Cancel();
            if (current is not null) _ = SendInput(new("file-cancel", To: outgoingTo, TransferId: send.Id));
        }
        foreach (var (id, file) in incomingFiles)
        {
            file.Dispose();
            if (current is not null) _ = SendInput(new("file-cancel", To: hosting ? incomingFrom.GetValueOrDefault(id) : null, TransferId: id));
        }
        incomingFiles.Clear(); incomingFrom.Clear(); resumeUploads.Clear(); resumeDownloads.Clear();
        transferStatus.Text = "Dosya aktarımları iptal edildi.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// directory asks the receiver to save into that folder (a transfer window download it asked
    /// for); transferId reuses the id the receiver chose when it pulled the file.
    /// </summary>
    private async Task<bool> SendFilePath(string path, string recipient, string? directory = null, string? transferId = null)
    {
        if (!approved || peer is not { } current || session is not { } lifetime) return false;
        if (outgoing is not null) { transferStatus.Text = "Başka bir dosya gönderimi sürüyor."; return false; }
        var to = hosting ? recipient : null;
        var name = Path.GetFileName(path);
        using var transfer = outgoing = new Outgoing(transferId ?? Guid.NewGuid().ToString("N"), lifetime.Token) { Path = path };
        outgoingTo = to;
        var token = transfer.Lifetime.Token;
        async Task<Packet> Reply(int seconds) => await transfer.Replies.Reader.ReadAsync(token).AsTask().WaitAsync(TimeSpan.FromSeconds(seconds), token);
        try
        {
            var info = new FileInfo(path);
            transferStatus.Text = "Hazırlanıyor: " + name;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
            var hash = await Task.Run(() => Convert.ToHexString(SHA256.HashData(stream)), token);
            // UptimeSeconds carries the file's modification time in Unix seconds for the receiver's collision dialog.
            await current.Send(new("file-offer", Name: name, Action: "resume-v1", To: to, TransferId: transfer.Id, Size: info.Length, Hash: hash, Data: directory,
                UptimeSeconds: new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds()), token);
            var reply = await Reply(70);
            if (reply.Type == "file-skip") { transferWindow?.MarkSkipped(); transferStatus.Text = "Atlandı: " + name; return true; }
            if (reply.Type != "file-accept") throw new IOException(reply.Data ?? "Karşı taraf dosyayı kabul etmedi.");
            var position = reply.Offset;
            if (position < 0 || position > info.Length) throw new IOException("Geçersiz kaldığı yer bilgisi.");
            if (position > 0)
            {
                // A checkpoint counts only if it holds exactly this file's first bytes.
                using var prefix = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                stream.Position = 0;
                var head = new byte[65536];
                for (long left = position; left > 0;)
                {
                    var read = await stream.ReadAsync(head, 0, (int)Math.Min(head.Length, left), token);
                    if (read <= 0) throw new IOException("Dosya okunurken değişti.");
                    prefix.AppendData(head, 0, read); left -= read;
                }
                if (reply.Hash != Convert.ToHexString(prefix.GetHashAndReset())) throw new IOException("Yarım kalan dosya bu dosyayla eşleşmiyor.");
            }
            stream.Position = position;
            var buffer = new byte[24 * 1024];
            while (position < info.Length)
            {
                var count = await stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, info.Length - position), token);
                if (count <= 0) throw new IOException("Dosya okunurken değişti.");
                await current.Send(new("file-chunk", To: to, TransferId: transfer.Id, Offset: position, Data: Convert.ToBase64String(buffer, 0, count)), token);
                position += count;
                var ack = await Reply(30);
                if (ack.Type != "file-ack" || ack.Offset != position) throw new IOException(ack.Data ?? "Dosya parçası onaylanmadı.");
                transferWindow?.Progress(path, position, info.Length);
                transferStatus.Text = $"Gönderiliyor: {name} · %{(info.Length == 0 ? 100 : 100 * position / info.Length)}";
            }
            await current.Send(new("file-end", To: to, TransferId: transfer.Id), token);
            var done = await Reply(30);
            if (done.Type != "file-complete") throw new IOException(done.Data ?? "Karşı taraf dosyayı doğrulayamadı.");
            transferStatus.Text = "Gönderildi: " + name;
            resumeUploads.Remove(path);
            (hosting ? hostChat : viewer?.Chat)?.Notice(recipient, "Gönderildi: " + name, false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException or TimeoutException or WebSocketException or ChannelClosedException or ArgumentException or NotSupportedException)
        {
            transferStatus.Text = $"Gönderilemedi: {name} · {ex.Message}";
            // An upload cut by a lost connection goes out again once the viewer is back.
            if (!hosting && !ReferenceEquals(session, lifetime) && File.Exists(path) && !resumeUploads.Contains(path)) resumeUploads.Add(path);
            return false;
        }
        finally { if (ReferenceEquals(outgoing, transfer)) { outgoing = null; outgoingTo = null; } }
    }

    /// <summary>
    /// File and folder traffic for both sides. On the host only viewers with the control permission
    /// may read or write files.
    /// </summary>
    private async Task Transfers(Packet p, Peer current, CancellationTokenSource lifetime)
    {
        if (p.TransferId is { } id && outgoing is { } send && send.Id == id && p.Type is "file-accept" or "file-ack" or "file-complete" or "file-reject" or "file-skip" or "file-cancel")
        { send.Replies.Writer.TryWrite(p); return; }
        if (p.Type == "browser-result") { await HandleBrowser(p); return; }
        if (hosting && (p.Id is null || !permissions.TryGetValue(p.Id, out var control) || !control && !Requested(p))) return;
        var from = hosting ? p.Id! : "host";
        var to = hosting ? from : null;
        switch (p.Type)
        {
            // Not awaited: a download runs through the replies this loop still has to read.
            case "browser-list" or "browser-download": _ = HandleBrowser(p); break;
            case "transfer-request": await ListFor(p, to, current, lifetime); break;
            // The transfer window puts the folder in Action and the file in TransferId.
            case "receiver-directory" when p.TransferId is not null && p.Action is not null: _ = SendToDirectory(p.TransferId, p.Action, from, current); break;
            case "receiver-save" when p.TransferId is not null: await PullFile(p, from, current, lifetime); break;
            case "file-offer" when p.TransferId is not null && p.Hash is not null: await Offered(p, from, current, lifetime); break;
            case "file-chunk" or "file-end" when p.TransferId is not null && incomingFiles.TryGetValue(p.TransferId, out var file) && incomingFrom[p.TransferId] == from:
                await Receive(p, file, from, current, lifetime); break;
            case "file-cancel" when p.TransferId is not null && incomingFiles.Remove(p.TransferId, out var cancelled):
                incomingFrom.Remove(p.TransferId); cancelled.Interrupt(); break;
        }
    }

    /// <summary>
    /// Transfers the host asked for in its own transfer window need no control permission.
    /// </summary>
    private bool Requested(Packet p) => p.Type switch
    {
        "browser-download" => p.Action == PanelTransfer && p.Name is not null && browserReplies.TryGetValue(p.Name, out var upload) && upload.Id == "receiver",
        "file-offer" => p.TransferId is not null && browserReplies.TryGetValue(p.TransferId, out var download) && download.Id == "receiver-directory",
        "file-chunk" or "file-end" or "file-cancel" => p.TransferId is not null && incomingFiles.ContainsKey(p.TransferId),
        _ => false
    };

    /// <summary>
    /// Lists a folder for the other side's transfer window; its TransferId is the folder.
    /// </summary>
    private static async Task ListFor(Packet p, string? to, Peer current, CancellationTokenSource lifetime)
    {
        Packet reply;
        try { reply = new("browser-result", "transfer", To: to, TransferId: p.TransferId, Entries: await Task.Run(() => ListFiles(p.TransferId), lifetime.Token)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        { reply = new("browser-result", "transfer", Name: ex.Message, Action: "error", To: to, TransferId: p.TransferId); }
        await current.Send(reply, lifetime.Token);
    }

    /// <summary>
    /// Sends one of this computer's files into the folder the other side chose, then reports.
    /// </summary>
    private async Task SendToDirectory(string path, string directory, string from, Peer current)
    {
        var ok = await SendFilePath(path, from, directory, path);
        try { await current.Send(new("browser-result", "receiver-directory", Name: transferStatus.Text, Action: ok ? "ok" : "error", To: hosting ? from : null, TransferId: path)); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or WebSocketException or ObjectDisposedException) { }
    }

    /// <summary>
    /// The other side wants to put a file into one of this computer's folders: this side asks for
    /// the file and answers once it has arrived.
    /// </summary>
    private async Task PullFile(Packet p, string from, Peer current, CancellationTokenSource lifetime)
    {
        var to = hosting ? from : null;
        try
        {
            var directory = ExistingDirectory(p.Action ?? "");
            var id = Guid.NewGuid().ToString("N");
            panelTargets[id] = (directory, p.TransferId!, from);
            downloadSources[id] = p.TransferId!;
            await current.Send(new("browser-download", hosting ? "host" : null, Name: p.TransferId, Action: PanelTransfer, To: to, TransferId: id), lifetime.Token);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException or UnauthorizedAccessException)
        { await current.Send(new("browser-result", "receiver", Name: ex.Message, Action: "error", To: to, TransferId: p.TransferId), lifetime.Token); }
    }

    private async Task PanelDone(string transferId, bool ok, string message, Peer current)
    {
        if (!panelTargets.Remove(transferId, out var panel)) return;
        downloadSources.Remove(transferId);
        await current.Send(new("browser-result", "receiver", Name: message, Action: ok ? "ok" : "error", To: hosting ? panel.From : null, TransferId: panel.Key));
    }

    /// <summary>
    /// Files land in the download folder, resumable when offered so, unless this side asked for
    /// them into a folder of its choice; there an existing name asks the user first.
    /// </summary>
    private async Task Offered(Packet p, string from, Peer current, CancellationTokenSource lifetime)
    {
        var to = hosting ? from : null;
        var id = p.TransferId!;
        IncomingFile? file = null;
        try
        {
            string? directory = null;
            if (p.Data is not null)
            {
                // Only a folder this side asked for in its own transfer window is accepted.
                if (!browserReplies.TryGetValue(id, out var asked) || asked.Id != "receiver-directory") throw new IOException("İstenmeyen klasör aktarımı reddedildi.");
                directory = ExistingDirectory(p.Data);
            }
            else if (panelTargets.TryGetValue(id, out var panel)) directory = panel.Directory;
            if (directory is null)
                file = p.Action == "resume-v1" ? IncomingFile.ReceiveResumable(DownloadFolder.Current, p.Name ?? "dosya", p.Size, p.Hash!, null, lifetime.Token) : IncomingFile.ReceiveIn(DownloadFolder.Current, p.Name ?? "dosya", p.Size, p.Hash!);
            else if (Destination(directory, p) is { } chosen) file = chosen;
            else { await current.Send(new("file-skip", To: to, TransferId: id), lifetime.Token); await PanelDone(id, true, "Atlandı", current); return; }
            incomingFiles[id] = file; incomingFrom[id] = from;
            await current.Send(new("file-accept", To: to, TransferId: id, Offset: file.Received, Hash: file.Received > 0 ? file.PrefixHash : null), lifetime.Token);
            transferStatus.Text = "Alınıyor: " + Path.GetFileName(file.Destination);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            if (file is not null && incomingFiles.Remove(id)) incomingFrom.Remove(id);
            file?.Dispose();
            transferStatus.Text = "Dosya alınamadı: " + ex.Message;
            await current.Send(new("file-reject", To: to, TransferId: id, Data: ex.Message), lifetime.Token);
            await PanelDone(id, false, ex.Message, current);
        }
    }

    /// <summary>
    /// Null skips the file. A new name keeps both files; overwriting replaces the existing one
    /// only if it is unchanged when the transfer completes.
    /// </summary>
    private IncomingFile? Destination(string directory, Packet p)
    {
        var path = IncomingFile.SuggestedPath(directory, p.Name ?? "dosya");
        var existing = new FileInfo(path);
        if (!existing.Exists) return new IncomingFile(path, p.Size, p.Hash!);
        using var dialog = new FileCollisionDialog(path, existing.Length, existing.LastWriteTimeUtc, p.Size, p.UptimeSeconds);
        var choice = dialog.ShowDialog(transferWindow ?? viewer ?? (IWin32Window)this);
        if (choice is not (DialogResult.Abort or DialogResult.Retry)) return null;
        var file = IncomingFile.ReceiveIn(directory, p.Name ?? "dosya", p.Size, p.Hash!);
        if (choice == DialogResult.Retry) file.SelectDestination(path, existing.Length, existing.LastWriteTimeUtc);
        return file;
    }

    private async Task Receive(Packet p, IncomingFile file, string from, Peer current, CancellationTokenSource lifetime)
    {
        var to = hosting ? from : null;
        var id = p.TransferId!;
        try
        {
            if (p.Type == "file-chunk")
            {
                await file.Append(p.Offset, Convert.FromBase64String(p.Data ?? ""), lifetime.Token);
                await current.Send(new("file-ack", To: to, TransferId: id, Offset: file.Received), lifetime.Token);
                transferWindow?.Progress(file.Destination, file.Received, file.TotalSize);
                return;
            }
            await file.Commit(lifetime.Token);
            incomingFiles.Remove(id); incomingFrom.Remove(id); file.Dispose();
            await current.Send(new("file-complete", To: to, TransferId: id), lifetime.Token);
            var name = Path.GetFileName(file.Destination);
            transferStatus.Text = "Alındı: " + file.Destination;
            resumeDownloads.RemoveAll(x => string.Equals(Path.GetFileName(x), p.Name ?? name, StringComparison.OrdinalIgnoreCase));
            (hosting ? hostChat : viewer?.Chat)?.Notice(from, "Alındı: " + name, true);
            await PanelDone(id, true, "Alındı: " + name, current);
        }
        catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException)
        {
            incomingFiles.Remove(id); incomingFrom.Remove(id); file.Dispose();
            transferStatus.Text = "Dosya alınamadı: " + ex.Message;
            await current.Send(new("file-reject", To: to, TransferId: id, Data: ex.Message), lifetime.Token);
            await PanelDone(id, false, ex.Message, current);
        }
    }
}
