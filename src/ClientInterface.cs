/*
 * Builds parts of the client's interface: a per-user, per-session, per-server single-instance
 * guard that forwards a "show" request to the running copy, the brand logo, icon and header, and a
 * chat dock hosted in a borderless corner window. The chat dock keeps up to 100 lines of history
 * per peer, counts unread incoming lines and hands text and dropped files to send delegates
 * supplied by its owner. The corner window follows an anchor form's screen, shows or hides with
 * its active flag and the anchor's state, and resizes whenever the dock expands or collapses.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;

[assembly: System.Reflection.AssemblyVersion("0.23.24.0")]

/// <summary>
/// Must run before any window is created, because Windows Forms rejects
/// SetCompatibleTextRenderingDefault once a window exists.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}

namespace JaldaRio
{
/// <summary>
/// The first instance for a key owns a named mutex and a hidden message-only-style window titled
/// with the key; later instances find that window by title and post it the registered message.
/// </summary>
sealed class BackgroundInstance : NativeWindow, IDisposable
{
    readonly Mutex mutex;
    readonly string caption;
    readonly Action activate;
    readonly uint message;
    [DllImport("user32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern uint RegisterWindowMessage(string text);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern IntPtr FindWindow(string className, string title);
    [DllImport("user32.dll", SetLastError=true)] static extern bool PostMessage(IntPtr window, uint message, IntPtr wparam, IntPtr lparam);
    public bool AlreadyRunning { get; }
    public BackgroundInstance(string server, Action activate)
    {
        this.activate = activate;
        // The key joins domain user, session id and the server URL with any trailing slash removed
        // and lowercased, so the same server written with different case or a trailing slash maps
        // to one instance; an invalid URL makes the Uri constructor throw.
        string key = Environment.UserDomainName + "\\" + Environment.UserName + ":" + Process.GetCurrentProcess().SessionId + ":" + new Uri(server).AbsoluteUri.TrimEnd('/').ToLowerInvariant();
        // Hex of the SHA-256 digest cut to 24 characters (12 bytes) gives a fixed-length name that
        // is used as window title, message name and mutex name.
        caption = "HehSuper.UI." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0,24);
        message = RegisterWindowMessage(caption + ".Show");
        if (message == 0) throw new Win32Exception();
        // Initially owned, so when created is false another process already holds the mutex and
        // this one must not create the window.
        mutex = new Mutex(true, "Local\\" + caption, out bool created);
        AlreadyRunning = !created;
        if (created) CreateHandle(new CreateParams { Caption = caption, Style = 0, ExStyle = 0x80 });
    }
    public void ShowExisting()
    {
        IntPtr window = FindWindow(null, caption);
        // Falls back to a message box when no window with the title exists or posting fails.
        if (window != IntPtr.Zero && PostMessage(window, message, IntPtr.Zero, IntPtr.Zero)) return;
        MessageBox.Show("Heh Süper zaten arka planda çalışıyor. Saatin yanındaki HS simgesinden açabilirsiniz.");
    }
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == message) { activate(); m.Result = IntPtr.Zero; return; }
        base.WndProc(ref m);
    }
    /// <summary>
    /// Only the owning instance created the window and holds the mutex, so only it destroys and
    /// releases them.
    /// </summary>
    public void Dispose() { if (!AlreadyRunning) { DestroyHandle(); mutex.ReleaseMutex(); } mutex.Dispose(); }
}

static class Brand
{
    public const string Name="Heh Süper Uzak Masaüstü Bağlantısı";
    /// <summary>
    /// Loaded once from the embedded resource and copied into a new Bitmap so the image no longer
    /// depends on the stream closed at the end of LoadLogo.
    /// </summary>
    static readonly Image Logo = LoadLogo();
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr icon);
    static Image LoadLogo()
    {
        using var stream = typeof(Brand).Assembly.GetManifestResourceStream("JaldaRio.Assets.hs-logo.png")!;
        using var source = Image.FromStream(stream);
        return new Bitmap(source);
    }
    public static string VersionLabel => "v" + typeof(Brand).Assembly.GetName().Version!.ToString(3);
    public static readonly Color Background = Color.FromArgb(237,246,240), Green=Color.FromArgb(20,132,82);
    public static Icon CreateIcon()
    {
        using var bitmap=new Bitmap(64,64); using(var g=Graphics.FromImage(bitmap)) DrawMark(g,new Rectangle(0,0,64,64));
        // GetHicon allocates a native icon handle; the clone keeps its own copy so the handle can
        // be destroyed in finally.
        IntPtr h=bitmap.GetHicon(); try { using var icon=Icon.FromHandle(h); return (Icon)icon.Clone(); } finally { DestroyIcon(h); }
    }
    public static void DrawMark(Graphics g,Rectangle r)
    {
        g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(Logo,r);
    }
    public static Control Header(bool compact=false)=>new BrandHeader(compact);
    sealed class BrandHeader:Control
    {
        readonly bool compact;
        public BrandHeader(bool compact)
        {
            this.compact=compact;
            Size = new Size(820,compact?64:90);
            DoubleBuffered=true;
            Margin = new Padding(0,0,0,8);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // A horizontal gradient at angle 0 from dark to lighter green across the full width.
            using var brush=new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle,Color.FromArgb(10,58,41),Color.FromArgb(21,106,68),0F);
            e.Graphics.FillRectangle(brush,ClientRectangle);
            // Compact mode uses a 64-pixel-high header with smaller logo, fonts and text offsets;
            // full mode is 90 pixels high.
            DrawMark(e.Graphics,compact?new Rectangle(12,9,46,46):new Rectangle(14,12,66,66));
            using var title=new Font("Segoe UI",compact?18:23,FontStyle.Bold); using var small=new Font("Segoe UI",compact?9:12);
            e.Graphics.DrawString("HEH SÜPER",title,Brushes.White,compact?72F:98F,compact?5F:8F);
            using var muted=new SolidBrush(Color.FromArgb(186,238,207));
            e.Graphics.DrawString("Uzak Masaüstü Bağlantısı",small,muted,compact?74F:101F,compact?39F:52F);
        }
    }
}

/// <summary>
/// Collapsed it shows only a 110x34 toggle button; expanded it shows the peer list, history, status
/// line and input row.
/// </summary>
sealed class ChatDock : UserControl
{
    readonly Button toggle; readonly Panel panel; readonly ComboBox people; readonly TextBox history, input; readonly Label status;
    /// <summary>
    /// History per peer id, each queue capped at 100 lines by Add.
    /// </summary>
    readonly Dictionary<string, Queue<string>> messages = new();
    readonly Func<string, string, Task> send; readonly Func<string,string[],Task> files;
    bool expanded, uploading, sending; int unread;
    internal bool Expanded => expanded;
    internal bool HasPeers => people.Items.Count > 0;
    internal event EventHandler? ExpandedChanged;
    public ChatDock(Func<string, string, Task> send, Func<string,string[],Task> files)
    {
        toggle=new Button{Text="Sohbet",Dock=DockStyle.Bottom,Height=34,BackColor=Brand.Green,ForeColor=Color.White,FlatStyle=FlatStyle.Flat, AccessibleName="Sohbeti aç veya kapat", TextImageRelation=TextImageRelation.ImageBeforeText};
        panel=new Panel{Dock=DockStyle.Fill,Padding=new Padding(6),BackColor=Color.White};
        people=new ComboBox{Dock=DockStyle.Top,DropDownStyle=ComboBoxStyle.DropDownList,Height=30};
        history=new TextBox{Name="ChatHistory",Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Color.White};
        input=new TextBox{Name="ChatInput",Dock=DockStyle.Fill,MaxLength=4000};
        status=new Label{Dock=DockStyle.Bottom,Height=34,AutoEllipsis=true,Text="Dosyayı sohbetin üzerine sürükleyip bırakın."};
        this.send=send;this.files=files;
        Name="ChatDock";Font=new("Segoe UI",10F);Size=new Size(110,34);
        var image=new Bitmap(20,20);using(var g=Graphics.FromImage(image)){g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;using var pen=new Pen(Color.White,2);g.DrawRectangle(pen,2,2,15,11);g.DrawLines(pen,new[]{new Point(6,13),new Point(6,17),new Point(10,13)});}toggle.Image=image;
        var row=new TableLayoutPanel{Dock=DockStyle.Bottom,Height=36,ColumnCount=2}; row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,75));
        var sendButton=new Button{Text="Gönder",Dock=DockStyle.Fill};sendButton.Click+=async(_,_)=>await SendText();
        // The Fill-docked history is added first so the Top and Bottom controls added after it are
        // laid out first and history takes the remaining space.
        row.Controls.Add(input,0,0);row.Controls.Add(sendButton,1,0);panel.Controls.Add(history);panel.Controls.Add(status);panel.Controls.Add(row);panel.Controls.Add(people);Controls.Add(panel);Controls.Add(toggle);panel.Visible=false;
        toggle.Click+=(_,_)=>Toggle();
        people.SelectedIndexChanged+=(_,_)=>Render();
        input.KeyDown+=async(_,e)=>{if(e.KeyCode==Keys.Enter){e.SuppressKeyPress=true;await SendText();}};
        // Drag events do not reach parent controls, so every descendant and the dock itself accept
        // drops; a copy is allowed only when a peer exists and the data holds files.
        foreach(var control in Descendants(this).Prepend(this)){control.AllowDrop=true;control.DragEnter+=(_,e)=>e.Effect=people.Items.Count>0&&(e.Data?.GetDataPresent(DataFormats.FileDrop)??false)?DragDropEffects.Copy:DragDropEffects.None;control.DragDrop+=async(_,e)=>{if(e.Data?.GetData(DataFormats.FileDrop) is string[] paths)await DropFiles(paths);};}
    }
    public void SetPeers(IEnumerable<(string Id,string Name)> peers)
    {
        // Remembers the selected peer by id so the selection survives the list being rebuilt.
        string? selected=(people.SelectedItem as PeerItem)?.Id;people.Items.Clear();foreach(var p in peers)people.Items.Add(new PeerItem(p.Id,p.Name));
        // Drops history for peers no longer in the list.
        foreach(string key in messages.Keys.Where(k=>!people.Items.Cast<PeerItem>().Any(p=>p.Id==k)).ToArray())messages.Remove(key);
        // FindIndex returns -1 when the old peer is gone or nothing was selected, so the first
        // peer is chosen instead; changing the index raises SelectedIndexChanged, which re-renders
        // history.
        people.SelectedIndex=people.Items.Cast<PeerItem>().ToList().FindIndex(p=>p.Id==selected);if(people.SelectedIndex<0&&people.Items.Count>0)people.SelectedIndex=0;
        // With no peers the whole dock is hidden.
        Visible = people.Items.Count > 0;
    }
    public void TextOnly()
    {
        // Turning off AllowDrop everywhere stops DragEnter and DragDrop from firing, so no file
        // can be sent.
        foreach(var control in Descendants(this).Prepend(this))control.AllowDrop=false;
        status.Text="WebPilot bağlantısı: metin sohbeti açık, dosya aktarımı kapalı.";
    }
    public void Toggle()=>SetExpanded(!expanded,true);
    void SetExpanded(bool value,bool focus)
    {
        // Resizes itself only when undocked; when docked, the host reacts to ExpandedChanged.
        // Unread is cleared and input focused only for an explicit toggle, not for an expansion
        // caused by an incoming message.
        expanded=value;panel.Visible=expanded;if(Dock==DockStyle.None)Size=expanded?new Size(360,350):new Size(110,34);ExpandedChanged?.Invoke(this,EventArgs.Empty);if(expanded&&focus){unread=0;input.Focus();}Caption();Render();
    }
    /// <summary>
    /// An incoming message while collapsed selects the sender and expands without taking focus;
    /// when the sender is the selected peer, the unread count is cleared and Add does not raise it.
    /// </summary>
    public void Receive(string id,string name,string text){if(!expanded){int index=people.Items.Cast<PeerItem>().ToList().FindIndex(p=>p.Id==id);if(index>=0)people.SelectedIndex=index;SetExpanded(true,false);}if((people.SelectedItem as PeerItem)?.Id==id)unread=0;Add(id,name,text,true);}
    public void Notice(string id,string text,bool incoming)
    {
        Add(id,"Dosya",text,incoming);
    }
    void Add(string id,string name,string text,bool incoming)
    {
        if(!messages.TryGetValue(id,out var queue))messages[id]=queue=new();
        // Timestamps use local time as hours and minutes; the 101st line pushes out the oldest.
        queue.Enqueue($"[{DateTime.Now:HH:mm}] {name}: {text}");while(queue.Count>100)queue.Dequeue();
        // Counts only incoming lines the user cannot currently see, capped at 99.
        if(incoming)if(!expanded||(people.SelectedItem as PeerItem)?.Id!=id)unread=Math.Min(99,unread+1);
        Caption();Render();
    }
    void Caption()=>toggle.Text=expanded?"Sohbeti kapat":unread>0?$"Sohbet ({unread})":"Sohbet";
    void Render()
    {
        // Entries are separated by a blank line; with no selection or no history the box is
        // emptied.
        history.Text=people.SelectedItem is PeerItem p&&messages.TryGetValue(p.Id,out var queue)?string.Join(Environment.NewLine+Environment.NewLine,queue):"";
        // Moving the caret to the end and scrolling keeps the newest line in view.
        history.SelectionStart=history.TextLength;history.ScrollToCaret();
    }
    async Task SendText()
    {
        // The sending flag stops Enter and the button from starting a second send while one is
        // awaited.
        if(sending||people.SelectedItem is not PeerItem person||string.IsNullOrWhiteSpace(input.Text))return;
        string text=input.Text.Trim();
        sending=true;
        try
        {
            // Input is cleared and the text echoed as own message only after the send delegate
            // completes, so a failed send leaves the text in the box.
            await send(person.Id,text);input.Clear();Add(person.Id,"Ben",text,false);
        }
        catch(Exception ex) when(ex is System.IO.IOException or OperationCanceledException or System.Net.WebSockets.WebSocketException){status.Text="Gönderilemedi: "+ex.Message;}
        finally{sending=false;}
    }
    internal async Task DropFiles(string[] paths)
    {
        if(people.SelectedItem is not PeerItem p)return;
        if(uploading){status.Text="Dosya gönderimi sürüyor. Tamamlanmasını bekleyin.";return;}
        // Folders fail File.Exists, so dropping any folder rejects the whole set.
        if(paths.Length==0||paths.Any(path=>!System.IO.File.Exists(path)))
        {
            status.Text="Klasör yerine dosya bırakın.";return;
        }
        uploading=true;
        try
        {
            // Only I/O, cancellation and WebSocket errors are reported in the status line; other
            // exceptions leave the method.
            await files(p.Id,paths);
        }
        catch(Exception ex) when(ex is System.IO.IOException or OperationCanceledException or System.Net.WebSockets.WebSocketException){status.Text="Aktarım yapılamadı: "+ex.Message;}
        finally{uploading=false;}
    }
    public void SetStatus(string text)=>status.Text=text;
    /// <summary>
    /// Clears unread before collapsing, and calls Toggle only when expanded so a collapsed dock
    /// stays collapsed.
    /// </summary>
    public void Reset(){people.Items.Clear();messages.Clear();unread=0;Visible=false;if(expanded)Toggle();}
    /// <summary>
    /// The toggle's generated image belongs to this dock, so it is disposed here.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing){toggle.Image?.Dispose();}base.Dispose(disposing);}
    /// <summary>
    /// Depth-first, yielding each child before its own children.
    /// </summary>
    static IEnumerable<Control> Descendants(Control parent){foreach(Control child in parent.Controls){yield return child;foreach(var grandchild in Descendants(child))yield return grandchild;}}
    /// <summary>
    /// ToString supplies the peer name shown in the combo box.
    /// </summary>
    sealed record PeerItem(string Id,string Name){public override string ToString()=>Name;}
}

/// <summary>
/// With followsViewer it is owned by the anchor, not topmost, and hidden while the anchor is hidden
/// or minimized; without it, it stays topmost and ignores the anchor's visibility.
/// </summary>
sealed class CornerChatWindow : Form
{
    readonly Form anchor;
    readonly ChatDock chat;
    readonly bool followsViewer;
    /// <summary>
    /// The anchor's last screen seen while it was visible and not minimized.
    /// </summary>
    Screen? screen;
    bool active;
    internal CornerChatWindow(Form anchor,ChatDock chat,bool followsViewer)
    {
        this.anchor=anchor;this.chat=chat;this.followsViewer=followsViewer;
        Text="Heh Süper · Sohbet";FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;StartPosition=FormStartPosition.Manual;TopMost=!followsViewer;
        chat.Dock=DockStyle.Fill;Controls.Add(chat);
        chat.ExpandedChanged+=(_,_)=>Place();
        anchor.LocationChanged+=UpdatePlacement;anchor.SizeChanged+=UpdatePlacement;anchor.VisibleChanged+=UpdatePlacement;
        anchor.Disposed+=DisposeWithAnchor;
    }
    internal void SetActive(bool value)
    {
        if(IsDisposed)return;
        active=value;
        RefreshVisibility();
    }
    internal void Open()
    {
        // Does nothing while hidden; Activate is needed because the window is shown without
        // activation.
        if(!Visible)return;
        if(!chat.Expanded)chat.Toggle();
        Activate();
    }
    void UpdatePlacement(object? sender,EventArgs e)=>RefreshVisibility();
    void DisposeWithAnchor(object? sender,EventArgs e)=>Dispose();
    void RefreshVisibility()
    {
        if(IsDisposed)return;
        // Updating the remembered screen only while the anchor is shown keeps a minimized anchor
        // from moving the chat to another monitor.
        if(anchor.Visible && anchor.WindowState!=FormWindowState.Minimized)screen=Screen.FromControl(anchor);
        // Because && binds tighter than ||, this hides when inactive, or when following the viewer
        // and the anchor is hidden or minimized.
        if(!active||followsViewer&&(!anchor.Visible||anchor.WindowState==FormWindowState.Minimized)){Hide();return;}
        Place();
        if(Visible)return;
        if(followsViewer)Show(anchor);else Show();
        // Placed before showing so it appears in the right spot, and again after showing once the
        // handle exists and its DPI is known.
        Place();
    }
    void Place()
    {
        if(IsDisposed)return;
        // Before the anchor was ever seen, uses the monitor under the cursor; otherwise
        // re-resolves the remembered screen to read its current working area.
        var area=(screen==null ? Screen.FromPoint(Cursor.Position) : Screen.FromRectangle(screen.Bounds)).WorkingArea;
        var logical=chat.Expanded ? new Size(360,350) : new Size(110,34);
        int margin=this.LogicalToDeviceUnits(12);
        int width=Math.Min(this.LogicalToDeviceUnits(logical.Width),Math.Max(1,area.Width-margin*2));
        int height=Math.Min(this.LogicalToDeviceUnits(logical.Height),Math.Max(1,area.Height-margin*2));
        // Anchored bottom-right with a margin, clamped into the working area; at scale 1.5 on a
        // 1920x1040 area, expanded gives 540x525 at x=1920-18-540=1362, y=1040-18-525=497.
        Bounds=new Rectangle(Math.Max(area.Left,area.Right-margin-width),Math.Max(area.Top,area.Bottom-margin-height),width,height);
    }
    protected override bool ShowWithoutActivation=>true;
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // While active, a user close only collapses the chat and keeps the window.
        if(e.CloseReason==CloseReason.UserClosing && active)
        {
            e.Cancel=true;
            if(chat.Expanded)chat.Toggle();
        }
        base.OnFormClosing(e);
    }
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // Re-placement runs after base handling for messages the code treats as possible display,
        // setting or DPI changes.
        bool displayMayHaveChanged = Visible && m.Msg is 0x1A or 0x7E or 0x2E0;
        if (displayMayHaveChanged) Place();
    }
    protected override void Dispose(bool disposing)
    {
        if(disposing)
        {
            // Unhooking keeps the longer-lived anchor from calling into this disposed window.
            anchor.LocationChanged-=UpdatePlacement;
            anchor.SizeChanged-=UpdatePlacement;
            anchor.VisibleChanged-=UpdatePlacement;
            anchor.Disposed-=DisposeWithAnchor;
        }
        base.Dispose(disposing);
    }
}
}
