/*
 * Builds the window and holds its state. A customer home shows this computer's own ID and PIN
 * beside the outgoing connection card, with staff login and a separate advanced settings dialog;
 * a staff (support-only) window shows only the outgoing card. Session tools appear while a
 * session is approved. The handler classes of MainForm.Handlers.cs reach the window through
 * ActionHandlers.form and are wired here. Also reads the device identity saved for the server,
 * pastes invites, keeps the account caption current and minimizes the window while the screen is
 * shared.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace JaldaRio;

public sealed partial class MainForm : Form
{
    private sealed partial class ActionHandlers
    {
        internal MainForm form = null!;
        internal bool supportOnly, agent;
    }

    /// <summary>Marks a browser-download the receiving side asked for from the transfer window.</summary>
    private const string PanelTransfer = "panel";
    private readonly bool supportOnly, layoutCheck, allowFree, autoConnect, visiblePresence, requireOwnStorage;
    private readonly CustomerConnection? quickStart;
    private readonly ActionHandlers actions;
    private readonly OpeningScope opening;
    private readonly FlowLayoutPanel root = new() { Name = "MainContent", FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new(12) };
    private readonly FlowLayoutPanel sessionTools = new() { AutoSize = true, MaximumSize = new(820, 0), Visible = false, Margin = new(0, 8, 0, 0) };
    private readonly TextBox ownId = Field("OwnId", true), ownPassword = Field("OwnPassword", true), target = Field("TargetId", false), password = Field("TargetPassword", false), server = new() { Width = 440 };
    private readonly Label status = new() { AutoSize = true, MaximumSize = new(800, 0), Margin = new(0, 8, 0, 0) }, accessStatus = new() { AutoSize = true }, transferStatus = new() { AutoSize = true, MaximumSize = new(400, 0) };
    private readonly ToolStripStatusLabel outgoingStatus = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ListBox participants = new() { Width = 300, Height = 96 };
    private readonly Button enableAccess = new() { Text = "Sürekli erişimi aç", Width = 200, Height = 34 }, revokeAccess = new() { Text = "Sürekli erişimi kaldır", Width = 200, Height = 34, Enabled = false };
    private readonly CheckBox startup = new() { Text = "Windows ile başlat", AutoSize = true, Enabled = false }, allowControl = new() { Text = "Sabit erişimde fare ve klavye kontrolüne izin ver", AutoSize = true };
    private readonly Button? login;
    private readonly NotifyIcon tray = new();
    private readonly System.Windows.Forms.Timer reconnect = new() { Interval = 5000 }, retryOutgoing = new() { Interval = 3000 }, clipboardTimer = new() { Interval = 500 },
        heartbeat = new() { Interval = 30_000 }, capture = new() { Interval = 125 }, overlayTimer = new() { Interval = 5000 };
    private readonly ChatDock hostChat;
    private readonly CornerChatWindow? hostChatWindow;
    private Form? advancedSettings;
    /// <summary>The home window a quick connection was opened from; its identity counts the free quota.</summary>
    private MainForm? home;
    private string? sharingTitle;

    private CancellationTokenSource? session;
    private Peer? peer;
    private bool hosting, approved, paused, exiting, everRegistered, identityLoadFailed, minimizedForSharing, persistenceRequestBusy, restartRequestPending, reconnecting;
    private DeviceSettings? device, transientIdentity, serviceIdentity;
    internal RestartContinuation? restartedSession;
    private CustomerConnection? reconnectConnection;
    private long reconnectUntil;
    private Mutex? agentMutex;
    private string? enrollmentPassword;
    private TaskCompletionSource<bool>? persistenceEnabled;
    private (string Digest, TaskCompletionSource Delivered)? endNoteReceipt;
    private ViewerForm? viewer;
    private Form? recordingNotice;
    private TransferWindow? transferWindow;
    private Outgoing? outgoing;
    private uint hostClipboardSequence;
    private readonly Dictionary<string, bool> permissions = [], clipboardWatchers = [];
    private readonly HashSet<string> recordingPeers = [];
    private readonly Dictionary<string, IncomingFile> incomingFiles = [];
    private readonly Dictionary<string, (string Id, TaskCompletionSource<Packet> Reply)> browserReplies = [];
    private readonly List<string> resumeUploads = [], resumeDownloads = [];
    private readonly RemoteProcessCatalog processCatalog = new();

    public MainForm(bool staff) : this(staff, false, null, layoutCheck: true) { }

    /// <summary>
    /// supportOnly builds the staff connection window, agent hides the home once shown. Without
    /// allowFree a support window must have a signed-in staff member, because it cannot fall back
    /// to the free quota. requireOwnStorage takes the free-quota identity from this window's own
    /// saved device instead of the home window's.
    /// </summary>
    public MainForm(bool supportOnly, bool agent, string? server = null, bool allowFree = true, CustomerConnection? quickStart = null, bool autoConnect = false,
        bool visiblePresence = false, bool requireOwnStorage = false, bool layoutCheck = false)
    {
        if (supportOnly && !allowFree && !Program.Authenticated) throw new InvalidOperationException("Personel girişi gerekli.");
        (this.supportOnly, this.layoutCheck, this.allowFree, this.quickStart, this.autoConnect, this.visiblePresence, this.requireOwnStorage) = (supportOnly, layoutCheck, allowFree, quickStart, autoConnect, visiblePresence, requireOwnStorage);
        actions = new ActionHandlers { form = this, supportOnly = supportOnly, agent = agent };
        this.server.Text = quickStart?.Server ?? server ?? ConnectionPreferences.Load() ?? ConnectionPreferences.DefaultServer;
        Text = (supportOnly ? "Heh Süper • Müşteriye bağlan " : "Heh Süper • Uzak Masaüstü ") + Brand.VersionLabel;
        Icon = Brand.CreateIcon(); BackColor = Brand.Background; Font = new Font("Segoe UI", 10F);
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        var options = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new(12) };
        opening = new OpeningScope { options = options, root = root, actions = actions };

        root.Controls.Add(Brand.Header(supportOnly));
        var cards = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        var connect = Action("ConnectCustomer", "Bağlan", actions.OnConnectClick);
        connect.BackColor = Brand.Green; connect.ForeColor = Color.White;
        var paste = Action("PasteInvite", "Yapıştır ve bağlan", async (_, _) => await PasteInvite(Clipboard.GetDataObject()));
        var outgoingCard = Card("OutgoingConnectionCard", supportOnly ? "Müşteri bilgisayarına bağlan" : "Uzaktaki bilgisayara bağlan", "Karşı bilgisayarın ID'si", target, "Parola", password, connect, paste);
        if (supportOnly) outgoingCard.Controls.Add(Action("NewCustomer", "Müşteri listesine kaydet", async (_, _) => { if (ValidTarget()) await Program.SaveConnection(new(target.Text.Trim(), this.server.Text.Trim(), password.Text, null, quickStart?.TenantId)); }));
        // An invite screenshot or text dropped on the card is read like a pasted one.
        outgoingCard.AllowDrop = true;
        outgoingCard.DragEnter += (_, e) => e.Effect = e.Data is { } data && (data.GetDataPresent(DataFormats.UnicodeText) || InviteImageSource.CanRead(data)) ? DragDropEffects.Copy : DragDropEffects.None;
        outgoingCard.DragDrop += async (_, e) => await PasteInvite(e.Data);
        if (!supportOnly)
        {
            var share = Action("ShareWhatsApp", "WhatsApp ile paylaş", (_, _) => ShareInvite(true));
            var copy = Action("CopyInvite", "Kopyala", (_, _) => ShareInvite(false));
            cards.Controls.Add(Card("OwnConnectionCard", "Bu bilgisayar · destek almak için", "Bu bilgisayarın ID'si", ownId, "Parola", ownPassword, share, copy, Action("ReceiveSupport", "Yeniden bağlan", actions.OnRetryClick)));
        }
        cards.Controls.Add(outgoingCard);
        root.Controls.Add(cards);
        var bottom = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new(0, 8, 0, 0) };
        if (!supportOnly)
        {
            login = Action("UserLogin", "Personel girişi", null);
            var menu = new ContextMenuStrip();
            menu.Items.Add("Müşterilerim", null, (_, _) => Program.ShowCustomers());
            menu.Items.Add("Lisansı yenile / taleplerim", null, (_, _) => Program.OpenRenewal(this));
            menu.Items.Add("Çıkış yap", null, async (_, _) => await Program.SignOut());
            var account = new AccountScope { menu = menu, login = login, accountClock = new System.Windows.Forms.Timer { Interval = 60_000 }, opening = opening };
            login.Click += account.OnLoginClick;
            // The caption counts the licence days down, so it is refreshed once a minute.
            account.accountClock.Tick += (_, _) => RefreshAccount();
            account.accountClock.Start();
            FormClosed += account.OnFormClosed;
            bottom.Controls.Add(login);
        }
        // A support window can try again after its retries ran out.
        if (supportOnly) bottom.Controls.Add(Action("Reconnect", "Yeniden bağlan", actions.OnStartClick));
        bottom.Controls.Add(Action("AdvancedSettings", "Gelişmiş ayarlar", opening.ShowAdvanced));
        root.Controls.Add(bottom);
        root.Controls.Add(status);
        sessionTools.Controls.Add(participants);
        var tools = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        if (!supportOnly) tools.Controls.Add(Action("Kick", "Bağlantıyı kes", actions.OnKickClick));
        tools.Controls.Add(Action("ChooseFile", "Dosya gönder", actions.OnChooseFileClick));
        tools.Controls.Add(Action("ReceiveFile", "Dosya aktarımı", actions.OnReceiveFileClick));
        tools.Controls.Add(Action("CancelFiles", "Aktarımı iptal et", actions.OnCancelFilesClick));
        sessionTools.Controls.Add(tools);
        sessionTools.Controls.Add(transferStatus);
        root.Controls.Add(sessionTools);
        Controls.Add(root);
        Controls.Add(new StatusStrip { SizingGrip = false, Items = { outgoingStatus } });
        AcceptButton = connect;
        // A complete nine-digit ID moves straight on to the PIN.
        target.TextChanged += (_, _) => { if (ActiveControl == target && target.Text.Trim() is { Length: 9 } id && id.All(char.IsAsciiDigit)) ActiveControl = password; };

        options.Controls.Add(new Label { Text = "Bağlantı sunucusu", AutoSize = true });
        options.Controls.Add(this.server);
        options.Controls.Add(allowControl);
        // The consent travels with the saved identity; Tag marks a change made by code.
        allowControl.CheckedChanged += (_, _) => { if (device is null || allowControl.Tag is not null) return; device = device with { AllowControl = allowControl.Checked }; device.Save(); };
        var updates = Action("CheckForUpdates", "Güncellemeleri denetle", opening.CheckForUpdates);
        options.Controls.Add(updates);
        options.Controls.Add(Action("IncomingFolder", "Gelen dosyalar klasörü", (_, _) => DownloadFolder.Open(options.FindForm() ?? this)));
        options.Controls.Add(new Label { Text = Brand.Name + " " + Brand.VersionLabel, AutoSize = true, ForeColor = Color.DimGray });
        hostChat = new ChatDock(SendChat, DropFiles);
        if (!supportOnly) hostChatWindow = new CornerChatWindow(this, hostChat, false);
        SetupPersistentAccess(options, supportOnly, agent, layoutCheck);
        SetupSessionFeatures(layoutCheck);
        if (quickStart is not null) { target.Text = quickStart.DeviceId; password.Text = quickStart.Password; }

        capture.Tick += actions.OnCaptureTick;
        heartbeat.Tick += actions.OnHeartbeatTick;
        overlayTimer.Tick += (_, _) => { overlayTimer.Stop(); overlay?.Hide(); };
        Load += opening.FitOpening;
        Resize += opening.RestoreMinimum;
        if (!supportOnly && !layoutCheck) Shown += opening.ConnectOnShown;
        FormClosed += opening.DisposeSettings;
        FormClosed += (_, _) => StopTimers();
        Disposed += (_, _) => StopTimers();
        RefreshAccount();
    }

    private static TextBox Field(string name, bool own) => new() { Name = name, Width = 360, ReadOnly = own, MaxLength = own ? 32767 : name == "TargetId" ? 9 : 64, Font = new Font("Segoe UI", own ? 18F : 13F, FontStyle.Bold), BackColor = Color.White };

    private static Button Action(string name, string text, EventHandler? click)
    {
        var button = new Button { Name = name, Text = text, AutoSize = true, MinimumSize = new(175, 34), Margin = new(0, 4, 8, 4) };
        if (click is not null) button.Click += click;
        return button;
    }

    private static FlowLayoutPanel Card(string name, string title, string firstLabel, TextBox first, string secondLabel, TextBox second, params Button[] buttons)
    {
        var card = new FlowLayoutPanel { Name = name, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, MinimumSize = new(400, 0), BackColor = Color.White, Padding = new(14), Margin = new(0, 0, 20, 0) };
        card.Controls.Add(new Label { Text = title, AutoSize = true, ForeColor = Brand.Green, Font = new Font("Segoe UI", 12F, FontStyle.Bold) });
        card.Controls.Add(new Label { Text = firstLabel, AutoSize = true, Margin = new(0, 8, 0, 2) });
        card.Controls.Add(first);
        card.Controls.Add(new Label { Text = secondLabel, AutoSize = true, Margin = new(0, 8, 0, 2) });
        card.Controls.Add(second);
        var row = new FlowLayoutPanel { AutoSize = true, MaximumSize = new(372, 0), Margin = new(0, 8, 0, 0) };
        row.Controls.AddRange(buttons);
        card.Controls.Add(row);
        return card;
    }

    private void StopTimers()
    {
        foreach (var timer in new[] { capture, heartbeat, reconnect, retryOutgoing, clipboardTimer, overlayTimer }) timer.Dispose();
        overlay?.Dispose();
    }

    /// <summary>
    /// The opening layout is exact; with the session tools shown the window only grows, so the
    /// list of connections never clips. The fitted size becomes the minimum either way.
    /// </summary>
    internal void FitOpeningLayout(FlowLayoutPanel content, bool opening)
    {
        content.PerformLayout();
        var size = content.GetPreferredSize(Size.Empty);
        var strip = Controls.OfType<StatusStrip>().FirstOrDefault();
        var wanted = new Size(size.Width, size.Height + (strip?.Height ?? 0));
        MinimumSize = Size.Empty;
        ClientSize = opening ? wanted : new(Math.Max(ClientSize.Width, wanted.Width), Math.Max(ClientSize.Height, wanted.Height));
        MinimumSize = Size;
    }

    private void ShowAdvancedSettings(FlowLayoutPanel options)
    {
        // Built once and kept: a closed modal dialog is only hidden, so it opens again as it was.
        advancedSettings ??= new Form { Name = "AdvancedSettingsDialog", Text = "Heh Süper · Gelişmiş ayarlar", Icon = Icon, BackColor = Brand.Background, Font = Font, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, Controls = { options } };
        options.PerformLayout();
        advancedSettings.ClientSize = options.GetPreferredSize(Size.Empty);
        advancedSettings.ShowDialog(this);
    }

    /// <summary>
    /// Access questions belong to the settings dialog while it is open, else to this window when
    /// the user can see it; a window hidden in the tray would hide its own dialogs.
    /// </summary>
    private IWin32Window? AccessDialogOwner => advancedSettings is { Visible: true } dialog ? dialog : Visible && WindowState != FormWindowState.Minimized ? this : null;

    internal void RefreshAccount()
    {
        if (IsDisposed || login is null) return;
        login.Text = Program.Authenticated ? Program.AccountCaption : "Personel girişi";
    }

    /// <summary>
    /// The device identity belongs to one server, so a login on another server moves hosting to
    /// it unless access is paused.
    /// </summary>
    internal void SetLoginServer(string value)
    {
        if (string.Equals(server.Text.Trim().TrimEnd('/'), value.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) return;
        server.Text = value;
        if (supportOnly || layoutCheck) return;
        End(false);
        RestoreDeviceIdentity();
        if (!paused) _ = Start(true, false);
    }

    internal void FocusTarget(string id)
    {
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        target.Text = id;
        ActiveControl = id.Length == 9 ? password : target;
    }

    private bool ValidTarget()
    {
        if (target.Text.Trim() is not { Length: 9 } id || !id.All(char.IsAsciiDigit)) { status.Text = "Karşı bilgisayarın 9 haneli ID'sini girin."; ActiveControl = target; return false; }
        if (password.Text.Length == 0) { status.Text = "Karşı bilgisayarın parolasını girin."; ActiveControl = password; return false; }
        return true;
    }

    internal bool PasteInviteText(string text, bool connect)
    {
        if (!ConnectionInvite.TryParse(text, out var invite)) { status.Text = "Metinde geçerli bir ID ve parola bulunamadı."; return false; }
        target.Text = invite.Id;
        password.Text = invite.Password;
        if (connect) actions.OnConnectClick(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Text is tried first; otherwise an invite screenshot is read with Windows text recognition.
    /// </summary>
    private async Task PasteInvite(IDataObject? data)
    {
        try
        {
            if (data?.GetData(DataFormats.UnicodeText) is string text && PasteInviteText(text, true)) return;
            if (data is null || !InviteImageSource.CanRead(data)) { status.Text = "Panoda ID ve parola yok. Örnek: ID:111111111 Parola:1111"; return; }
            status.Text = "Görseldeki ID ve parola okunuyor…";
            if (await InviteImageReader.ReadAsync(InviteImageSource.Read(data)) is { } invite) PasteInviteText(invite.Text, true);
        }
        catch (Exception ex) when (ex is IOException or ExternalException or FormatException or ArgumentException or System.ComponentModel.Win32Exception) { status.Text = ex.Message; }
    }

    private void ShareInvite(bool whatsApp)
    {
        if (ownId.Text.Length != 9 || ownPassword.Text.Length == 0) { status.Text = "ID ve parola henüz hazır değil."; return; }
        var text = new ConnectionInvite(ownId.Text, ownPassword.Text).Text;
        try
        {
            if (whatsApp) Process.Start(new ProcessStartInfo("https://wa.me/?text=" + Uri.EscapeDataString(text)) { UseShellExecute = true })?.Dispose();
            else { Clipboard.SetText(text); status.Text = "ID ve parola panoya kopyalandı."; }
        }
        catch (Exception ex) when (ex is ExternalException or System.ComponentModel.Win32Exception or InvalidOperationException) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Sharing minimizes a shown window out of the way but keeps its taskbar button and notes the
    /// sharing in the title. A window the user brought back, or one that was hidden, is left as it
    /// is, and only a window minimized here is restored when sharing ends.
    /// </summary>
    internal void SetSharingWindow(bool sharing)
    {
        if (sharing == sharingTitle is not null) return;
        if (sharing)
        {
            sharingTitle = Text;
            Text += " · Paylaşım açık";
            // Set before minimizing, so the Resize handler does not hide the window to the tray.
            if (Visible && WindowState != FormWindowState.Minimized) { minimizedForSharing = true; ShowInTaskbar = true; WindowState = FormWindowState.Minimized; }
            return;
        }
        Text = sharingTitle!;
        sharingTitle = null;
        if (minimizedForSharing && Visible) WindowState = FormWindowState.Normal;
        minimizedForSharing = false;
    }

    /// <summary>
    /// A window with visible presence stands for the running agent: a user's close while it hosts
    /// only hides it to the tray, before the close handlers end the session.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (visiblePresence && hosting && session is not null && !exiting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            tray.Visible = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void WndProc(ref Message m)
    {
        // Without a maximize box the fixed layout must not be maximized by a system command either.
        if (m.Msg == 0x112 && ((int)m.WParam & 0xFFF0) == 0xF030 && !MaximizeBox) return;
        base.WndProc(ref m);
    }

    /// <summary>
    /// A persistent identity that an installed Windows service hosts is only watched from here;
    /// any other saved identity is hosted again with the same ID and PIN.
    /// </summary>
    internal void RestoreDeviceIdentity()
    {
        DeviceSettings? saved;
        try { saved = DeviceSettings.LoadFor(server.Text.Trim()); identityLoadFailed = false; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or NotSupportedException)
        { identityLoadFailed = true; accessStatus.Text = "Kayıtlı kimlik okunamadı: " + ex.Message; return; }
        device = transientIdentity = serviceIdentity = null;
        if (saved is null) return;
        // ownId and ownPassword wait for the relay: showing them means this computer can be reached.
        allowControl.Tag = true; allowControl.Checked = saved.AllowControl; allowControl.Tag = null;
        if (!saved.PersistentAccess) { transientIdentity = saved; return; }
        // The service name is the one ServiceAgentHost registers.
        if (!Program.ServiceAgent && Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\HehSuperAgent") is { } key)
        {
            key.Dispose();
            serviceIdentity = saved;
            accessStatus.Text = "Sabit erişim Windows servisi üzerinden çalışıyor.";
            return;
        }
        device = saved;
        startup.Tag = true; startup.Checked = Program.ServiceAgent || DeviceSettings.StartupEnabled; startup.Tag = null;
        enableAccess.Enabled = false; revokeAccess.Enabled = startup.Enabled = true;
        tray.Visible = true;
        accessStatus.Text = "Kalıcı erişim açık · ID değişmez · kapatınca arka planda çalışır";
    }

    /// <summary>
    /// The service agent has no window of its own to show, so its tray opens the connection chat.
    /// </summary>
    private void OpenServiceChat()
    {
        if (hostChat.HasPeers) { hostChatWindow?.SetActive(true); hostChatWindow?.Open(); }
        else MessageBox.Show("Şu anda bağlı destek personeli yok.", "Heh Süper");
    }

    /// <summary>
    /// Shows the window, mirrors its status onto the home window and connects when asked to.
    /// </summary>
    internal async Task RunOutgoing(MainForm? main)
    {
        home = main;
        if (main is not null) status.TextChanged += new StatusMirror { main = main, form = this }.CopyStatus;
        Show();
        if (autoConnect) await Start(false, false);
    }
}
