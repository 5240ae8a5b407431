/*
 * Shows a remote screen, forwards the technician's mouse and keyboard, and drives the support
 * tools that travel over the same session channel. Incoming JPEG/PNG frames go through
 * AcceptFrame, which keeps only the newest pending frame, decodes it on a worker thread and shows
 * it through SetFrame unless a newer one has arrived meanwhile. Input, quality, clipboard,
 * recording and annotation actions leave through the single send delegate as Packet objects, and
 * replies come back through FeatureReply. Several features depend on the remote capability list in
 * SessionDescription, so they stay inert until SetDescription has run. Timers for session time,
 * mouse-move coalescing, latency probes, clipboard polling and annotation expiry all run on the UI
 * thread, and each is stopped or disposed in a FormClosed handler.
 */
using System.Diagnostics;
using System.Text.Json;

namespace JaldaRio;

/// <summary>
/// Implements IMessageFilter so key messages can be taken from the application message loop before
/// any control in this form handles them.
/// </summary>
sealed class ViewerForm : Form, IMessageFilter
{
    internal ChatDock Chat { get; }
    /// <summary>
    /// Started when the form is built, so the displayed session time and the report's Seconds count
    /// from construction, not from the first frame.
    /// </summary>
    private readonly Stopwatch connectionTime = Stopwatch.StartNew();
    private readonly System.Windows.Forms.Timer sessionTimer = new() { Interval = 1000 };
    private readonly ToolStripLabel duration = new("Bağlı: 00:00:00") { Name = "ConnectionDuration", Alignment = ToolStripItemAlignment.Right, Overflow = ToolStripItemOverflow.Never, AutoSize = false, Width = 117 };
    private readonly Panel viewport = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(20, 28, 38) };
    private readonly ClearPictureBox picture = new() { Name = "RemotePicture", SizeMode = PictureBoxSizeMode.StretchImage, BackColor = Color.FromArgb(20, 28, 38), TabStop = true };
    private readonly ToolStripLabel zoomLabel = new();
    /// <summary>
    /// Null means fit-to-window mode, and a value means a fixed scale chosen by the zoom buttons.
    /// </summary>
    private double? zoomScale;
    /// <summary>
    /// Re-entry guard for ArrangePicture while it changes scroll and picture size.
    /// </summary>
    private bool arranging;
    private readonly Func<Packet, Task> send;
    private bool control;
    private readonly System.Windows.Forms.Timer moveTimer = new() { Interval = 25 };
    /// <summary>
    /// Latest unsent mouse move. The move timer sends at most one every 25 ms, so older moves are
    /// overwritten rather than queued.
    /// </summary>
    private Packet? pendingMove;
    /// <summary>
    /// True while a move packet is awaiting send, so the next tick skips instead of overlapping
    /// sends.
    /// </summary>
    private bool sendingMove;
    /// <summary>
    /// Tail of the chain of key sends. Each forwarded key awaits this task first, so key order
    /// survives the async sends.
    /// </summary>
    private Task pendingKeys = Task.CompletedTask;
    private readonly ToolStripLabel metrics = new("Ekran bekleniyor");
    /// <summary>
    /// Start tick and byte count of the current throughput window, reset about once a second in
    /// SetFrame.
    /// </summary>
    private long metricsStart = Environment.TickCount64, receivedBytes;
    private int receivedFrames;
    /// <summary>
    /// Raw bytes of the newest frame that arrived while minimized. It is decoded only when the
    /// window is restored.
    /// </summary>
    private byte[]? suspendedFrame;
    /// <summary>
    /// Only the newest frame waiting to be decoded. A later arrival replaces it, so frames are
    /// dropped rather than queued.
    /// </summary>
    private (byte[] Data, CancellationToken Token)? pendingFrame;
    private bool decodingFrame;
    /// <summary>
    /// Incremented for every frame received. A decoded image is shown only if no newer frame
    /// arrived while it was decoding.
    /// </summary>
    private long frameRevision;
    private readonly ToolStripComboBox monitorSelector = new() { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
    private SessionDescription? description;
    private readonly ToolStripLabel freeLimit = new() { ForeColor = Color.DarkOrange, Visible = false };
    /// <summary>
    /// freeLimitTick is an absolute Environment.TickCount64 deadline in milliseconds. Zero means no
    /// limit has been set.
    /// </summary>
    private long freeLimitTick, freeRemaining;
    private readonly ToolStripLabel latency = new("Gecikme: —");
    private readonly System.Windows.Forms.Timer featureTimer = new() { Interval = 1000 };
    /// <summary>
    /// Measures the round trip of the outstanding latency probe. It is stopped when the matching
    /// reply arrives.
    /// </summary>
    private readonly Stopwatch pingWatch = new();
    private readonly ToolStripMenuItem clipboardMenu = new("Ortak pano (metin)") { Enabled = false, Checked = true, CheckOnClick = true };
    /// <summary>Usable only while this viewer has control; SetControl keeps it in step.</summary>
    private readonly ToolStripButton sas = new() { Text = "Ctrl+Alt+Del" };
    private readonly System.Windows.Forms.Timer outgoingClipboard = new() { Interval = 125 };
    /// <summary>
    /// Lets only one clipboard send run at a time across timer ticks, paste keys and the menu
    /// command.
    /// </summary>
    private readonly SemaphoreSlim clipboardSendGate = new(1);
    /// <summary>
    /// Shared by all viewer windows so at most one of them polls and forwards the local clipboard.
    /// </summary>
    private static ViewerForm? clipboardTarget;
    private bool autoQuality = true;
    private string selectedQuality = "balanced";
    private RemoteTasksForm? tasks;
    /// <summary>
    /// Clipboard sequence number last sent or written by this viewer. It keeps the same content
    /// from being sent twice or echoed back.
    /// </summary>
    private uint viewerClipboardSequence;
    /// <summary>
    /// pingSequence identifies the current probe. qualityChanged is the tick of the last automatic
    /// quality switch.
    /// </summary>
    private long pingSequence, qualityChanged;
    /// <summary>
    /// Size of the most recent frame in bytes, used by automatic quality to judge how heavy frames
    /// are.
    /// </summary>
    private int lastFrameBytes;
    private SessionRecording? recording;
    private string? recordingPath;
    private readonly ToolStripButton recordButton = new("Kaydı başlat");
    private readonly ToolStripLabel recordingStatus = new() { ForeColor = Color.DarkRed };
    private ServiceReport? serviceReport;
    private readonly string reportTenant;
    private string supportDevice = "", supportServer = "";
    /// <summary>
    /// hasReceivedFrame gates the service report, and reportFinished makes FinishSupportReport run
    /// once.
    /// </summary>
    private bool hasReceivedFrame, reportFinished;
    private readonly DateTime startedUtc = DateTime.UtcNow;
    /// <summary>
    /// "control" means mouse and keyboard go to the remote side. Any other value is an annotation
    /// tool that consumes clicks locally.
    /// </summary>
    private string annotationTool = "control";
    private Point? annotationStart;
    /// <summary>
    /// Last annotation to draw over the picture, cleared by the 5-second timer or a "clear"
    /// message.
    /// </summary>
    private JsonElement? annotation;
    private readonly System.Windows.Forms.Timer annotationTimer = new() { Interval = 5000 };

    /// <summary>
    /// Builds both toolbars and wires all input and timer handlers. Browser-hosted sessions get
    /// fewer tools: no feature toolbar, quality fixed, and file actions depend on webPilotV2.
    /// </summary>
    public ViewerForm(bool canControl, Func<Packet, Task> sender, Func<Task> sendFile, string customerId, Func<Task>? saveToList = null, Func<Task>? receiveFile = null, Func<string, string, Task>? chatSender = null, Func<string, string[], Task>? filesDropped = null, string? serverUrl = null, string? tenantId = null, bool browserHost = false, bool webPilotV2 = false)
    {
        reportTenant = tenantId ?? Program.StaffTenantId;
        send = sender;
        control = canControl;
        Text = $"Heh Süper • Müşteri {customerId} • {(control ? "Fare / klavye kontrolü açık" : "Yalnızca ekran izleme")}";
        Icon = Brand.CreateIcon();
        Size = new Size(1100, 750);
        KeyPreview = true;
        // CheckMode keeps the default 1100x750 size instead of maximizing.
        if (!Program.CheckMode) WindowState = FormWindowState.Maximized;
        viewport.Controls.Add(picture);
        Controls.Add(viewport);
        // Any size change of the viewport recomputes fit scale and centering.
        viewport.Resize += (_, _) => ArrangePicture();
        var toolbar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        var files = new ToolStripDropDownButton("Dosyalar");
        toolbar.Items.Add(files);
        var sendMenu = new ToolStripMenuItem("Dosya gönder") { Enabled = !browserHost || webPilotV2 };
        sendMenu.Click += async (_, _) => await sendFile();
        files.DropDownItems.Add(sendMenu);
        var receive = new ToolStripMenuItem("Dosya al") { Enabled = !browserHost && receiveFile is not null };
        receive.Click += async (_, _) => { if (receiveFile is not null) await receiveFile(); };
        files.DropDownItems.Add(receive);
        var screenshot = new ToolStripDropDownButton("Ekran görüntüsü al");
        screenshot.DropDownItems.Add("Tam ekran", null, (_, _) => CaptureScreenshot(false));
        screenshot.DropDownItems.Add("Alan seç", null, (_, _) => CaptureScreenshot(true));
        toolbar.Items.Add(new ToolStripSeparator());
        toolbar.Items.Add(screenshot);
        // Saving to the list needs a non-browser session, a callback and a signed-in staff user.
        var save = new ToolStripButton("Listeye kaydet") { Enabled = !browserHost && saveToList is not null && Program.Authenticated };
        save.Click += async (_, _) => { if (saveToList is not null) await saveToList(); };
        toolbar.Items.Add(new ToolStripSeparator());
        toolbar.Items.Add(save);
        var inbox = new ToolStripMenuItem("Gelen dosyalar");
        inbox.Click += (_, _) => DownloadFolder.Open(this);
        files.DropDownItems.Add(new ToolStripSeparator());
        files.DropDownItems.Add(inbox);
        var zoomOut = new ToolStripButton("−") { Name = "ZoomOut", ToolTipText = "Uzaklaştır" };
        var zoomIn = new ToolStripButton("+") { Name = "ZoomIn", ToolTipText = "Yakınlaştır" };
        var zoomFit = new ToolStripButton("Sığdır") { Name = "ZoomFit" };
        var zoomActual = new ToolStripButton("1:1") { Name = "ZoomActual", ToolTipText = "Gerçek görüntü boyutu" };
        // Zoom steps of 0.8 and 1.25 are inverses, so one step out followed by one step in returns
        // to the same scale, subject to clamping.
        zoomOut.Click += (_, _) => ChangeZoom(0.8);
        zoomIn.Click += (_, _) => ChangeZoom(1.25);
        // Clearing zoomScale returns to fit mode, where ArrangePicture resets scrolling.
        zoomFit.Click += (_, _) => { zoomScale = null; ArrangePicture(); };
        zoomActual.Click += (_, _) => { zoomScale = 1; ArrangePicture(); };
        toolbar.Items.Add(new ToolStripSeparator());
        toolbar.Items.AddRange([zoomOut, zoomLabel, zoomIn, zoomFit, zoomActual, new ToolStripSeparator()]);
        var quality = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
        quality.Items.AddRange(new object[] { "Hızlı", "Dengeli", "Net", "Otomatik" });
        // Index 3 selects automatic quality at startup.
        quality.SelectedIndex = 3; quality.Enabled = !browserHost;
        quality.ToolTipText = "Net: özgün çözünürlük, uygun karelerde kayıpsız görüntü. Dengeli/Hızlı: daha az veri.";
        quality.SelectedIndexChanged += async (_, _) =>
        {
            // Automatic mode starts from "balanced" through the default arm of the switch below;
            // FeatureReply then adjusts it from latency.
            autoQuality = quality.SelectedIndex == 3;
            // Only the "Net" choice turns on sharp rendering in the picture box.
            picture.Sharp = quality.SelectedIndex == 2;
            selectedQuality = quality.SelectedIndex switch { 0 => "fast", 2 => "sharp", _ => "balanced" };
            await this.send(new Packet("input", Quality: selectedQuality, Action: "quality"));
        };
        toolbar.Items.Add(new ToolStripLabel("Görüntü:"));
        toolbar.Items.Add(quality);
        Controls.Add(toolbar);
        var features = new ToolStrip { Name = "SessionFeatures", Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        Controls.Add(features);
        // Browser sessions skip the feature toolbar, so monitor selection, latency, tools,
        // recording and clipboard sync never start for them.
        if (!browserHost) SetupFeatureToolbar(features, customerId, serverUrl);
        else
        {
            Text = $"Heh Süper · WebPilot {customerId} · Ekran izleme ve sohbet";
            features.Items.Add(new ToolStripLabel(webPilotV2 ? "WebPilot · Dosya aktarımı açık · Kontrol müşteri iznine bağlı" : "Tarayıcı müşterisi · Fare/klavye ve dosya aktarımı kapalı"));
        }
        toolbar.Items.Add(new ToolStripSeparator());
        toolbar.Items.Add(metrics);
        duration.Alignment = ToolStripItemAlignment.Right;
        freeLimit.Alignment = ToolStripItemAlignment.Right;
        duration.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        features.Items.Add(duration);
        features.Items.Add(freeLimit);
        sessionTimer.Tick += (_, _) => duration.Text = "Bağlı: " + FormatDuration(connectionTime.Elapsed);
        sessionTimer.Start();
        // Dropped files go to filesDropped only for non-browser or webPilotV2 sessions. Otherwise
        // the drop is silently ignored, as are chat messages when no chatSender is given.
        Chat = new ChatDock(chatSender ?? ((_, _) => Task.CompletedTask), (!browserHost || webPilotV2) ? (filesDropped ?? ((_, _) => Task.CompletedTask)) : ((_, _) => Task.CompletedTask));
        Chat.SetPeers([("host", "Müşteri")]);
        var chatWindow = new CornerChatWindow(this, Chat, true);
        // The corner chat is activated after the form is first shown and disposed together with
        // the form.
        Shown += (_, _) => chatWindow.SetActive(true);
        FormClosed += (_, _) => chatWindow.Dispose();
        if (browserHost)
        {
            if (!webPilotV2) Chat.TextOnly();
            var webChat = new ToolStripButton("Sohbet");
            webChat.Click += (_, _) => Chat.Toggle();
            features.Items.Add(webChat);
        }
        SetupScreenRendering();
        SetupAnnotations(features);
        FormClosed += (_, _) => { sessionTimer.Stop(); sessionTimer.Dispose(); connectionTime.Stop(); };
        // The filter sees messages for every window on the UI thread, which is why
        // PreFilterMessage also checks that this form is active. It is removed again on close.
        Application.AddMessageFilter(this);
        picture.MouseMove += async (_, e) => await Mouse("move", e);
        // Dropping any queued move first keeps a stale move from being sent after the click.
        // Focusing the picture is required for key forwarding.
        picture.MouseDown += async (_, e) => { try { pendingMove = null; picture.Focus(); await Mouse("down", e); } catch { } };
        picture.MouseUp += async (_, e) => { try { pendingMove = null; await Mouse("up", e); } catch { } };
        moveTimer.Tick += async (_, _) =>
        {
            // Nothing is sent while a previous move is still in flight or no move is waiting.
            if (sendingMove || pendingMove is not { } move) return;
            pendingMove = null;
            sendingMove = true;
            try { await send(move); } catch { } finally { sendingMove = false; }
        };
        moveTimer.Start();
        // Wheel deltas are sent raw in the Button field, with no coalescing.
        picture.MouseWheel += async (_, e) => { if (control && annotationTool == "control") await send(new Packet("input", Action: "wheel", Button: e.Delta)); };
        // On losing activation or focus, a release packet is sent so the remote side does not keep
        // keys or buttons held from this viewer.
        Deactivate += async (_, _) => { pendingMove = null; if (control) await send(new Packet("input", Action: "release")); };
        picture.LostFocus += async (_, _) => { pendingMove = null; if (control) await send(new Packet("input", Action: "release")); };
        // Stops move forwarding, unregisters the message filter and disposes the last shown frame,
        // which no other code owns at that point.
        FormClosed += (_, _) =>
        {
            moveTimer.Stop();
            moveTimer.Dispose();
            pendingMove = null;
            Application.RemoveMessageFilter(this);
            var previous = picture.Image;
            picture.Image = null;
            previous?.Dispose();
        };
    }

    private void CaptureScreenshot(bool partial)
    {
        if (picture.Image is null) { MessageBox.Show(this, "Önce uzak ekranın gelmesini bekleyin."); return; }
        // The editor gets its own copy, because SetFrame disposes the displayed image when the
        // next frame arrives.
        using var editor = new ScreenshotEditor(new Bitmap(picture.Image), partial);
        editor.ShowDialog(this);
    }

    /// <summary>
    /// Hours are not wrapped at 24, so 25 h 3 min 7 s prints as "25:03:07".
    /// </summary>
    internal static string FormatDuration(TimeSpan elapsed) => $"{(long)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";

    /// <summary>
    /// Returning true consumes the message, so forwarded keys never reach local controls.
    /// </summary>
    public bool PreFilterMessage(ref Message m)
    {
        // Forwards key only when this form is active, control is granted, the control tool is
        // selected and the picture has focus. 0x100/0x104 are treated as key-down and 0x101/0x105
        // as key-up messages.
        var forward = Enabled && Form.ActiveForm == this && control && annotationTool == "control" && picture.ContainsFocus && m.Msg is 0x100 or 0x101 or 0x104 or 0x105;
        if (forward)
        {
            // V pressed with Control and without Alt counts as paste while clipboard sync is on,
            // so the local clipboard is pushed before the key is forwarded.
            var paste = outgoingClipboard.Enabled && m.Msg == 0x100 && (int)m.WParam == (int)Keys.V && (ModifierKeys & (Keys.Control | Keys.Alt)) == Keys.Control;
            var down = m.Msg is 0x100 or 0x104;
            // The low byte of WParam is sent as the key code, and the new task is chained after
            // the previous key's task.
            pendingKeys = ForwardKey(pendingKeys, new Packet("input", Action: down ? "keyDown" : "keyUp", Button: (int)m.WParam & 0xff), paste);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Waits for the previous key before sending this one, so keys leave in order. Conditions are
    /// checked again because control, tool or focus may have changed while waiting.
    /// </summary>
    private async Task ForwardKey(Task previous, Packet key, bool paste)
    {
        try
        {
            await previous;
            // With the paste flag, clipboard text is sent before the key, so the remote paste sees
            // the new text.
            if (paste) await SendClipboard();
            if (!IsDisposed && control && annotationTool == "control" && picture.ContainsFocus) await send(key);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or System.Net.WebSockets.WebSocketException) { }
    }

    /// <summary>
    /// Copies into a new Bitmap so the result no longer depends on the stream, which is disposed
    /// when this method returns.
    /// </summary>
    public static Bitmap DecodeFrame(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        using var decoded = Image.FromStream(stream);
        return new Bitmap(decoded);
    }

    /// <summary>
    /// Shows a decoded frame, feeds an active recording, replaces and disposes the previous image,
    /// and updates the per-second throughput label.
    /// </summary>
    public void SetFrame(Bitmap image, int bytes)
    {
        hasReceivedFrame = true;
        RecordFrame(image);
        lastFrameBytes = bytes;
        var previous = picture.Image;
        // Layout is recomputed only when frame dimensions change, not on every frame.
        var scaleChanged = previous?.Size != image.Size;
        picture.Image = image;
        previous?.Dispose();
        if (scaleChanged) ArrangePicture();
        receivedFrames++;
        receivedBytes += bytes;
        var elapsed = Environment.TickCount64 - metricsStart;
        // Example: 30 frames totalling 3,072,000 bytes in 1000 ms show "30.0 kare/sn • 3000
        // KB/sn".
        if (elapsed >= 1000)
        {
            metrics.Text = $"{receivedFrames * 1000.0 / elapsed:F1} kare/sn • {receivedBytes * 1000.0 / elapsed / 1024.0:F0} KB/sn";
            receivedFrames = 0; receivedBytes = 0; metricsStart = Environment.TickCount64;
        }
    }

    /// <summary>
    /// Fit scale never enlarges beyond 1. Example: a 1920x1080 image in a 960x600 viewport gives
    /// min(0.5, 0.556) = 0.5.
    /// </summary>
    private double FitScale => picture.Image is null ? 1 : Math.Min(1.0, Math.Min((double)Math.Max(1, viewport.ClientSize.Width) / picture.Image.Width, (double)Math.Max(1, viewport.ClientSize.Height) / picture.Image.Height));

    private void ChangeZoom(double multiplier)
    {
        // Starts from the fit scale when no fixed zoom exists. Example: fit 0.5 times 1.25 gives
        // 0.625, and the result is always kept between 0.1 and 4.
        zoomScale = Math.Clamp((zoomScale ?? FitScale) * multiplier, 0.1, 4);
        ArrangePicture();
    }

    /// <summary>
    /// Sizes the picture for the current scale and centers it when it is smaller than the viewport.
    /// </summary>
    private void ArrangePicture()
    {
        if (arranging || picture.Image is not { } image) return;
        arranging = true;
        try
        {
            var scale = zoomScale ?? FitScale;
            var size = new Size(Math.Max(1, (int)Math.Round(image.Width * scale)), Math.Max(1, (int)Math.Round(image.Height * scale)));
            // Scroll range is set only for a fixed zoom. Fit mode never scrolls.
            viewport.AutoScrollMinSize = zoomScale is null ? Size.Empty : size;
            // In fit mode the scale is taken again after the scroll range change, and the size is
            // truncated rather than rounded so it never exceeds the viewport.
            if (zoomScale is null)
            {
                viewport.AutoScrollPosition = Point.Empty;
                scale = FitScale;
                size = new(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
            }
            picture.Size = size;
            // AutoScrollPosition is zero or negative, so adding it shifts the picture with the
            // scroll offset, while the centering margin only applies when there is free space.
            picture.Location = new(
                Math.Max(0, (viewport.ClientSize.Width - size.Width) / 2) + viewport.AutoScrollPosition.X,
                Math.Max(0, (viewport.ClientSize.Height - size.Height) / 2) + viewport.AutoScrollPosition.Y);
            zoomLabel.Text = $"%{scale * 100:F0}";
        }
        finally { arranging = false; }
    }

    /// <summary>
    /// Sends mouse events as positions relative to the displayed picture, from 0 to 1, so the
    /// remote side can map them at any zoom.
    /// </summary>
    private async Task Mouse(string action, MouseEventArgs e)
    {
        if (!control || annotationTool != "control" || picture.Image is null) return;
        var x = (double)e.X / Math.Max(1, picture.Width);
        var y = (double)e.Y / Math.Max(1, picture.Height);
        // Moves and presses outside the picture are dropped, but a release is always sent, clamped
        // to the edge, so a button pressed inside is not left held.
        if (action != "up" && (x < 0 || y < 0 || x > 1 || y > 1)) return;
        var packet = new Packet("input", Action: action, X: Math.Clamp(x, 0, 1), Y: Math.Clamp(y, 0, 1), Button: e.Button == MouseButtons.Right ? 2 : 1);
        // Moves only replace the pending move for the timer; presses and releases are sent at
        // once.
        if (action == "move") pendingMove = packet; else await send(packet);
    }

    /// <summary>
    /// Counts every frame received, including ones skipped while minimized or superseded.
    /// </summary>
    internal long ReceivedFrameCount => frameRevision;

    /// <summary>
    /// While recording, each frame is decoded and returned as a task so none are skipped. Otherwise
    /// the frame only replaces the pending one, and a drain loop starts if none is running.
    /// </summary>
    internal Task AcceptFrame(byte[] data, CancellationToken token)
    {
        if (recording is not null) return ReceiveFrame(data, token);
        pendingFrame = (data, token);
        if (!decodingFrame) _ = DrawLatestFrames();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Decodes pending frames one at a time until none is left; a frame that arrives during
    /// decoding is picked up by the next loop pass.
    /// </summary>
    private async Task DrawLatestFrames()
    {
        decodingFrame = true;
        try
        {
            // Decoding and display errors for one frame are swallowed so the loop continues with
            // the next frame.
            while (!IsDisposed && pendingFrame is { } frame)
            {
                pendingFrame = null;
                try { await ReceiveFrame(frame.Data, frame.Token); }
                catch (Exception ex) when (ex is ArgumentException or IOException or ObjectDisposedException or OperationCanceledException or System.Runtime.InteropServices.ExternalException) { }
            }
        }
        finally { decodingFrame = false; pendingFrame = null; }
    }

    public async Task ReceiveFrame(byte[] data, CancellationToken token)
    {
        // Reserves this frame's revision before any await, so a later frame can supersede it.
        var revision = ++frameRevision;
        // While minimized and not recording, decoding is skipped and only the newest raw frame is
        // kept.
        if (WindowState == FormWindowState.Minimized && recording is null)
        {
            suspendedFrame = data;
            return;
        }
        suspendedFrame = null;
        var image = await Task.Run(() => DecodeFrame(data), token);
        // Drops the decoded image if the form closed, a newer frame arrived or the caller
        // cancelled.
        if (IsDisposed || revision != frameRevision || token.IsCancellationRequested)
        {
            image.Dispose();
            return;
        }
        SetFrame(image, data.Length);
    }

    private void SetupScreenRendering()
    {
        Resize += async (_, _) =>
        {
            // On restore from minimized, the frame kept while minimized is decoded and shown,
            // unless a newer frame has arrived by then.
            if (WindowState == FormWindowState.Minimized || suspendedFrame is not { } data) return;
            var revision = frameRevision;
            suspendedFrame = null;
            try
            {
                var image = await Task.Run(() => DecodeFrame(data));
                if (IsDisposed || revision != frameRevision) { image.Dispose(); return; }
                SetFrame(image, data.Length);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or ObjectDisposedException) { }
        };
        // Clears buffered frames so no decoded image is shown after close.
        FormClosed += (_, _) =>
        {
            suspendedFrame = null;
            pendingFrame = null;
        };
    }

    /// <summary>
    /// Features is a semicolon-separated list, and this requires an exact "end-note-v1" entry.
    /// </summary>
    internal bool ConfirmsEndSessionNote => description?.Features.Split(';').Contains(EndSessionNote.Capability, StringComparer.Ordinal) == true;
    internal bool PersistentAccess => description?.Persistent == true;
    internal string? DeviceIdentityKey => description?.DeviceKey;

    internal void SetFreeLimit(long seconds, long remaining)
    {
        // Converts the remaining seconds into an absolute tick deadline, so later updates need no
        // countdown state.
        freeLimitTick = Environment.TickCount64 + seconds * 1000L;
        freeRemaining = remaining;
        freeLimit.Visible = true;
        UpdateFreeLimit();
    }

    private void UpdateFreeLimit()
    {
        // Does nothing until SetFreeLimit has set a deadline.
        if (freeLimitTick <= 0) return;
        var left = TimeSpan.FromMilliseconds(Math.Max(0, freeLimitTick - Environment.TickCount64));
        var owner = freeLimit.Owner;
        // In the last 30 seconds the toolbar background turns coral on even seconds, so it blinks
        // once per second as featureTimer ticks.
        if (owner is not null) owner.BackColor = left.TotalSeconds <= 30 && (int)left.TotalSeconds % 2 == 0 ? Color.LightCoral : SystemColors.Control;
        freeLimit.Text = $"Ücretsiz: {left:mm\\:ss} · {freeRemaining}/6 hak";
    }

    /// <summary>
    /// Wraps a remote support action and optional text in an "assist" packet.
    /// </summary>
    private async Task Assist(string action, string? data = null) => await send(new Packet("assist", Action: action, Data: data));

    /// <summary>
    /// Builds the monitor, latency and tools controls, and starts the latency probe timer and
    /// clipboard polling.
    /// </summary>
    private void SetupFeatureToolbar(ToolStrip toolbar, string customerId, string? serverUrl)
    {
        monitorSelector.Items.Add("Ana ekran");
        monitorSelector.SelectedIndex = 0;
        monitorSelector.SelectedIndexChanged += async (_, _) =>
        {
            // Nothing is sent until a description exists, and the chosen monitor's Id travels in
            // the Quality field.
            if (description is { } info && monitorSelector.SelectedIndex >= 0 && monitorSelector.SelectedIndex < info.Monitors.Length)
                await send(new Packet("input", Action: "monitor", Quality: info.Monitors[monitorSelector.SelectedIndex].Id));
        };
        toolbar.Items.Add(new ToolStripLabel("Ekran:"));
        toolbar.Items.Add(monitorSelector);
        toolbar.Items.Add(latency);
        toolbar.Items.Add(new ToolStripSeparator());
        var advanced = new ToolStripDropDownButton("Araçlar");
        toolbar.Items.Add(advanced);
        SetupSupportTools(toolbar, advanced, customerId, serverUrl);
        advanced.DropDownItems.Add("Açık portlar", null, async (_, _) => await Assist("port-status"));
        advanced.DropDownItems.Add("Panoyu karşıya gönder", null, async (_, _) => await SendClipboard(true));
        advanced.DropDownItems.Add("Karşı panoyu al", null, async (_, _) => { if (control) await Assist("clipboard-get"); });
        clipboardMenu.CheckedChanged += (_, _) => RefreshClipboardSync();
        advanced.DropDownItems.Add(clipboardMenu);
        advanced.DropDownItems.Add("Bilgisayar bilgileri", null, (_, _) =>
        {
            if (description is not { } info) return;
            var computer = info.Computer;
            // Byte counts are divided by 1024³ to give GB, e.g. 17,179,869,184 bytes shows 16.0
            // GB.
            MessageBox.Show(this, $"Bilgisayar: {computer.Name}\nWindows: {computer.Windows}\nİşlemci: {computer.Processor}\nRAM: {computer.MemoryBytes / 1_073_741_824.0:F1} GB\n\n" + string.Join("\n", computer.Disks.Select(d => $"{d.Name}  Boş: {d.FreeBytes / 1_073_741_824.0:F1} / {d.TotalBytes / 1_073_741_824.0:F1} GB")), "Bilgisayar bilgileri");
        });
        advanced.DropDownItems.Add("Destek notları ve geçmiş", null, async (_, _) => await Program.OpenSupportHistory(customerId, serverUrl, reportTenant));
        advanced.DropDownItems.Add("Yeniden başlat ve bağlan", null, async (_, _) =>
        {
            // Requires either restart capability. The prompt text depends on CanRestart, and the
            // default button is No.
            if (description?.CanRestart != true && description?.CanRestartOnce != true) { MessageBox.Show(this, "Tek seferlik yeniden bağlantı için karşı bilgisayarda güncel Heh Süper sürümü gerekli."); return; }
            var text = description.CanRestart ? "Karşı bilgisayar 10 saniye sonra yeniden başlatılacak. Devam edilsin mi?" : "Karşı bilgisayara bir yeniden başlatma onayı gönderilecek. Kullanıcı Windows’a tekrar giriş yapınca bağlantı yeniden denenecek. Devam edilsin mi?";
            if (MessageBox.Show(this, text, "Yeniden başlat", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes) await Assist("restart");
        });
        featureTimer.Tick += async (_, _) =>
        {
            UpdateFreeLimit();
            try
            {
                // A probe is sent when none is outstanding or the last one is more than 10 s old.
                // Since a reply stops the watch, a new probe follows on the next one-second tick
                // after each reply.
                if (!pingWatch.IsRunning || pingWatch.ElapsedMilliseconds > 10000)
                {
                    pingWatch.Restart();
                    // Each probe carries a new sequence number, so FeatureReply ignores late
                    // replies to older probes.
                    await send(new Packet("assist", Action: "probe", Offset: ++pingSequence));
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or System.Net.WebSockets.WebSocketException) { }
        };
        outgoingClipboard.Tick += async (_, _) =>
        {
            // Ticks are skipped while a send is running instead of queuing behind the gate.
            if (clipboardSendGate.CurrentCount > 0) await SendClipboard();
        };
        // Activating this window lets it take clipboard sync over from another viewer.
        Activated += (_, _) => RefreshClipboardSync();
        featureTimer.Start();
        FormClosed += (_, _) =>
        {
            // Releases the shared clipboard slot if this window holds it.
            if (ReferenceEquals(clipboardTarget, this)) clipboardTarget = null;
            featureTimer.Dispose();
            outgoingClipboard.Dispose();
        };
    }

    /// <summary>
    /// Runs only if the remote lists "clipboard-changes-v1". Decides whether this viewer holds the
    /// shared clipboard slot and turns polling on or off to match.
    /// </summary>
    private void RefreshClipboardSync()
    {
        if (description?.Features.Split(';').Contains(SessionClipboard.Capability, StringComparer.Ordinal) != true) return;
        clipboardMenu.Enabled = control;
        var wanted = control && clipboardMenu.Checked;
        // The slot is taken when it is free or this window is active. The previous holder is
        // switched off, so only one viewer polls.
        if (wanted && (clipboardTarget is null || Form.ActiveForm == this) && !ReferenceEquals(clipboardTarget, this))
        {
            var previous = clipboardTarget;
            clipboardTarget = this;
            previous?.SetClipboardSync(false);
        }
        else if (!wanted && ReferenceEquals(clipboardTarget, this)) clipboardTarget = null;
        // Polling is on only while sync is wanted and this window holds the slot.
        SetClipboardSync(wanted && ReferenceEquals(clipboardTarget, this));
    }

    private void SetClipboardSync(bool active)
    {
        // Repeated calls with the same state do nothing, so the remote side is not told again.
        if (active == outgoingClipboard.Enabled) return;
        // Takes the current sequence as already seen, so turning sync on does not send content
        // copied earlier.
        viewerClipboardSequence = SessionClipboard.GetClipboardSequenceNumber();
        outgoingClipboard.Enabled = active;
        // The remote watch request is fired without waiting, and send errors are swallowed in
        // WatchClipboard.
        _ = WatchClipboard(active);
    }

    private async Task WatchClipboard(bool active)
    {
        try { await Assist("clipboard-watch", active ? "changes" : "off"); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or System.Net.WebSockets.WebSocketException) { }
    }

    /// <summary>
    /// Sends local clipboard text to the remote side. force is used by the menu command to send
    /// even when polling is off or the content was already sent.
    /// </summary>
    private async Task SendClipboard(bool force = false)
    {
        if (!control || !force && !outgoingClipboard.Enabled) return;
        // Conditions are checked again after the wait, because the form may have closed or control
        // changed meanwhile.
        await clipboardSendGate.WaitAsync();
        try
        {
            if (IsDisposed || !control || !force && !outgoingClipboard.Enabled) return;
            var before = SessionClipboard.GetClipboardSequenceNumber();
            // Sequence 0 is skipped, and without force an unchanged sequence means nothing new to
            // send.
            if (before == 0 || !force && before == viewerClipboardSequence) return;
            var text = SessionClipboard.ReadText();
            // If the clipboard changed during the read, the text may not match the numbered
            // content, so the send is left to the next tick.
            if (SessionClipboard.GetClipboardSequenceNumber() != before) return;
            viewerClipboardSequence = before;
            // Only text of 1 to 7000 characters is sent. Larger text is reported only for forced
            // sends, and empty text is ignored.
            if (text is { Length: > 0 and <= SessionClipboard.MaximumTextLength }) await Assist("clipboard-set", text);
            else if (force && text?.Length > SessionClipboard.MaximumTextLength) Chat.SetStatus("Ortak pano en fazla 7000 karakter aktarır.");
        }
        catch (System.Runtime.InteropServices.ExternalException) { if (force) Chat.SetStatus("Pano meşgul; yeniden deneyin."); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or System.Net.WebSockets.WebSocketException) { }
        finally { clipboardSendGate.Release(); }
    }

    /// <summary>
    /// Stores remote capabilities, fills the monitor list and re-evaluates clipboard sync, which
    /// depends on the feature list.
    /// </summary>
    public void SetDescription(SessionDescription info)
    {
        description = info;
        monitorSelector.Items.Clear();
        foreach (var monitor in info.Monitors) monitorSelector.Items.Add(monitor.Name);
        // Selecting the first entry after clearing fires the handler above, which sends that
        // monitor's Id.
        if (monitorSelector.Items.Count > 0) monitorSelector.SelectedIndex = 0;
        RefreshClipboardSync();
    }

    /// <summary>
    /// Handles "assist" replies: port status, support-tool results, latency, incoming clipboard
    /// text and errors.
    /// </summary>
    public async Task FeatureReply(Packet packet)
    {
        if (packet.Action == "port-status")
        {
            MessageBox.Show(this, "Karşı bilgisayarda dinleyen adresler (— = kapalı)\n0.0.0.0 ve :: tüm arayüzlerdir.\n\n" + packet.Data, "Açık portlar");
            return;
        }
        SupportToolReply(packet);
        // Only a reply carrying the current probe number counts, so elapsed time belongs to that
        // probe.
        if ((packet.Type == "latency" || packet.Action == "probe") && packet.Offset == pingSequence)
        {
            pingWatch.Stop();
            var elapsed = pingWatch.ElapsedMilliseconds;
            latency.Text = $"Gecikme: {elapsed} ms";
            // Automatic quality switches at most once every 8 s.
            if (autoQuality && Environment.TickCount64 - qualityChanged > 8000)
            {
                // Over 220 ms selects fast; so does over 110 ms with the last frame above 220,000
                // bytes. Example: 150 ms with a 300,000-byte frame gives "fast", but with a
                // 100,000-byte frame gives "balanced".
                var wanted = elapsed > 220 || (elapsed > 110 && lastFrameBytes > 220_000) ? "fast" : "balanced";
                if (wanted != selectedQuality)
                {
                    selectedQuality = wanted;
                    qualityChanged = Environment.TickCount64;
                    await send(new Packet("input", Quality: wanted, Action: "quality"));
                }
            }
        }
        else if (control && (packet.Action == "clipboard" || (packet.Action == "clipboard-change" && outgoingClipboard.Enabled)) && packet.Data is { Length: > 0 and <= SessionClipboard.MaximumTextLength } text)
        {
            // Records the new sequence right after writing, so the polling timer does not send the
            // same text back.
            try { Clipboard.SetText(text); viewerClipboardSequence = SessionClipboard.GetClipboardSequenceNumber(); }
            catch (System.Runtime.InteropServices.ExternalException) { Chat.SetStatus("Pano meşgul; yeniden deneyin."); }
        }
        else if (packet.Action == "error") MessageBox.Show(this, packet.Data, "İşlem yapılamadı");
    }

    /// <summary>
    /// The report is created once with a fresh id and start time. Each read returns a `with` copy
    /// carrying the current end time and session seconds, leaving the stored report unchanged.
    /// </summary>
    private ServiceReport Report => (serviceReport ??= new ServiceReport(Guid.NewGuid().ToString("N"), supportDevice, supportServer, startedUtc, DateTime.UtcNow, 0, Program.PersonnelName, "", "", "", reportTenant)) with
    {
        EndedUtc = DateTime.UtcNow,
        Seconds = connectionTime.Elapsed.TotalSeconds,
    };

    /// <summary>
    /// Adds task manager, Ctrl+Alt+Del, elevation, service report and recording controls, and
    /// records the device and server used in the report.
    /// </summary>
    private void SetupSupportTools(ToolStrip toolbar, ToolStripDropDownButton advanced, string device, string? server)
    {
        supportDevice = device;
        supportServer = server ?? "";
        advanced.DropDownItems.Add("Görev yöneticisi", null, (_, _) =>
        {
            // Checks by substring in the feature string, not by list entry.
            if (description?.Features.Contains("tasks-v1") != true) { MessageBox.Show(this, "Karşı istemciyi 0.17 veya üstüne güncelleyin."); return; }
            // An open task window is reused instead of opening a second one.
            if (tasks is { IsDisposed: false }) { tasks.Activate(); return; }
            // Task window actions travel as "assist" packets with an optional offset, and their
            // results come back through SupportToolReply.
            tasks = new RemoteTasksForm(async (action, data, offset) => await send(new Packet("assist", Action: action, Data: data, Offset: offset)), control);
            tasks.Show(this);
        });
        sas.Enabled = control;
        sas.Click += async (_, _) =>
        {
            // Ctrl+Alt+Del is sent only when the remote reports its Windows service.
            if (description?.Service != true) { MessageBox.Show(this, "Önce karşı bilgisayarda Windows servisini kurun. Personel girişi gerekir."); return; }
            await SafeAssist("sas");
        };
        toolbar.Items.Add(new ToolStripSeparator());
        toolbar.Items.Add(sas);
        toolbar.Items.Add(new ToolStripSeparator());
        advanced.DropDownItems.Add("Yönetici / servis moduna geç", null, async (_, _) =>
        {
            // Elevation needs control, a staff login, no existing service and persistent access,
            // checked in that order.
            if (!control || !Program.Authenticated) { MessageBox.Show(this, "Kontrol yetkisi ve personel girişi gerekir."); return; }
            if (description?.Service == true) { MessageBox.Show(this, "Karşı uygulama zaten Windows servisiyle yönetici olarak çalışıyor."); return; }
            if (description?.Persistent != true) { MessageBox.Show(this, "Önce müşteride sabit erişimi açın."); return; }
            if (MessageBox.Show(this, "Karşı bilgisayarda Windows servisi kurulacak ve yerel UAC onayı istenecek. Onaydan sonra aynı ID'ye otomatik yeniden bağlanılacak. Devam edilsin mi?", "Yönetici modu", MessageBoxButtons.YesNo) == DialogResult.Yes) await SafeAssist("elevate");
        });
        advanced.DropDownItems.Add("Servis formu", null, (_, _) =>
        {
            // The form's callback replaces the stored report, so later reads and the final draft
            // keep the edits.
            using var form = new ServiceReportForm(Report, value => serviceReport = value);
            form.ShowDialog(this);
        });
        advanced.DropDownItems.Add("Kaydedilmiş servis formları", null, (_, _) => Program.OpenReportArchive(this));
        recordButton.Click += async (_, _) =>
        {
            // A second click stops an active recording or cancels one still waiting for remote
            // acceptance, and tells the remote side.
            if (recording is not null || recordingPath is not null) { StopRecording(); await SafeAssist("recording-stop"); return; }
            if (description?.Features.Contains("recording-v1") != true) { MessageBox.Show(this, "Görünür kayıt bildirimi için karşı istemciyi 0.17 veya üstüne güncelleyin."); return; }
            using var dialog = new SaveFileDialog { Filter = "Video (MJPEG AVI)|*.avi", FileName = $"HehSuper-{device}-{DateTime.Now:yyyyMMdd-HHmmss}.avi" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Only the path is stored here. The file is created after the remote side replies that
            // the customer was notified.
            recordingPath = dialog.FileName;
            recordButton.Text = "Kaydı iptal et";
            recordingStatus.Text = "Karşı tarafa kayıt bildiriliyor…";
            await SafeAssist("recording-start");
        };
        toolbar.Items.Add(recordButton);
        toolbar.Items.Add(recordingStatus);
        // Stopping on close finalizes the recording file and closes the task window.
        FormClosed += (_, _) => { StopRecording(); tasks?.Close(); };
    }

    /// <summary>
    /// Sends an assist action and reports send errors in chat. A failed recording start also clears
    /// the pending recording state.
    /// </summary>
    private async Task SafeAssist(string action)
    {
        try { await Assist(action); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or System.Net.WebSockets.WebSocketException) { Chat.SetStatus(ex.Message); if (action == "recording-start") StopRecording(); }
    }

    /// <summary>
    /// Saves the service report draft once per window, optionally opening it, and only if at least
    /// one frame was shown.
    /// </summary>
    public void FinishSupportReport(bool show)
    {
        if (reportFinished || !hasReceivedFrame || Program.CheckMode) return;
        // Marked finished before saving, so a failed save is not retried on a later call.
        reportFinished = true;
        try
        {
            var report = Report;
            report.SaveDraft();
            if (show) Program.OpenReport(report);
        }
        catch (Exception ex) { Chat.SetStatus("Servis formu: " + ex.Message); }
    }

    /// <summary>
    /// Adds a frame to an active recording. On write failure it stops locally, tells the remote
    /// side and shows the reason.
    /// </summary>
    private void RecordFrame(Bitmap image)
    {
        if (recording is null) return;
        try { recording.Capture(image); }
        catch (Exception ex) when (ex is IOException or System.Runtime.InteropServices.ExternalException)
        {
            StopRecording();
            _ = SafeAssist("recording-stop");
            Chat.SetStatus("Kayıt durdu: " + ex.Message);
        }
    }

    /// <summary>
    /// Clearing the path first also cancels a start still awaiting acceptance. Disposing the
    /// recording closes its file.
    /// </summary>
    private void StopRecording()
    {
        recordingPath = null;
        try { recording?.Dispose(); }
        catch (IOException ex) { Chat.SetStatus("Kayıt dosyası kapatılamadı: " + ex.Message); }
        recording = null;
        recordButton.Text = "Kaydı başlat";
        recordingStatus.Text = "";
    }

    /// <summary>
    /// Handles replies for task lists, recording handshake, notices and elevation. Several checks
    /// are independent, so one packet can match more than one.
    /// </summary>
    private void SupportToolReply(Packet packet)
    {
        // Process lists are dropped if the task window is not open.
        if (packet.Action == "process-list" && packet.Data is not null) tasks?.UpdateProcesses(JsonSerializer.Deserialize<RemoteProcessPage>(packet.Data));
        if (packet.Action == "recording-stop") StopRecording();
        // The recording is created only if the remote accepted and the technician has not
        // cancelled in the meantime.
        if (packet.Action == "recording-start" && packet.Data == "accepted" && recordingPath is not null)
        {
            try
            {
                // Width is capped at 1280 with aspect kept. Example: 1920x1080 gives 1280x720,
                // 800x600 stays 800x600, and no image yields 1280x720. Height is capped at 1440.
                var source = picture.Image; var width = Math.Min(source?.Width ?? 1280, 1280);
                var height = source is null ? 720 : Math.Max(2, (int)(source.Height * (width / (double)source.Width)));
                recording = new SessionRecording(recordingPath, width, Math.Min(height, 1440));
                recordButton.Text = "Kaydı durdur";
                recordingStatus.Text = "● KAYIT AÇIK";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                StopRecording();
                _ = SafeAssist("recording-stop");
                MessageBox.Show(this, ex.Message);
            }
        }
        if (packet.Action == "notice") Chat.SetStatus(packet.Data ?? "");
        if (packet.Action == "elevate") Chat.SetStatus("Karşı bilgisayarda UAC onayı bekleniyor; onaydan sonra yeniden bağlanılacak.");
        // An error while a start is pending cancels that start.
        if (packet.Action == "error" && recordingPath is not null && recording is null) StopRecording();
    }

    /// <summary>
    /// Drops any pending move and, with control, tells the remote side to release held input.
    /// </summary>
    internal async Task ReleaseHeldInput()
    {
        pendingMove = null;
        if (control) await send(new Packet("input", Action: "release"));
    }

    /// <summary>
    /// A reconnect reaches a new session whose host watches no clipboard yet, so polling starts
    /// over and, with sync wanted, the watch request goes out again.
    /// </summary>
    internal void Reconnected(bool value)
    {
        outgoingClipboard.Stop();
        SetControl(value);
    }

    /// <summary>
    /// Clipboard sync and the Ctrl+Alt+Del button depend on control, so they follow it, and a
    /// queued move is dropped.
    /// </summary>
    internal void SetControl(bool value)
    {
        pendingMove = null;
        control = sas.Enabled = value;
        RefreshClipboardSync();
        Text = "Heh Süper · " + (value ? "Fare/klavye kontrolü sizde" : "İzleme modu");
    }

    /// <summary>
    /// Shows an annotation from JSON and restarts the 5-second timer that hides it. A "clear" kind
    /// removes the current one, and parse errors are ignored.
    /// </summary>
    internal void ShowAnnotation(string data)
    {
        try
        {
            using var document = JsonDocument.Parse(data ?? "{}");
            annotation = document.RootElement.Clone();
            if (annotation.Value.GetProperty("kind").GetString() == "clear") annotation = null;
            picture.Invalidate();
            annotationTimer.Stop();
            // Stop followed by Start restarts the countdown, so each annotation stays for the full
            // 5 seconds.
            annotationTimer.Start();
        }
        catch { }
    }

    /// <summary>
    /// Adds tool selection, clear and request-control buttons, and wires drawing of annotations as
    /// drag gestures over the picture.
    /// </summary>
    private void SetupAnnotations(ToolStrip toolbar)
    {
        var tools = new ToolStripDropDownButton("Ekranda işaretle");
        foreach (var (key, text) in new (string Key, string Text)[]
        {
            ("control","Fare / klavye"),("pointer","Tarif modu · buraya tıklayın"),("arrow","Ok"),("circle","Çember")
        })
            tools.DropDownItems.Add(text, null, async (_, _) =>
            {
                // Switching tools sends a release first, so nothing stays held remotely when
                // clicks stop being forwarded.
                pendingMove = null;
                await send(new Packet("input", Action: "release"));
                annotationTool = key;
                picture.Cursor = key == "control" ? Cursors.Default : Cursors.Cross;
                tools.Text = key == "pointer" ? "Tarif modu açık" : "Ekranda işaretle";
            });
        tools.DropDownItems.Add("Temizle", null, async (_, _) =>
        {
            // Clears locally first, then asks the remote side to clear too.
            ShowAnnotation("{\"kind\":\"clear\"}");
            await send(new Packet("annotation", Data: "{\"kind\":\"clear\"}"));
        });
        toolbar.Items.Add(tools);
        var askControl = new ToolStripButton("Kontrol iste");
        askControl.Click += async (_, _) => await send(new Packet("control-request"));
        toolbar.Items.Add(askControl);
        // A drag starts only with an annotation tool, and mouse forwarding ignores it because the
        // tool is not "control".
        picture.MouseDown += (_, e) => { if (annotationTool != "control") annotationStart = e.Location; };
        picture.MouseUp += async (_, e) =>
        {
            if (annotationStart is not { } start) return;
            annotationStart = null;
            // End points are clamped to the picture, from 0 to 1, matching the coordinate scheme
            // used for mouse input.
            double px(int x) => Math.Clamp((double)x / Math.Max(1, picture.Width), 0, 1);
            double py(int y) => Math.Clamp((double)y / Math.Max(1, picture.Height), 0, 1);
            // Example: dragging from (100, 50) to (300, 150) on a 400x200 picture sends x 0.25, y
            // 0.25, x2 0.75, y2 0.75.
            var data = JsonSerializer.Serialize(new { kind = annotationTool, x = px(start.X), y = py(start.Y), x2 = px(e.X), y2 = py(e.Y) });
            ShowAnnotation(data);
            await send(new Packet("annotation", Data: data));
        };
        // The overlay is drawn over the stretched frame in picture coordinates on every repaint.
        picture.Paint += (_, e) => { if (annotation is { } drawn) AnnotationOverlay.Draw(e.Graphics, picture.ClientRectangle, drawn); };
        // Expiry clears the annotation and repaints, which removes the overlay.
        annotationTimer.Tick += (_, _) => { annotation = null; picture.Invalidate(); annotationTimer.Stop(); };
        FormClosed += (_, _) => annotationTimer.Dispose();
    }
}
