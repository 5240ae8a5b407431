/*
 * Builds the persistent-access controls, tray menu, reconnect timer and close handling, and serves
 * the remote file browser. Enabling access works one of two ways. While hosting with a transient
 * identity, it asks the peer with an "enable-persistent" packet, and CompletePersistentEnable
 * later saves the identity. Otherwise it takes a per-user mutex and restarts the session with a
 * one-off enrollment password. EnableSavedAccess runs remote enable requests one at a time through
 * persistenceRequestBusy and the persistenceEnabled completion source. File transfers register a
 * waiter in browserReplies keyed by transfer id; HandleBrowser completes it on "browser-result",
 * and CleanupBrowser cancels whatever is left.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace JaldaRio;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// In support-only mode the panel and status label are never added and enabling is disabled,
    /// but all handlers are still wired. layoutCheck skips restoring the saved identity.
    /// </summary>
    private void SetupPersistentAccess(FlowLayoutPanel options, bool supportOnly, bool agent, bool layoutCheck)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, MaximumSize = new(460, 0), Margin = new(0, 8, 0, 0) };
        panel.Controls.Add(enableAccess);
        panel.Controls.Add(revokeAccess);
        panel.Controls.Add(startup);
        var install = new Button { Text = "Windows servisini kur", Width = 200, Height = 34 };
        var remove = new Button { Text = "Windows servisini kaldır", Width = 200, Height = 34 };
        panel.Controls.Add(install);
        panel.Controls.Add(remove);
        install.Click += async (_, _) =>
        {
            // Installing the service needs an identity, either the saved device or a service
            // identity.
            if (device is null && serviceIdentity is null) { MessageBox.Show(AccessDialogOwner, "Önce sabit erişimi açın."); return; }
            if (MessageBox.Show(AccessDialogOwner, "Bu bilgisayarda yönetici izniyle Windows servisi kurulacak. Windows oturumu açılmadan da sabit erişim sağlanır. Devam edilsin mi?", "Servis kurulumu", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try
            {
                // The elevated call runs on the thread pool so the UI stays responsive. On
                // success, per-user startup is switched off and exiting is set, so FormClosing
                // skips the choice dialog and this instance closes.
                await Task.Run(() => ServiceAgentHost.Elevated("--install-service"));
                DeviceSettings.SetStartup(false);
                exiting = true;
                Close();
            }
            catch (Exception ex) { MessageBox.Show(AccessDialogOwner, ex.Message); }
        };
        remove.Click += async (_, _) =>
        {
            if (MessageBox.Show(AccessDialogOwner, "Sabit erişim Windows servisi kaldırılsın mı?", "Servisi kaldır", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try
            {
                // Removing the service leaves this window open and only updates the status text.
                await Task.Run(() => ServiceAgentHost.Elevated("--remove-service"));
                accessStatus.Text = "Servis kaldırıldı. Normal sabit erişim için uygulamayı yeniden açın.";
            }
            catch (Exception ex) { MessageBox.Show(AccessDialogOwner, ex.Message); }
        };
        accessStatus.MaximumSize = new(450, 0);
        if (!supportOnly) { options.Controls.Add(panel); options.Controls.Add(accessStatus); }
        enableAccess.Enabled = !supportOnly;
        enableAccess.Click += async (_, _) => await EnablePersistent();
        revokeAccess.Click += async (_, _) => await RevokePersistent();
        startup.CheckedChanged += (_, _) => {
            // A non-null startup.Tag marks a change made by code; CompletePersistentEnable sets it
            // around its own Checked assignment so startup is not written twice. Changes are also
            // ignored while no device identity exists.
            if (device is null || startup.Tag is not null) return;
            try { DeviceSettings.SetStartup(startup.Checked); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException) { MessageBox.Show(AccessDialogOwner, "Otomatik başlatma kaydedilemedi: " + exception.Message); }
        };
        tray.Icon = Icon;
        tray.Text = "Heh Süper • Uzak Masaüstü";
        var menu = new ContextMenuStrip();
        // Menu indices are 0 open, 1 pause, 2 revoke, 3 exit, 4 resume; index 4 is the same
        // "Erişimi sürdür" item added last below.
        menu.Items.Add("Uygulamayı aç", null, (_, _) => { if (Program.ServiceAgent) { OpenServiceChat(); } else { Show(); WindowState = FormWindowState.Normal; Activate(); } });
        menu.Items.Add("Erişimi duraklat", null, (_, _) => End(true));
        menu.Items.Add("Sürekli erişimi kaldır", null, async (_, _) => await RevokePersistent());
        menu.Items.Add("Tamamen çık", null, (_, _) => { exiting = true; Close(); });
        // Resuming clears paused but restarts only when a saved device exists and no session is
        // running.
        menu.Items.Add("Erişimi sürdür", null, async (_, _) => { paused = false; if (device is not null && session is null) await Start(true, false); });
        // Index 3 must go first: removing 2 first would shift exit down to index 2 and leave it in
        // the menu. A service agent keeps open, pause and resume.
        if (Program.ServiceAgent) { menu.Items.RemoveAt(3); menu.Items.RemoveAt(2); }
        tray.ContextMenuStrip = menu;
        // Minimizing hides the window to the tray, except in support-only or service-agent mode or
        // while minimized for screen sharing.
        Resize += (_, _) => { if (!supportOnly && !Program.ServiceAgent && !minimizedForSharing && WindowState == FormWindowState.Minimized) { tray.Visible = true; Hide(); } };
        tray.DoubleClick += (_, _) => { if (Program.ServiceAgent) { OpenServiceChat(); } else { Show(); WindowState = FormWindowState.Normal; Activate(); } };
        // The timer retries Start whenever an identity exists, access is not paused and no session
        // is active.
        reconnect.Tick += async (_, _) => { if ((device is not null || transientIdentity is not null) && !paused && session is null) await Start(true, false); };
        FormClosing += (_, e) =>
        {
            // The choice dialog appears only when a user closes the main interactive window. Every
            // other close, including after exiting was set, ends the session and lets the form
            // close.
            if (!supportOnly && !Program.ServiceAgent && !layoutCheck && !Program.CheckMode && !exiting && e.CloseReason == CloseReason.UserClosing)
            {
                using var dialog = new Form { Text = "Heh Süper", StartPosition = FormStartPosition.CenterParent, ClientSize = new(300, 160), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new(12), FlowDirection = FlowDirection.TopDown };
                dialog.Controls.Add(buttons);
                // Each button's DialogResult closes the dialog. The sign-out button is enabled
                // only when Program.Authenticated is true.
                foreach (var (name, result) in new[] { ("Simge durumuna küçült", DialogResult.Yes), ("Personel çıkışı yap", DialogResult.No), ("Tamamen kapat", DialogResult.OK) })
                    buttons.Controls.Add(new Button { Text = name, DialogResult = result, Width = 266, Height = 38, Enabled = result != DialogResult.No || Program.Authenticated });
                var decision = dialog.ShowDialog(this);
                // For a full close the current close is still cancelled. ExitForUpdate is posted
                // with BeginInvoke, so it runs after this handler returns.
                if (decision == DialogResult.OK)
                {
                    exiting = true;
                    End(true);
                    e.Cancel = true;
                    BeginInvoke(() => { _ = Program.ExitForUpdate(); });
                    return;
                }
                // Every other outcome keeps the window open, including dismissing the dialog.
                // Minimize leads to the Resize handler and the tray; the staff button signs out.
                e.Cancel = true;
                if (decision == DialogResult.Yes) WindowState = FormWindowState.Minimized;
                else if (decision == DialogResult.No) _ = Program.SignOut();
            }
            else { exiting = true; End(true); }
        };
        // The mutex was acquired in EnablePersistent and is released only here.
        FormClosed += (_, _) => { tray.Dispose(); reconnect.Dispose(); if (agentMutex is not null) { agentMutex.ReleaseMutex(); agentMutex.Dispose(); } };
        if (supportOnly) { accessStatus.Text = "Ayrı müşteri bağlantısı • diğer pencereler bağımsız çalışır"; return; }
        if (layoutCheck) return;
        RestoreDeviceIdentity();
    }

    private async Task EnablePersistent()
    {
        // An existing device identity means persistent access is already on.
        if (device is not null) return;
        if (MessageBox.Show(AccessDialogOwner, "Bu bilgisayarda sürekli uzaktan erişimi açmak istiyor musunuz?\n\nSabit ID ve parolayı bilen kişiler daha sonra yeniden onay istemeden ekranınızı görebilir" + (allowControl.Checked ? " ve fare/klavyeyi kullanabilir" : "") + ". Windows oturumu açık olmalıdır. Windows ile otomatik başlatma açılır; ayarlardan kapatabilirsiniz. Dosyalar İndirilenler / EvroNix klasörüne otomatik kaydedilir.\n\nPencereyi kapatınca uygulama görünür tepsi simgesiyle çalışmaya devam eder. Erişimi duraklatabilir veya tamamen kaldırabilirsiniz.",
            "Bir defalık sürekli erişim izni", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        { persistenceEnabled?.TrySetResult(false); return; }
        var selected = transientIdentity;
        // When hosting with a transient identity, the peer is asked to make it persistent. ??=
        // keeps the completion source EnableSavedAccess may already have created. The result
        // arrives later through CompletePersistentEnable.
        if (selected is not null && peer is { } host && hosting)
        {
            persistenceEnabled ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
            // The last argument is uptime in whole seconds; 125400 ms, for example, becomes 125.
            await host.Send(new("enable-persistent", Token: selected.Token, UptimeSeconds: Environment.TickCount64 / 1000));
            return;
        }
        if (agentMutex is null)
        {
            // A per-user named mutex in the Local namespace allows one agent per user session. If
            // it already exists, the handle is dropped and enabling stops, declining a waiting
            // request.
            agentMutex = new Mutex(true, "Local\\EvroNixRemoteAgent-" + Environment.UserName, out var created);
            if (!created) { agentMutex.Dispose(); agentMutex = null; persistenceEnabled?.TrySetResult(false); MessageBox.Show(AccessDialogOwner, "Sürekli erişim ajanı zaten çalışıyor."); return; }
        }
        // The current session ends before restarting. The password is zero-padded to four digits
        // (7 becomes "0007", range 0000–9999) and exists only for the duration of Start.
        End(false);
        enrollmentPassword = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
        paused = false;
        await Start(true, false);
        enrollmentPassword = null;
    }

    private async Task RevokePersistent()
    {
        if (device is null) return;
        if (MessageBox.Show(AccessDialogOwner, "Sürekli erişim kaldırılsın mı? Açık bağlantılar kapanır ve bu bilgisayar artık otomatik bağlantı kabul etmez.", "Erişimi kaldır", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // Pausing and stopping the timer first keep the reconnect tick from starting a new session
        // during revocation.
        paused = true;
        reconnect.Stop();
        try
        {
            // Telling the peer is best effort. Send failures are swallowed, and FinishRevoke and
            // End(true) always run.
            if (peer is not null && hosting) await peer.Send(new("revoke"), session!.Token);
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or System.Net.WebSockets.WebSocketException) { }
        finally { try { FinishRevoke(); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException) { accessStatus.Text = "Erişim duraklatıldı; yerel izin kaydı kaldırılamadı: " + exception.Message; } End(true); }
    }

    /// <summary>
    /// Runs when the peer confirms persistence and does nothing without a transient identity. A
    /// DeviceKey from the packet replaces the old one; a null packet key keeps the existing one.
    /// Control follows the box the consent question named, as it does for an enrollment.
    /// </summary>
    private void CompletePersistentEnable(Packet packet)
    {
        if (transientIdentity is not { } identity) return;
        device = identity with { PersistentAccess = true, AllowControl = allowControl.Checked, DeviceKey = packet.DeviceKey ?? identity.DeviceKey };
        device.Save();
        transientIdentity = null;
        // Tag is set around the Checked change so the CheckedChanged handler does not call
        // SetStartup again. A startup failure leaves the identity saved and only reports it.
        try { DeviceSettings.SetStartup(true); startup.Tag = true; startup.Checked = true; startup.Tag = null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception) { accessStatus.Text = "Kimlik sabitlendi; otomatik başlangıç kurulamadı: " + exception.Message; }
        enableAccess.Enabled = false; revokeAccess.Enabled = startup.Enabled = true;
        tray.Visible = true;
        accessStatus.Text = "Kalıcı erişim açık · ID değişmez · kapatınca arka planda çalışır";
        persistenceEnabled?.TrySetResult(true);
        // Every participant in permissions is sent fresh session info. ToArray snapshots the keys
        // before the loop.
        foreach (var recipient in permissions.Keys.ToArray()) SendSessionInfo(recipient);
    }

    /// <summary>
    /// Handles one remote enable request at a time; a second request while one is running gets
    /// "busy".
    /// </summary>
    private async Task EnableSavedAccess(string recipient)
    {
        if (persistenceRequestBusy) { if (peer is { } busyHost) await busyHost.Send(new("assist-result", Action: "persist-access", To: recipient, Data: "busy")); return; }
        persistenceRequestBusy = true;
        try
        {
            // If a device already exists, the request is accepted without asking again. Otherwise
            // the local dialog decides, with a two-minute limit.
            var accepted = device is not null;
            if (!accepted)
            {
                var pending = persistenceEnabled = new(TaskCreationOptions.RunContinuationsAsynchronously);
                await EnablePersistent();
                // WaitAsync throws TimeoutException after two minutes, and the catch below then
                // answers "failed".
                accepted = await pending.Task.WaitAsync(TimeSpan.FromMinutes(2));
            }
            if (peer is { } host) await host.Send(new("assist-result", Action: "persist-access", To: recipient,
                Data: accepted ? "accepted" : "declined", DeviceKey: device?.DeviceKey));
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or TimeoutException or System.Net.WebSockets.WebSocketException or UnauthorizedAccessException)
        { try { if (peer is { } host) await host.Send(new("assist-result", Action: "persist-access", To: recipient, Data: "failed")); } catch { } }
        finally { persistenceRequestBusy = false; persistenceEnabled = null; }
    }

    private void FinishRevoke()
    {
        // Settings and startup are cleared before the UI. If either call throws, the UI is left
        // unchanged and RevokePersistent shows the error instead.
        DeviceSettings.SetStartup(false); DeviceSettings.Delete(); device = null; transientIdentity = null; tray.Visible = false;
        startup.Checked = false; startup.Enabled = revokeAccess.Enabled = false; enableAccess.Enabled = true;
        accessStatus.Text = "Sürekli erişim kaldırıldı • yeniden açmak için yerel onay gerekir";
    }

    private static string ExistingDirectory(string path)
    {
        // Relative or missing paths throw. A valid path comes back normalized, so "C:\a\..\b"
        // returns "C:\b".
        if (!Path.IsPathFullyQualified(path) || !Directory.Exists(path)) throw new IOException("Seçilen hedef klasöre erişilemiyor: " + path);
        return Path.GetFullPath(path);
    }
    private Task ReceiveFile()
    {
        // Needs an approved session and a participant selected in the list. Otherwise nothing
        // opens.
        if (!approved || participants.SelectedItem is not Person recipient) return Task.CompletedTask;
        // The queue is keyed by server, peer id and staff token. The host uses the selected
        // participant's id; the viewer uses the target box.
        using var window = new TransferWindow(TransferQueue.For(server.Text.Trim(), hosting ? recipient.Id : target.Text.Trim(), Program.CurrentStaffToken), async transferId =>
        {
            // Each callback registers a waiter in browserReplies under the transfer id with its
            // own tag, sends one packet, waits for the matching "browser-result", and always
            // removes the entry. With no peer left, a synthetic "declined"/"session-ended" packet
            // is returned.
            if (peer is not { } host) return new Packet("transfer-response", Action: "declined", TransferId: transferId, Data: "session-ended");
            var reply = new TaskCompletionSource<Packet>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (browserReplies) browserReplies[transferId] = ("transfer", reply);
            try
            {
                await host.Send(new("transfer-request", To: recipient.Id, TransferId: transferId));
                // The transfer request waits up to 70 seconds. Ending the session cancels it
                // through the session token.
                return await reply.Task.WaitAsync(TimeSpan.FromSeconds(70), session!.Token);
            }
            finally { lock (browserReplies) browserReplies.Remove(transferId); }
        }, async (transferId, directory) =>
        {
            if (peer is not { } host) return false;
            var reply = new TaskCompletionSource<Packet>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (browserReplies) browserReplies[transferId] = ("receiver-directory", reply);
            try
            {
                await host.Send(new("receiver-directory", Action: directory, TransferId: transferId));
                // Only an "ok" action counts as success; any other reply returns false. The
                // directory reply waits up to 15 seconds.
                return (await reply.Task.WaitAsync(TimeSpan.FromSeconds(15), session!.Token)).Action == "ok";
            }
            finally { lock (browserReplies) browserReplies.Remove(transferId); }
        }, async (transferId, file) =>
        {
            if (peer is not { } host) return false;
            var reply = new TaskCompletionSource<Packet>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (browserReplies) browserReplies[transferId] = ("receiver", reply);
            try
            {
                await host.Send(new("receiver-save", Action: file, TransferId: transferId));
                // Same 15-second wait and "ok" rule for saving a received file.
                return (await reply.Task.WaitAsync(TimeSpan.FromSeconds(15), session!.Token)).Action == "ok";
            }
            finally { lock (browserReplies) browserReplies.Remove(transferId); }
        }, session!.Token);
        // ShowDialog blocks until the window closes. transferWindow points at it only for that
        // time, and the viewer window owns it when one exists.
        try { transferWindow = window; window.ShowDialog(viewer ?? (IWin32Window)this); return Task.CompletedTask; }
        finally { transferWindow = null; }
    }
    private async Task HandleBrowser(Packet p)
    {
        // Packets missing an id or transfer id, or arriving outside an approved live session, are
        // ignored.
        if (!approved || peer is not { } current || session is not { } lifetime || p.Id is null || p.TransferId is null) return;
        if (p.Type == "browser-result")
        {
            // A result completes a waiter only if the transfer id matches and the stored tag
            // equals the packet's Id. An unmatched "error" result is shown in the transfer status
            // instead.
            if (browserReplies.TryGetValue(p.TransferId, out var reply) && reply.Id == p.Id) reply.Reply.TrySetResult(p);
            else if (p.Action == "error") transferStatus.Text = "Dosya işlemi yapılamadı: " + p.Name;
            return;
        }
        try
        {
            if (p.Type == "browser-list")
            {
                // Listing runs off the UI thread and is cancelled with the session.
                var files = await Task.Run(() => ListFiles(p.Name), lifetime.Token);
                await current.Send(new("browser-result", Action: PanelTransfer, To: p.Id, TransferId: p.TransferId, Entries: files), lifetime.Token);
            }
            else if (p.Type == "browser-download" && !string.IsNullOrEmpty(p.Name))
            {
                // Only one outgoing file send at a time; a second request gets an error result
                // right away.
                if (outgoing is not null) { await current.Send(new("browser-result", Name: "Başka bir dosya gönderimi sürüyor.", Action: "error", To: p.Id, TransferId: p.TransferId), lifetime.Token); return; }
                // The transfer id goes to SendFilePath only for panel transfers. On failure, the
                // current transferStatus text is sent back as the error.
                if (!await SendFilePath(p.Name, p.Id, null, p.Action == PanelTransfer ? p.TransferId : null)) await current.Send(new("browser-result", Name: transferStatus.Text, Action: "error", To: p.Id, TransferId: p.TransferId), lifetime.Token);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or OperationCanceledException or System.Net.WebSockets.WebSocketException)
        { try { await current.Send(new("browser-result", Name: exception.Message, Action: "error", To: p.Id, TransferId: p.TransferId), lifetime.Token); } catch { } }
    }

    internal static RemoteFileEntry[] ListFiles(string? directory)
    {
        // An empty or blank path lists roots. Drives qualify if ready and fixed, removable or
        // network, and not labelled as a system, EFI or recovery volume. Drives that throw are
        // skipped.
        if (string.IsNullOrWhiteSpace(directory))
        {
            var roots = new List<RemoteFileEntry>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                try { if (drive.IsReady && drive.DriveType is DriveType.Fixed or DriveType.Removable or DriveType.Network && !new[] { "System Reserved", "Sistem Ayrıldı", "Sistem Ayrılmış", "EFI", "Recovery", "Kurtarma" }.Contains(drive.VolumeLabel, StringComparer.OrdinalIgnoreCase)) roots.Add(new(drive.Name, drive.RootDirectory.FullName, true, 0)); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // Service agents run outside the user profile. Expose WinSCP-like
            // drive roots there, but never Desktop/Downloads or a guessed
            // profile path: those would silently belong to a service account.
            if (!Program.ServiceAgent)
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // The Downloads path comes from the user shell folders registry value. When that
                // is absent, it falls back to UserProfile\Downloads. The value may hold
                // environment variables, which are expanded below.
                var downloads = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\User Shell Folders", "{374DE290-123F-4565-9164-39C4925E467B}", null) as string
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                foreach (var (name, path) in new[] { ("Masaüstü", desktop), ("İndirilenler", Environment.ExpandEnvironmentVariables(downloads)) })
                {
                    if (Directory.Exists(path)) roots.Add(new(name, path, true, 0));
                }
            }
            return roots.ToArray();
        }
        var items = new List<RemoteFileEntry>();
        // Keep each response comfortably below the 48 KiB control-panel cap.
        const int payloadLimit = 48 * 1024;
        int size = 0;
        // Only the first 500 enumerated entries are taken, then sorted directories first and by
        // name. A relative path resolves against the current directory. Enumeration errors are not
        // caught here and reach the caller.
        foreach (var item in new DirectoryInfo(Path.GetFullPath(directory)).EnumerateFileSystemInfos().Take(500).OrderByDescending(i => i is DirectoryInfo).ThenBy(i => i.Name))
        {
            try
            {
                var entry = new RemoteFileEntry(item.Name, item.FullName, item is DirectoryInfo, item is FileInfo file ? file.Length : 0);
                // The extra byte per entry accounts for the separating comma. With 200-byte
                // entries, each costs 201; 244 fit (49,044 bytes), and the 245th would reach
                // 49,245, over the 49,152 cap, so the loop stops.
                var entrySize = JsonSerializer.SerializeToUtf8Bytes(entry).Length + 1;
                if (size + entrySize > payloadLimit) break;
                size += entrySize;
                items.Add(entry);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return items.ToArray();
    }

    private void CleanupBrowser()
    {
        // Cancelling makes every pending WaitAsync in ReceiveFile end at once; the map is then
        // emptied.
        foreach (var pending in browserReplies.Values) pending.Reply.TrySetCanceled();
        browserReplies.Clear();
    }

}
