/*
 * Shows the signed-in staff member's saved customers and lets them act on them. Every command
 * button runs through Execute, which lets only one action run at a time, disables all buttons
 * while it runs and turns network or JSON failures into a status message. RefreshCustomers loads
 * the licence and the full customer list into records. RebuildGroups turns records into the group
 * tree, and RenderRows filters, sorts and draws the grid from records without refetching. A
 * ten-second timer signs the user out once the session has expired, and otherwise reloads whenever
 * the window is visible and idle.
 */
using System.Diagnostics;
using System.Text.Json;

namespace JaldaRio;

internal sealed class StaffDashboard : Form
{
    /// <summary>
    /// When this is null the form is only a layout preview: Execute returns at once, so no command,
    /// refresh or editor ever reaches a server.
    /// </summary>
    private readonly StaffApiClient? api;
    private readonly TreeView groups = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, HideSelection = false, FullRowSelect = true, ItemHeight = 30, BackColor = Color.White };
    private readonly DataGridView customers = new() { Dock = DockStyle.Fill, ReadOnly = true, AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly TextBox search = new() { Dock = DockStyle.Fill, PlaceholderText = "Müşteri adı, firma, ID veya notlarda ara…" };
    private readonly Label license = new() { AutoSize = true, ForeColor = Brand.Green, Margin = new(0, 8, 12, 0) };
    private readonly Label summary = new() { AutoSize = true, ForeColor = Brand.Green, Margin = new(0, 10, 0, 4) };
    private readonly Label status = new() { AutoSize = true, MaximumSize = new(880, 0), ForeColor = Color.DimGray };
    private readonly Label notes = new() { Dock = DockStyle.Fill, ForeColor = Color.DimGray, Padding = new(6), AutoEllipsis = true };
    /// <summary>
    /// Every button made by AddButton is collected here, so Execute can disable and re-enable all
    /// of them together.
    /// </summary>
    private readonly List<Button> commands = [];
    /// <summary>
    /// Serves two purposes on each tick: it checks whether the session has expired, and it triggers
    /// the periodic refresh.
    /// </summary>
    private readonly System.Windows.Forms.Timer expiration = new() { Interval = 10_000 };
    /// <summary>
    /// Holds the last full list from the server; RenderRows filters a copy of it, and a failed
    /// action clears only its Presence values.
    /// </summary>
    private SavedCustomer[] records = [];
    /// <summary>
    /// Holds either "all", "favorites" or "group:" followed by a group name; these are the same
    /// strings stored in the tree node tags.
    /// </summary>
    private string filter = "all";
    /// <summary>
    /// True while an Execute action runs; RefreshCustomers also reads it to tell whether it is
    /// already running inside Execute.
    /// </summary>
    private bool loading;

    /// <summary>
    /// The close handler below hides the form instead of closing it unless this is set, so the
    /// dashboard survives the user pressing the close button.
    /// </summary>
    public bool AllowClose { get; set; }

    /// <summary>
    /// With layoutCheck the timer never starts, nothing is loaded, and closing is not intercepted.
    /// </summary>
    public StaffDashboard(StaffApiClient? client, bool layoutCheck = false)
    {
        api = client;
        Text = "Heh Süper Uzak Masaüstü Bağlantısı • Personel paneli " + Brand.VersionLabel;
        Icon = Brand.CreateIcon();
        // The size is clamped to the working area minus a margin; on a 1280×720 area Min gives a
        // 1240×640 client size.
        ClientSize = new Size(Math.Min(1380, Screen.PrimaryScreen!.WorkingArea.Width - 40), Math.Min(780, Screen.PrimaryScreen!.WorkingArea.Height - 80)); MinimumSize = new Size(900, 650); StartPosition = FormStartPosition.CenterScreen;
        BackColor = Brand.Background; Font = new Font("Segoe UI", 10F);

        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, Padding = new(24), ColumnCount = 1, RowCount = 8 };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        // The first five rows hold the header, account bar, licence bar, command bar and search
        // box; row 5 stretches for the tree and grid, and the last two rows hold the notes and the
        // status line.
        foreach (int height in new[] { 94, 38, 35, 46, 38 }) layout.RowStyles.Add(new(SizeType.Absolute, height));
        layout.RowStyles.Add(new(SizeType.Percent, 100)); layout.RowStyles.Add(new(SizeType.Absolute, 48)); layout.RowStyles.Add(new(SizeType.Absolute, 36));
        Control header = Brand.Header(false); header.Dock = DockStyle.Fill; layout.Controls.Add(header, 0, 0);
        FlowLayoutPanel accountBar = new() { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
        accountBar.Controls.Add(new Label { Text = "PERSONEL PANELİ  •  " + (api?.UserName ?? "Görünüm kontrolü"), AutoSize = true, ForeColor = Brand.Green, Font = new(Font, FontStyle.Bold), Margin = new(0, 8, 20, 0) });
        Button signOut = new() { Text = "Çıkış yap", AutoSize = true };
        signOut.Click += async (_, _) => await Program.SignOut();
        accountBar.Controls.Add(signOut);
        layout.Controls.Add(accountBar, 0, 1);
        Button account = new() { Text = "Profilim / parola", AutoSize = true };
        account.Click += (_, _) => { if (api != null) using (MemberProfileForm profile = new(api)) profile.ShowDialog(this); };
        accountBar.Controls.Add(account);
        accountBar.Controls.Add(RecentConnections.Button(this));
        if (api != null) accountBar.Controls.Add(new Label { Text = "Firma: " + api.CompanyName + (api.IsAdmin ? " · Tüm firmalar" : ""), AutoSize = true, MaximumSize = new Size(450, 0), Margin = new(8, 8, 8, 8) });
        license.Text = api?.LicenseText ?? "Lisans: 365 gün kaldı";
        // Only an attached client that reports CanConnect false turns the text red; without a
        // client it stays green.
        license.ForeColor = api?.CanConnect == false ? Color.Firebrick : Brand.Green;
        FlowLayoutPanel licenseBar = new() { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
        licenseBar.Controls.Add(license);
        // The button is hidden for admins but stays visible when there is no client, because
        // IsAdmin != true also holds for null.
        Button renew = new() { Visible = api?.IsAdmin != true, Name = "RenewLicense", Text = "Lisans yenile / taleplerim", AutoSize = true, Height = 30 };
        renew.Click += (_, _) => { if (api != null) using (LicenseRenewalForm form = new(api, false)) form.ShowDialog(this); };
        licenseBar.Controls.Add(renew);
        licenseBar.Controls.Add(summary);
        layout.Controls.Add(licenseBar, 0, 2);

        FlowLayoutPanel commandBar = new() { Dock = DockStyle.Fill, WrapContents = false };
        // Each command is wrapped by AddButton, so a second click while an action runs does
        // nothing.
        AddButton(commandBar, "Müşteri ekle", async () => await Edit(null));
        AddButton(commandBar, "Düzenle", async () => { if (Selected() is { } customer) await Edit(customer); });
        AddButton(commandBar, "Bağlan", Connect);
        AddButton(commandBar, "Favori", Favorite);
        AddButton(commandBar, "Sil", Delete);
        AddButton(commandBar, "Yenile", RefreshCustomers);
        AddButton(commandBar, "Notlar / geçmiş", async () => { if (Selected() is { } customer) await Program.OpenSupportHistory(customer.DeviceId, customer.Server, customer.TenantId); });
        AddButton(commandBar, "Servis formlarım", () => { Program.OpenReportArchive(this); return Task.CompletedTask; });
        AddButton(commandBar, "+ ID ile bağlan", () => { if (api != null) Program.NewConnection(api.Server); return Task.CompletedTask; });
        if (api?.IsAdmin == true)
            AddButton(commandBar, "Admin paneli", () =>
            {
                Process.Start(new ProcessStartInfo(new UriBuilder(api!.Server) { Scheme = api.Server.StartsWith("wss:") ? "https" : "http", Path = "/admin/" }.Uri.AbsoluteUri) { UseShellExecute = true });
                return Task.CompletedTask;
            });
        layout.Controls.Add(commandBar, 0, 3);
        layout.Controls.Add(search, 0, 4);
        TableLayoutPanel content = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new(0, 8, 0, 0) };
        content.ColumnStyles.Add(new(SizeType.Absolute, 205));
        content.ColumnStyles.Add(new(SizeType.Percent, 100));
        content.Controls.Add(groups, 0, 0);
        content.Controls.Add(customers, 1, 0);
        layout.Controls.Add(content, 0, 5);
        customers.Columns.Add(new DataGridViewTextBoxColumn { Name = "Customer", HeaderText = "Müşteri / bilgisayar", FillWeight = 180 });
        customers.Columns.Add(new DataGridViewTextBoxColumn { Name = "Group", HeaderText = "Firma / grup", FillWeight = 110 });
        customers.Columns.Add(new DataGridViewTextBoxColumn { Name = "Device", HeaderText = "Bilgisayar ID", FillWeight = 100 });
        customers.Columns.Add(new DataGridViewTextBoxColumn { Name = "Password", HeaderText = "Parola", FillWeight = 70 });
        // Presence is inserted at index 0, so Rows.Add in RenderRows must pass its values in this
        // order: Presence, Customer, Group, Device, Password, then the four time columns.
        customers.Columns.Insert(0, new DataGridViewTextBoxColumn { Name = "Presence", HeaderText = "Durum", FillWeight = 90, MinimumWidth = 90 });
        foreach (var column in new[] { ("Access", "Erişim açılışı", 140), ("Seen", "Son görülme", 140), ("Uptime", "PC çalışma süresi", 125), ("Total", "Toplam çevrimiçi", 130) })
            customers.Columns.Add(new DataGridViewTextBoxColumn { Name = column.Item1, HeaderText = column.Item2, MinimumWidth = column.Item3, FillWeight = column.Item3 });
        customers.Columns["Customer"].MinimumWidth = 150; customers.Columns["Device"].MinimumWidth = 100;
        customers.EnableHeadersVisualStyles = false;
        customers.ColumnHeadersDefaultCellStyle.BackColor = Brand.Green; customers.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        customers.ColumnHeadersHeight = 34; customers.RowTemplate.Height = 32;
        customers.DefaultCellStyle.SelectionBackColor = Color.FromArgb(207, 237, 218); customers.DefaultCellStyle.SelectionForeColor = Color.Black;
        customers.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(246, 250, 247);
        // Header double-clicks have a RowIndex of -1 and are ignored; a connect started this way
        // also goes through Execute.
        customers.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0) await Execute(Connect); };
        customers.SelectionChanged += (_, _) => RenderNotes();
        // The node tag becomes the filter directly; the "Firma / gruplar" parent node carries
        // "all", so selecting it shows everyone.
        groups.AfterSelect += (_, e) => { filter = e.Node?.Tag as string ?? "all"; RenderRows(); };
        search.TextChanged += (_, _) => RenderRows();
        Controls.Add(layout);
        layout.Controls.Add(notes, 0, 6); layout.Controls.Add(status, 0, 7);
        // Company is added last and gets no value from Rows.Add, which is why RenderRows sets it
        // by name afterwards.
        customers.Columns.Add(new DataGridViewTextBoxColumn { Name = "Company", HeaderText = "Sahip firma", MinimumWidth = 150 });
        // A preview builds an empty tree and shows a hint; a live form starts the timer and does
        // its first load on the first show.
        Shown += async (_, _) => { if (!layoutCheck) { expiration.Start(); await RefreshCustomers(); } else { RebuildGroups(); status.Text = "Girişten sonra kayıtlı müşteriler burada listelenir."; } };
        // The expiry check comes first and stops the timer, so sign-out runs only once; a tick
        // that arrives while the form is hidden or an action is running is skipped.
        expiration.Tick += async (_, _) => { if (api != null && api.ExpiresUtc <= DateTime.UtcNow) { expiration.Stop(); await Program.SignOut(); } else if (Visible && !loading) await RefreshCustomers(); };
        FormClosed += (_, _) => expiration.Dispose();
        FormClosing += (_, e) => { if (!AllowClose && !layoutCheck) { e.Cancel = true; Hide(); } };
    }

    private void AddButton(FlowLayoutPanel panel, string text, Func<Task> action)
    {
        Button button = new() { Text = text, AutoSize = true, Height = 34, BackColor = Brand.Green, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        button.Click += async (_, _) => await Execute(action);
        panel.Controls.Add(button); commands.Add(button);
    }

    /// <summary>
    /// Acts as a re-entrancy guard: a call made while loading is true is dropped, not queued.
    /// Exceptions of types outside the filter pass through to the caller.
    /// </summary>
    private async Task Execute(Func<Task> action)
    {
        if (loading || api == null) return;
        loading = true;
        foreach (var command in commands) command.Enabled = false;
        try { await action(); }
        catch (Exception e) when (e is IOException or InvalidDataException or HttpRequestException or TaskCanceledException or JsonException)
        {
            // Presence is cleared on copies of the records, so every row shows "Bilinmiyor" and
            // the notes show "Durum alınamadı" instead of stale online data.
            if (!IsDisposed) { records = records.Select(c => c with { Presence = null }).ToArray(); RenderRows(); }
            if (!IsDisposed) status.Text = (e is HttpRequestException or TaskCanceledException) ? "Sunucuya ulaşılamadı. Yenile ile tekrar deneyin." : e.Message;
        }
        finally { loading = false; if (!IsDisposed) foreach (var command in commands) command.Enabled = true; }
    }

    internal async Task RefreshCustomers()
    {
        if (api == null) return;
        // Called from outside an action, it wraps itself in Execute and returns. Inside Execute
        // loading is true, so it continues; this is also how Edit, Favorite and Delete reload
        // within their own busy span.
        if (!loading) { await Execute(RefreshCustomers); return; }
        // The licence is refreshed before the list, so a failure here leaves the previous records
        // unchanged.
        await api.RefreshLicense();
        license.Text = api.LicenseText; license.ForeColor = api.CanConnect ? Brand.Green : Color.Firebrick;
        LicenseReminder.ShowIfNeeded(this, api);
        records = await api.Customers();
        // The form may have been disposed while the request was awaited, for example after a
        // sign-out.
        if (IsDisposed) return;
        // Set before the rows are drawn, so an empty list can still put its hint here.
        status.Text = "Durumlar 10 saniyede bir yenilenir. PC süresi Windows açılışından, toplam çevrimiçi süre sunucu kayıtlarından hesaplanır.";
        RebuildGroups();
    }

    private void RebuildGroups()
    {
        // Nodes are rebuilt from scratch on every load, so the counts in their labels always match
        // the current records. Removing the selected node raises AfterSelect for the node that
        // takes its place, so the selection is dropped first and the earlier filter put back.
        string keep = filter;
        groups.BeginUpdate(); groups.SelectedNode = null; groups.Nodes.Clear(); filter = keep;
        TreeNode all = groups.Nodes.Add($"Tüm müşteriler ({records.Length})"); all.Tag = "all";
        groups.Nodes.Add($"Favoriler ({records.Count(c => c.Favorite)})").Tag = "favorites";
        TreeNode company = groups.Nodes.Add("Firma / gruplar"); company.Tag = "all";
        // Groups with a null or empty name are gathered under "Grupsuz", the same key RenderRows
        // uses when matching "group:" filters.
        foreach (var group in records.GroupBy(c => string.IsNullOrEmpty(c.Group) ? "Grupsuz" : c.Group).OrderBy(g => g.Key))
            company.Nodes.Add($"{group.Key} ({group.Count()})").Tag = "group:" + group.Key;
        company.Expand();
        // Searches the top-level nodes and their direct children for the node whose tag equals the
        // current filter.
        TreeNode? selected = groups.Nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(n.Nodes.Cast<TreeNode>())).FirstOrDefault(n => (n.Tag as string) == filter);
        // Assigning SelectedNode raises AfterSelect, which rewrites filter from the node tag; if a
        // group has disappeared, the filter falls back to "all".
        groups.SelectedNode = selected ?? all;
        groups.EndUpdate();
        RenderRows();
    }

    private void RenderRows()
    {
        // The selected customer's Id is kept before the rows are cleared, so the same customer can
        // be reselected after redrawing.
        string? selectedId = Selected()?.Id;
        string text = search.Text.Trim();
        // filter[6..] strips the six-character "group:" prefix. The search is a case-insensitive
        // substring match over name, group, company, device ID and notes. Online customers come
        // first, then favourites, then rows sorted by group and name.
        var shown = records.Where(c => (filter != "favorites" || c.Favorite) && (!filter.StartsWith("group:") || ((string.IsNullOrEmpty(c.Group) ? "Grupsuz" : c.Group) == filter[6..])) && (text.Length == 0 || $"{c.Name} {c.Group} {c.CompanyName} {c.DeviceId} {c.Notes}".Contains(text, StringComparison.CurrentCultureIgnoreCase))).OrderByDescending(c => c.Presence?.Online == true).ThenByDescending(c => c.Favorite).ThenBy(c => c.Group).ThenBy(c => c.Name).ToArray();
        customers.Rows.Clear();
        foreach (var customer in shown)
        {
            var p = customer.Presence;
            // The password column shows only whether a password is saved, never the password
            // itself.
            int row = customers.Rows.Add(p == null ? "Bilinmiyor" : p.Online ? "Çevrimiçi" : "Çevrimdışı", (customer.Favorite ? "★ " : "") + customer.Name, customer.Group, customer.DeviceId, customer.HasPassword ? "Kayıtlı" : "Sorulur", Date(p?.AccessEnabledUtc), Date(p?.LastSeenUtc), Duration(p?.UptimeSeconds), Duration(p?.TotalOnlineSeconds));
            customers.Rows[row].Tag = customer;
            customers.Rows[row].Cells["Company"].Value = customer.CompanyName;
            customers.Rows[row].DefaultCellStyle.ForeColor = p?.Online == true ? Brand.Green : Color.Gray;
            customers.Rows[row].DefaultCellStyle.BackColor = p?.Online == true ? Color.FromArgb(232, 247, 237) : Color.FromArgb(245, 245, 245);
            customers.Rows[row].DefaultCellStyle.SelectionForeColor = p?.Online == true ? Brand.Green : Color.DimGray;
            // Setting CurrentCell restores the earlier selection; if that customer is now filtered
            // out, nothing stays selected.
            if (customer.Id == selectedId) customers.CurrentCell = customers.Rows[row].Cells[0];
        }
        // The saved and online counts cover all records, while the shown count reflects the active
        // filter and search.
        summary.Text = $"{records.Length} kayıtlı müşteri | {records.Count(c => c.Presence?.Online == true)} çevrimiçi | {shown.Length} gösteriliyor";
        RenderNotes();
        if (records.Length == 0) status.Text = "Henüz müşteri yok. Müşteri ekle düğmesiyle ilk kaydı oluşturun.";
    }
    /// <summary>
    /// Converts a UTC value to local time; a missing value prints as a dash.
    /// </summary>
    private static string Date(DateTime? date) => date?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "—";
    /// <summary>
    /// For example, 90061 seconds gives 1 day, then 25 % 24 = 1 hour, 1501 % 60 = 1 minute and 1
    /// second, so it prints "1g 01:01:01".
    /// </summary>
    private static string Duration(long? seconds) => seconds is { } value ? $"{value / 86_400}g {(value / 3600) % 24:00}:{(value / 60) % 60:00}:{value % 60:00}" : "—";
    private void RenderNotes()
    {
        var c = Selected();
        notes.Text = c == null ? "Bağlanmak için müşteri seçin." : $"{(c.Presence?.Persistent == true ? "Sabit erişim açık" : c.Presence == null ? "Durum alınamadı" : "Sabit erişim kapalı")} | Bu bağlantı: {Date(c.Presence?.ConnectedUtc)} | {c.Notes}";
    }
    /// <summary>
    /// Reads the SavedCustomer stored in the current row's Tag; it is null when no row is current.
    /// </summary>
    private SavedCustomer? Selected() => customers.CurrentRow?.Tag as SavedCustomer;

    /// <summary>
    /// A null customer means a new record. The company list is loaded before the editor opens, and
    /// cancelling the dialog returns without saving or reloading.
    /// </summary>
    private async Task Edit(SavedCustomer? customer)
    {
        string defaultServer = api!.Server; var companiesTask = api.Companies();
        var companies = await companiesTask;
        using CustomerEditor editor = new(customer, defaultServer, null, companies, api.TenantId);
        if (editor.ShowDialog(this) != DialogResult.OK) return;
        // A new record passes a null Id to Save; the reload runs inside the same Execute call.
        await api.Save(customer?.Id, editor.Value); await RefreshCustomers();
    }
    private async Task Connect()
    {
        SavedCustomer? customer = Selected(); if (customer == null) { status.Text = "Önce bir müşteri seçin."; return; }
        // Connection details are fetched per record Id at click time and are not read from the
        // grid.
        var info = await api!.Connection(customer.Id);
        if (!IsDisposed) { Program.OpenCustomer(info); status.Text = $"{customer.Name} için bağlantı penceresi açıldı."; }
    }
    private async Task Favorite()
    {
        SavedCustomer? customer = Selected(); if (customer == null) return;
        // The record's fields are sent back with only Favorite inverted; the remaining arguments
        // keep their defaults, null or false.
        await api!.Save(customer.Id, new(customer.Name, customer.Group, customer.DeviceId, customer.Server, customer.Notes, !customer.Favorite));
        await RefreshCustomers();
    }
    private async Task Delete()
    {
        SavedCustomer? customer = Selected(); if (customer == null) return;
        // The second button (No) is the default, so pressing Enter does not delete.
        if (MessageBox.Show(this, $"{customer.Name} müşteri listesinden silinsin mi? Bilgisayarın erişim izni değişmez.", "Müşteri kaydını sil", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        await api!.Delete(customer.Id); await RefreshCustomers();
    }
}
