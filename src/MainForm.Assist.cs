/*
 * Handles support requests that arrive over the current peer once the session is approved. Each
 * assist packet is checked against the per-request permissions map, dispatched by its Action
 * string, and answered with an assist-result packet. The listed exception types become an error
 * reply. Describe builds session info off the UI thread, and SendSessionInfo sends it as JSON.
 * Timers poll the clipboard for watchers, flush pending end notes, retry an outgoing reconnection
 * and check for updates. recordingPeers drives the always-on-top recording notice, and
 * restartRequestPending admits one restart request at a time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;

namespace JaldaRio;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Keeps the notice in step with recordingPeers: an empty set closes and forgets it, an
    /// existing notice is left alone, and otherwise a new one is built in the top-left corner of
    /// the working area. Call it after every change to recordingPeers.
    /// </summary>
    private void RefreshRecordingNotice()
    {
        if (recordingPeers.Count == 0) { recordingNotice?.Close(); recordingNotice = null; return; }
        if (recordingNotice is not null) return;
        var f = new Form { Text="Heh Süper — EKRAN KAYDI AÇIK", Size=new Size(460,95), FormBorderStyle=FormBorderStyle.FixedToolWindow, TopMost=true, StartPosition=FormStartPosition.Manual, Location=new Point(SystemInformation.WorkingArea.Left+10, SystemInformation.WorkingArea.Top+10), BackColor=Color.DarkRed, ForeColor=Color.White, ShowInTaskbar=true, ControlBox=false };
        var label = new Label { Text="EKRAN KAYDI AÇIK\nDestek personeli bu oturumu kaydediyor.", Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleCenter };
        var stop = new Button { Text="Kaydı durdur", Dock=DockStyle.Bottom, Height=26, ForeColor=Color.Black };
        // Sends recording-stop with Data local-stop for every recording id, reading peer afresh on
        // each pass because it may be replaced during an await. The set is then cleared and the
        // notice refreshed even if a send fails, which closes the notice.
        stop.Click += async (_,_) => { try { foreach (var id in recordingPeers.ToArray()) { var current = peer; if (current is not null) await current.Send(new("assist-result", Action:"recording-stop", Id:id, Data:"local-stop")); } } catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or WebSocketException) { } finally { recordingPeers.Clear(); RefreshRecordingNotice(); } };
        f.Controls.Add(label); f.Controls.Add(stop); recordingNotice = f; f.Show();
    }
    /// <summary>
    /// An id of "all" maps to the virtual screen spanning every monitor, and a device name picks
    /// that screen. An unknown name falls back to the primary screen instead of failing.
    /// </summary>
    internal static Rectangle MonitorBounds(string id)
    {
        if (id == "all") return SystemInformation.VirtualScreen;
        return Screen.AllScreens.FirstOrDefault(s => s.DeviceName == id)?.Bounds ?? Screen.PrimaryScreen!.Bounds;
    }
    private static SessionDescription Describe(bool persistent, bool restart, bool restartOnce)
    {
        // Labels use the one-based position in AllScreens, so the second screen is numbered 2, and
        // the primary screen is marked.
        var monitors = Screen.AllScreens.Select((s, i) => new MonitorDescription(s.DeviceName, $"Ekran {i + 1}{(s.Primary ? " (ana)" : "")}", s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height)).ToList();
        // The extra "all" entry goes last so that MonitorBounds can resolve it to the virtual
        // screen.
        var virt = SystemInformation.VirtualScreen; monitors.Add(new("all", "Tüm ekranlar", virt.X, virt.Y, virt.Width, virt.Height));
        var cpu = "Bilinmiyor";
        // If the key or value is missing, or access is denied, the placeholder CPU text stays.
        try { using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"); cpu = key?.GetValue("ProcessorNameString") as string ?? cpu; } catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException) { }
        // Length must hold the struct size before GlobalMemoryStatusEx fills the struct.
        var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() }; GlobalMemoryStatusEx(ref memory);
        // Drives that are not ready are skipped. A drive that throws while being read is left out
        // rather than failing the whole description.
        var disks = new List<DiskDescription>(); foreach (var drive in DriveInfo.GetDrives()) { try { if (drive.IsReady) disks.Add(new(drive.Name, drive.TotalSize, drive.AvailableFreeSpace)); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        // Tags are separated by semicolons. The end-note and clipboard-changes tags appear only
        // when EndSessionNote.CanShow, the same check that gates clipboard requests in
        // HandleAssist.
        var features="tasks-v1;recording-v1;sas-v1"+(EndSessionNote.CanShow ? ";" + EndSessionNote.Capability + ";" + SessionClipboard.Capability : "");
        return new(monitors.ToArray(), new(Environment.MachineName, RuntimeInformation.OSDescription, cpu, (long)memory.TotalPhysical, disks.ToArray()), persistent, restart, Program.ServiceAgent, ServiceAgentHost.IsAdmin, features, null, restartOnce);
    }
    private void SetupSessionFeatures(bool layoutCheck)
    {
        if (!layoutCheck)
        {
            // The first update check waits two seconds after the form is shown and is skipped if
            // the form was disposed in the meantime.
            Shown += async (_,_) => { await Task.Delay(2000); if (!IsDisposed) await UpdateUi.Check(this, server.Text, "client", Program.ExitForUpdate, ServerTrust.Validate, true, Program.ServiceAgent); };
            var updates = new System.Windows.Forms.Timer { Interval = (int)TimeSpan.FromHours(6).TotalMilliseconds };
            // After that a check runs every six hours, but only while no session is approved.
            updates.Tick += async (_,_) => { if (!approved) await UpdateUi.Check(this, server.Text, "client", Program.ExitForUpdate, ServerTrust.Validate, true, Program.ServiceAgent); };
            updates.Start(); FormClosed += (_,_) => updates.Dispose();
        }
        clipboardTimer.Tick += async (_,_) =>
        {
            try
            {
                // hostClipboardSequence is passed by ref once a tick, so every watcher sees the same
                // change; HandleAssist also sets it after writing the clipboard and when a watcher
                // registers, so a text written from a viewer is not sent back.
                var changed = clipboardWatchers.Count > 0 && SessionClipboard.SequenceChanged(ref hostClipboardSequence); var text = changed ? SessionClipboard.ReadText() : null;
                // Walks a snapshot because entries are removed or rewritten inside the loop.
                foreach (var watcher in clipboardWatchers.ToArray())
                {
                    var id = watcher.Key; var sent = watcher.Value; var incoming = peer;
                    // A watcher is dropped once there is no peer or no session.
                    if (incoming == null || session == null) { clipboardWatchers.Remove(id); continue; }
                    // A watcher stored as false has the changed text (1 to 7000 characters) sent
                    // once as "clipboard" and is then marked true. A watcher stored as true gets
                    // each changed text as "clipboard-change".
                    if (changed)
                    { if (text is { Length: > 0 and <= SessionClipboard.MaximumTextLength }) await incoming.Send(new("assist-result", Action: sent ? "clipboard-change" : "clipboard", Id:id, Data:text)); clipboardWatchers[id] = true; }
                }
                // Each end note is claimed on this tick and sent only if a peer exists at that
                // moment.
                foreach (var item in EndSessionNote.ClaimPending()) { var incoming = peer; if (incoming is not null) await incoming.Send(new("assist-result", Action: "end-note", Id: item.id, Data: item.digest)); }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or WebSocketException) { }
        };
        clipboardTimer.Start();
        // Acts only while reconnecting and outside a session. Once Environment.TickCount64 passes
        // reconnectUntil, the timer stops and the wait is reported as over. Otherwise the saved
        // device id, password and server are copied into the form fields before Start.
        retryOutgoing.Tick += async (_,_) => { if (!reconnecting || session != null) return; if (Environment.TickCount64 > reconnectUntil) { reconnecting = false; retryOutgoing.Stop(); status.Text = "Yeniden bağlantı bekleme süresi doldu."; return; } if (reconnectConnection is { } c) { target.Text = c.DeviceId; password.Text = c.Password; server.Text = c.Server; await Start(false, false); } };
        // Both timers are disposed when the form closes.
        FormClosed += (_,_) => { clipboardTimer.Dispose(); retryOutgoing.Dispose(); };
    }
    internal void ExitForUpdate()
    {
        // Sets exiting before calling Close, the same order the elevate request uses.
        exiting = true;
        Close();
    }
    /// <summary>
    /// Runs Describe on a worker thread because it reads the registry and every drive. persistent
    /// needs a saved device; restart also needs the service agent or startup launch; restartOnce
    /// asks RestartContinuation about the device or transient identity. Without a peer nothing is
    /// sent, and send failures are swallowed.
    /// </summary>
    private async Task SendSessionInfo(string id)
    {
        if (peer is not { } current) return;
        try
        {
            var info = await Task.Run(() => Describe(device is not null, device is not null && (Program.ServiceAgent || DeviceSettings.StartupEnabled), RestartContinuation.CanSchedule(device ?? transientIdentity)));
            await current.Send(new("session-info", Id: id, Data: JsonSerializer.Serialize(info)));
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or WebSocketException or System.Security.SecurityException) { }
    }
    private async Task HandleAssist(Packet p)
    {
        // A request needs approval, an id, a peer and an entry in permissions. The entry's value
        // then gates the actions that change the machine, while port-status, probe, process-list
        // and recording requests need only the entry.
        if (!approved || p.Id is null || peer is not { } current || !permissions.ContainsKey(p.Id)) return;
        try
        {
            if (p.Action == "port-status")
            {
                var props = IPGlobalProperties.GetIPGlobalProperties();
                var tcp = props.GetActiveTcpListeners();
                var udp = props.GetActiveUdpListeners();
                // Only this fixed port list is reported, one line per port in this order.
                int[] services = [3050, 3055, 3056, 4500, 4501, 4605, 8888, 1433, 1434];
                var rows = services.Select(port =>
                {
                    string names(IPEndPoint[] listeners) => string.Join(", ", listeners.Where(e => e.Port == port)
                        .Select(e => $"{e.Address}{(e.Address.ToString() is "0.0.0.0" or "::" ? " (tüm adaptörler)" : "")}")
                        .Distinct());
                    var t = names(tcp); var u = names(udp);
                    return $"{port}     TCP {(t.Length == 0 ? "—" : t)}     UDP {(u.Length == 0 ? "—" : u)}";
                });
                await current.Send(new("assist-result", Action: "port-status", Id: p.Id, Data: string.Join(Environment.NewLine, rows)));
                return;
            }
            // The probe reply echoes Offset back unchanged.
            if (p.Action == "probe") { await current.Send(new("assist-result", Action: "probe", Id: p.Id, Offset: p.Offset)); return; }
            if (p.Action == "persist-access" && permissions[p.Id]) { EnableSavedAccess(p.Id); return; }
            if (p.Action == "process-list")
            {
                // The offset is clamped to 0..100, so -5 reads as 0 and 500 as 100.
                var page = await Task.Run(() => processCatalog.Read((int)Math.Clamp(p.Offset, 0, 100)));
                await current.Send(new("assist-result", Action: "process-list", Id: p.Id, Data: JsonSerializer.Serialize(page)));
                return;
            }
            if (p.Action == "process-stop" && permissions[p.Id])
            {
                // Missing or empty Data makes Deserialize throw JsonException, and a JSON null
                // throws IOException; both become an error reply. After the stop, page 0 is sent
                // back so the list shows the result.
                var request = JsonSerializer.Deserialize<ProcessStopRequest>(p.Data ?? "") ?? throw new IOException("Geçersiz işlem.");
                await Task.Run(() => RemoteProcessCatalog.Stop(request));
                await current.Send(new("assist-result", Action: "process-list", Id: p.Id, Data: JsonSerializer.Serialize(processCatalog.Read(0))));
                return;
            }
            // recordingPeers is a set, so a repeated start adds nothing new; a stop for an unknown
            // id still replies accepted.
            if (p.Action == "recording-start") { recordingPeers.Add(p.Id); RefreshRecordingNotice(); await current.Send(new Packet("assist-result", Action: p.Action, Id: p.Id, Data: "accepted")); return; }
            if (p.Action == "recording-stop") { recordingPeers.Remove(p.Id); RefreshRecordingNotice(); await current.Send(new Packet("assist-result", Action: p.Action, Id: p.Id, Data: "accepted")); return; }
            if (p.Action == "sas" && permissions[p.Id])
            {
                // Ctrl+Alt+Del is forwarded only when running as the service agent; otherwise the
                // thrown message becomes the error reply.
                if (!Program.ServiceAgent) throw new IOException("Ctrl+Alt+Del için Windows servisini kurun.");
                await ServiceAgentHost.RequestSas();
                await current.Send(new("assist-result", Action: "notice", Id: p.Id, Data: "Ctrl+Alt+Del isteği Windows servisine iletildi."));
                return;
            }
            if (p.Action == "elevate" && permissions[p.Id])
            {
                // Elevation needs a non-service process and a saved device identity. The
                // acceptance is sent before the service install runs, and afterwards startup
                // launch is turned off and the form exits.
                if (Program.ServiceAgent) throw new IOException("Servis zaten yönetici yetkisiyle çalışıyor.");
                if (device is null) throw new IOException("Yönetici/servis moduna geçmek için müşteride önce sabit erişimi açın.");
                await current.Send(new("assist-result", Action: "elevate", Id: p.Id, Data: "accepted"));
                await Task.Run(() => ServiceAgentHost.Elevated("--install-service"));
                DeviceSettings.SetStartup(false);
                exiting = true;
                Close();
                return;
            }
            if (p.Action is "clipboard-set" or "clipboard-get" or "clipboard-watch")
            {
                // A watch request first clears this id's earlier watcher, so a denied request or
                // an unknown mode leaves the id unwatched.
                if (p.Action == "clipboard-watch") clipboardWatchers.Remove(p.Id);
                if (!permissions[p.Id] || !EndSessionNote.CanShow) return;
                switch (p.Action)
                {
                    // Only text of 1 to 7000 characters is written, and the new sequence number
                    // then becomes hostClipboardSequence.
                    case "clipboard-set": if (p.Data is { Length: > 0 and <= SessionClipboard.MaximumTextLength }) { System.Windows.Forms.Clipboard.SetText(p.Data); hostClipboardSequence = SessionClipboard.GetClipboardSequenceNumber(); } break;
                    case "clipboard-watch" or "clipboard-get":
                        if (p.Action == "clipboard-watch")
                        {
                            // Mode "on" stores false and falls through to send the current text
                            // now. Mode "changes" stores true and sends nothing now. Any other
                            // value stores nothing.
                            if (p.Data is not ("changes" or "on")) break;
                            hostClipboardSequence = SessionClipboard.GetClipboardSequenceNumber(); clipboardWatchers[p.Id] = p.Data == "changes";
                            if (p.Data == "changes") break;
                        }
                        string? text = SessionClipboard.ReadText();
                        if (text is { Length: > 0 and <= SessionClipboard.MaximumTextLength }) await current.Send(new("assist-result", Action: "clipboard", Id: p.Id, Data: text));
                        break;
                }
                return;
            }
            // Restart is checked last; any other action string gets no reply.
            if (p.Action == "restart" && permissions[p.Id]) await RestartForSupport(current, p.Id);
        }
        catch (Exception ex) when (ex is IOException or ExternalException or InvalidOperationException or UnauthorizedAccessException or JsonException or ArgumentException or OperationCanceledException or System.Security.SecurityException)
        { try { await current.Send(new("assist-result", Action: "error", Id: p.Id, Data: ex.Message)); } catch { } }
    }
    /// <summary>
    /// When the agent comes back by itself (a saved device plus the service or startup launch),
    /// shutdown gets a 10 second delay. Otherwise the user must approve, a one-time continuation is
    /// scheduled, and shutdown runs with no delay.
    /// </summary>
    private async Task RestartForSupport(Peer current, string requestId)
    {
        if (restartRequestPending) throw new IOException("Yeniden başlatma isteği zaten bekliyor.");
        restartRequestPending = true;
        Guid? ticket = null; var scheduled = false;
        try
        {
            var configured = device is not null && (Program.ServiceAgent || DeviceSettings.StartupEnabled);
            if (!configured)
            {
                var identity = device ?? transientIdentity;
                if (identity is null || !RestartContinuation.CanSchedule(identity))
                    throw new IOException("Bu Windows oturumunda tek seferlik yeniden bağlantı kullanılamıyor.");
                if (ShowRestartApproval("Destek personeli bilgisayarı yeniden başlatmak istiyor. Açık çalışmalarınızı kaydedin. Windows’a yeniden giriş yaptığınızda Heh Süper bir defa açılacak ve geri gelen destek bağlantısı için onay isteyecek. Devam edilsin mi?", "Yeniden başlat ve bağlan") != DialogResult.Yes)
                { await current.Send(new("assist-result", Action: "notice", Id: requestId, Data: "Bilgisayardaki kullanıcı yeniden başlatmayı reddetti.")); return; }
                // The approval dialog blocks while the connection may change. If the peer was
                // replaced or the permission withdrawn meanwhile, the request ends silently.
                if (!ReferenceEquals(peer, current) || !permissions.GetValueOrDefault(requestId)) return;
                ticket = RestartContinuation.Schedule(identity);
            }
            await current.Send(new("assist-result", Action: "restart", Id: requestId, Data: "accepted"));
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe")) { UseShellExecute=false, CreateNoWindow=true };
            // ArgumentList passes the comment, which contains spaces, as one argument.
            foreach (var argument in new[] { "/r", "/t", configured?"10":"0", "/c", "Heh Süper destek oturumu" }) startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo) ?? throw new IOException("Windows yeniden başlatmayı kabul etmedi.");
            await process.WaitForExitAsync();
            // A nonzero exit code means Windows refused; the finally block then cancels any
            // scheduled continuation.
            if (process.ExitCode != 0) throw new IOException("Windows yeniden başlatmayı kabul etmedi.");
            scheduled = true; _ = ClearRestartIfStillRunning(ticket);
        }
        finally { if (!scheduled && ticket is { } pending) RestartContinuation.Cancel(pending); restartRequestPending = scheduled; }
    }
    /// <summary>
    /// If this process is still running a minute after shutdown accepted the request, the
    /// continuation ticket is cancelled and a new restart request is allowed.
    /// </summary>
    private async Task ClearRestartIfStillRunning(Guid? ticket)
    {
        await Task.Delay(TimeSpan.FromMinutes(1));
        if (ticket is { } pending) RestartContinuation.Cancel(pending);
        restartRequestPending = false;
    }
    private DialogResult ShowRestartApproval(string message, string title)
    {
        // The form is shown, restored and activated so the question is in front of the user. No is
        // the default button, so pressing Enter declines.
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        return MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
    }
    private async Task ResumePending()
    {
        // Waits briefly first. An upload leaves the queue when its file is gone or SendFilePath
        // reports success, and otherwise stays for a later attempt. Queued downloads are requested
        // again with fresh ids and stay in resumeDownloads.
        await Task.Delay(500);
        foreach (var path in resumeUploads.ToArray())
        {
            if (!File.Exists(path) || await SendFilePath(path, "host")) resumeUploads.Remove(path);
        }
        foreach (var browserPath in resumeDownloads.ToArray())
        {
            await SendInput(new Packet("browser-download", Name: browserPath, TransferId: Guid.NewGuid().ToString("N")));
        }
    }

    private sealed record Person(string Id, string Name)
    {
        /// <summary>
        /// Anything that displays the object as text shows only the name.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// Holds one outgoing transfer. Lifetime is linked to the caller's token, so cancelling either
    /// one ends it, and Replies is an unbounded channel for packets addressed to this transfer.
    /// </summary>
    private sealed class Outgoing : IDisposable
    {
        public Outgoing(string id, CancellationToken token)
        {
            Id = id;
            Lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
            Replies = Channel.CreateUnbounded<Packet>();
        }
        public string Id { get; }
        public string Path { get; init; } = "";
        public CancellationTokenSource Lifetime { get; }
        public Channel<Packet> Replies { get; }
        public void Dispose()
        {
            // Cancels before disposing so that anything waiting on Lifetime's token sees the
            // cancellation first.
            Lifetime.Cancel();
            Lifetime.Dispose();
        }
    }

    private sealed partial record ViewSettings(string Monitor = "", string Quality = "balanced");
}
