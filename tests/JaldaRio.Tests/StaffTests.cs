/*
 * Drives the program's staff API client, its staff forms and Program's static sign-in state
 * against the StubServer, with the whole collection run one test at a time. Tests that share the
 * server keep apart by using random device IDs, GUID tags and freshly registered members. Field
 * reads private instance fields by reflection so the tests can reach the forms' grids, flags and
 * peers. Wait runs an async call on the thread pool and blocks for its result, which lets Ui
 * bodies await nothing. Admin signs in the seeded admin, and Member registers a new account with a
 * known password.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Xunit;

namespace JaldaRio.Tests;

/// <summary>
/// The signed-in client of Program and the remembered-session file are shared by the whole
/// process and by the self-check processes, so the staff tests run after the parallel ones.
/// </summary>
[CollectionDefinition(nameof(StaffTests), DisableParallelization = true)]
public class StaffCollection;

/// <summary>Staff sign-in, profile, dashboard, history, reports and licences through the program's own client and forms.</summary>
[Collection(nameof(StaffTests))]
public class StaffTests(StubServer server) : IClassFixture<StubServer>
{
    static readonly Random random = new();
    /// <summary>
    /// Random is not thread-safe, hence the lock. Next's upper bound is exclusive, so IDs run from
    /// 100000000 to 999999998, always nine digits.
    /// </summary>
    static string NewDevice() { lock (random) return random.Next(100_000_000, 999_999_999).ToString(); }
    /// <summary>
    /// Looks only on the object's runtime type, so a private field declared in a base class is not
    /// found.
    /// </summary>
    internal static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;
    // Away from the test's own context, so a blocking wait cannot meet a posted continuation.
    static T Wait<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();

    /// <summary>
    /// The caller owns the returned client and disposes it.
    /// </summary>
    async Task<StaffApiClient> Admin() { var api = new StaffApiClient(server.Url); await api.Login(new("admin", "1")); return api; }

    /// <summary>
    /// Each call uses a new user name, and the password is 16 characters, above the 12-character
    /// minimum.
    /// </summary>
    async Task<(StaffApiClient Api, string Password)> Member()
    {
        var api = new StaffApiClient(server.Url);
        await api.Register(new("Ayşe Yılmaz", "ayse@example.com", "0532 111 22 33", "Yılmaz Bilişim", "uye-" + Guid.NewGuid().ToString("N")[..8], "uzun-parola-2026"));
        return (api, "uzun-parola-2026");
    }

    [Fact]
    public async Task LoginRejectsAWrongPasswordAndSignsInTheSeededAdmin()
    {
        using var api = new StaffApiClient(server.Url);
        // A wrong password fails with the sign-in error text, and the client stays usable for the
        // correct attempt.
        Assert.Equal("Kullanıcı adı veya parola hatalı.", (await Assert.ThrowsAsync<InvalidDataException>(() => api.Login(new("admin", "2")))).Message);
        await api.Login(new("admin", "1"));
        Assert.True(api.IsAdmin && api.CanConnect);
        Assert.Equal("Yönetici lisansı", api.LicenseText);
        await api.Logout();
        // Logout empties the token, and later calls then fail.
        Assert.Equal("", api.Token);
        await Assert.ThrowsAsync<InvalidDataException>(() => api.Customers());
    }

    [Theory]
    [InlineData("wss://relay.example:4877/ws", true)]
    [InlineData("ws://127.0.0.1:4876/ws", true)]
    [InlineData("ws://relay.example:4876/ws", false)] // plain ws only on loopback
    [InlineData("https://relay.example/ws", false)]
    [InlineData("wss://relay.example/ws?user=x", false)]
    [InlineData("relay.example", false)]
    public void StaffServerMustBeASecureOrLoopbackWebSocketAddress(string address, bool accepted)
    {
        // An accepted address is kept exactly as given.
        if (accepted) { using var api = new StaffApiClient(address); Assert.Equal(address, api.Server); }
        else Assert.Throws<InvalidDataException>(() => new StaffApiClient(address));
    }

    [Fact]
    public async Task NewMemberStartsWithAnEndedLicenceWhoseRenewalStaysPending()
    {
        using var weak = new StaffApiClient(server.Url);
        // A 4-character password is refused with the 12-character minimum message.
        Assert.Equal("Parola en az 12 karakter olmalı.", (await Assert.ThrowsAsync<InvalidDataException>(() => weak.Register(new("Ayşe", "", "0532", "Firma", "kisa-" + NewDevice(), "kisa")))).Message);
        var (api, _) = await Member();
        using var _api = api;
        Assert.False(api.CanConnect);
        // A new member's licence shows zero days left and asks for renewal.
        Assert.Matches("^Lisans: 0 gün kaldı · Bitiş: .+ · Lisans tanımı / yenileme gerekli$", api.LicenseText);
        var customer = await api.Save(null, new("Muhasebe PC", "", NewDevice(), server.Url, "", false, "1234"));
        // Saving a customer is allowed, but connecting is refused while the licence is inactive.
        Assert.StartsWith("Lisansınız etkin değil.", (await Assert.ThrowsAsync<InvalidDataException>(() => api.Connection(customer.Id))).Message);
        Assert.Equal("pending", (await api.RequestRenewal("Yıllık lisans")).Status);
        // A second renewal request is refused while the first is still pending.
        await Assert.ThrowsAsync<InvalidDataException>(() => api.RequestRenewal("Tekrar"));
        await api.RefreshLicense();
        Assert.False(api.CanConnect);
        // A pending request does not enable connecting, and exactly one request is listed.
        Assert.Equal("pending", Assert.Single(await api.Renewals()).Status);
    }

    [Fact]
    public async Task ProfileIsSavedAndAPasswordChangeKeepsTheRememberedSessionRestorable()
    {
        var (api, password) = await Member();
        using var _api = api;
        await api.UpdateProfile(new("Ayşe Kaya", "kaya@example.com", "0212 000 00 00"));
        var profile = await api.Profile();
        Assert.Equal(("Ayşe Kaya", "0212 000 00 00"), (profile.FullName, profile.Phone));
        // The change is refused when the current password is wrong.
        Assert.Equal("Mevcut parola hatalı.", (await Assert.ThrowsAsync<InvalidDataException>(() => api.ChangePassword(new("yanlış-parola-1", "yeni-parola-2026")))).Message);
        // The session is saved before the change, so a different token in the file later shows
        // that the change rewrote it.
        Assert.True(RememberedStaffSession.Save(api));
        try
        {
            var old = api.Token;
            await api.ChangePassword(new(password, "yeni-parola-2026"));
            // The next start restores the session with the token that replaced the old one.
            var saved = RememberedStaffSession.Load(server.Url)!;
            Assert.NotEqual(old, saved.Token);
            using var next = new StaffApiClient(saved.Server);
            await next.Resume(saved.Token);
            Assert.Equal(api.UserName, next.UserName);
            using var stale = new StaffApiClient(server.Url);
            // The token that the change replaced no longer resumes.
            await Assert.ThrowsAsync<InvalidDataException>(() => stale.Resume(old));
        }
        finally { RememberedStaffSession.Clear(); }
    }

    [Fact]
    public void DashboardShowsGroupsFavouritesPresenceAndFollowsSearchEditAndDelete() => Ui.Run(() =>
    {
        using var api = Wait(Admin);
        var tag = Guid.NewGuid().ToString("N")[..6];
        // The first customer has notes and no password, while the second has a password.
        var first = Wait(() => api.Save(null, new("Muhasebe " + tag, "Merkez " + tag, NewDevice(), server.Url, "yazıcı", false)));
        var second = Wait(() => api.Save(null, new("Depo " + tag, "Depo " + tag, NewDevice(), server.Url, "", false, "1234")));
        // Saving again by Id updates the first customer to a favourite.
        first = Wait(() => api.Save(first.Id, new(first.Name, first.Group, first.DeviceId, first.Server, first.Notes, true)));
        using var dashboard = new StaffDashboard(api);
        dashboard.Show();
        var grid = Field<DataGridView>(dashboard, "customers");
        var groups = Field<TreeView>(dashboard, "groups");
        DataGridViewRow? Row(string device) => grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells["Device"].Value == device);
        Assert.True(StartTests.Pump(() => Row(second.DeviceId) is not null));
        // The favourite gets a star before its name, a customer without a password shows
        // "Sorulur", and a device that never registered shows as offline.
        Assert.Equal(new[] { "★ Muhasebe " + tag, "Sorulur", "Çevrimdışı" }, new[] { "Customer", "Password", "Presence" }.Select(c => (string)Row(first.DeviceId)!.Cells[c].Value).ToArray());
        Assert.Equal("Kayıtlı", Row(second.DeviceId)!.Cells["Password"].Value);
        // Group nodes sit one level below the top nodes, with their customer count in parentheses.
        Assert.Contains(groups.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()), n => n.Text == $"Depo {tag} (1)");
        // "YAZ" appears only in the first customer's notes, written in lower case, so the search
        // covers notes and ignores case. The filter applies without waiting.
        Field<TextBox>(dashboard, "search").Text = "YAZ";
        Assert.Null(Row(second.DeviceId));
        Assert.NotNull(Row(first.DeviceId));
        Wait(async () => { await api.Delete(second.Id); return 0; });
        Field<TextBox>(dashboard, "search").Text = tag;
        // The refresh task is dropped on purpose, and Pump below waits for its effect.
        _ = dashboard.RefreshCustomers();
        Assert.True(StartTests.Pump(() => Row(second.DeviceId) is null && Row(first.DeviceId) is not null));
        // Deleting the same customer again fails with the not-found message.
        Assert.Equal("Müşteri bulunamadı.", Assert.Throws<InvalidDataException>(() => Wait(async () => { await api.Delete(second.Id); return 0; })).Message);
    });

    [Fact]
    public void DashboardRefreshKeepsTheChosenFilterAndTheSelectedCustomer() => Ui.Run(() =>
    {
        using var api = Wait(Admin);
        var tag = Guid.NewGuid().ToString("N")[..6];
        // A and B are favourites and C is not, all in one group.
        var saved = new[] { "A", "B" }.Select(name => Wait(() => api.Save(null, new(name + " " + tag, "Şube " + tag, NewDevice(), server.Url, "", true)))).ToArray();
        Wait(() => api.Save(null, new("C " + tag, "Şube " + tag, NewDevice(), server.Url, "", false)));
        using var dashboard = new StaffDashboard(api);
        dashboard.Show();
        var (grid, groups) = (Field<DataGridView>(dashboard, "customers"), Field<TreeView>(dashboard, "groups"));
        // The wait is for three top nodes and for the private loading flag to clear, so the
        // selection below is not overwritten by a load.
        Assert.True(StartTests.Pump(() => groups.Nodes.Count == 3 && !Field<bool>(dashboard, "loading")));
        // The second top node is the favourites filter, as its Tag checked below shows.
        groups.SelectedNode = groups.Nodes[1];
        var rows = grid.Rows.Cast<DataGridViewRow>();
        // The last favourite row is chosen and its index is above 0, so a refresh that reset to
        // the first row would fail.
        var chosen = rows.Where(r => saved.Any(c => c.Id == ((SavedCustomer)r.Tag).Id)).Last();
        grid.CurrentCell = chosen.Cells[0];
        Assert.True(chosen.Index > 0);
        _ = dashboard.RefreshCustomers();
        Assert.True(StartTests.Pump(() => !Field<bool>(dashboard, "loading")));
        Assert.Equal("favorites", groups.SelectedNode.Tag);
        Assert.All(rows, r => Assert.True(((SavedCustomer)r.Tag).Favorite));
        // After the refresh the filter stays, only favourites are listed, and the same customer is
        // still current.
        Assert.Equal(((SavedCustomer)chosen.Tag).Id, ((SavedCustomer)grid.CurrentRow.Tag).Id);
    });

    [Fact]
    public void HistoryWindowShowsNotesAndConnectionsAndRefusesAnEmptyNote() => Ui.Run(() =>
    {
        using var api = Wait(Admin);
        // A customer computer that registered with the relay has a history of its own.
        using var host = new MainForm(false, false, server.Url);
        host.Show();
        var id = StartTests.Find<TextBox>(host, "OwnId");
        // A nine-character ID shows that the host has registered with the server.
        Assert.True(StartTests.Pump(() => id.Text.Length == 9));
        var customer = Wait(() => api.Save(null, new("Geçmiş PC", "", id.Text, server.Url, "", false)));
        using var form = new SupportHistoryForm(api, customer);
        form.Show();
        var (notes, history, input, status) = (Field<TextBox>(form, "notes"), Field<TextBox>(form, "history"), Field<TextBox>(form, "input"), Field<Label>(form, "status"));
        // The history lists the host's registration event.
        Assert.True(StartTests.Pump(() => history.Text.Contains("device_registered")));
        // The form has one direct Button child, the save button.
        var save = form.Controls.OfType<Button>().Single();
        save.PerformClick();
        // An empty note is refused with a status message, and no request is sent.
        Assert.True(StartTests.Pump(() => status.Text == "Not metni gerekli."));
        input.Text = "Yazıcı sürücüsü yeniden kuruldu.";
        save.PerformClick();
        // A saved note appears with its author, a CRLF and then its text, and the input box is
        // cleared.
        Assert.True(StartTests.Pump(() => notes.Text.Contains("admin\r\nYazıcı sürücüsü yeniden kuruldu.")));
        Assert.Equal("", input.Text);
    });

    [Fact]
    public async Task SignedInStaffSavesReportsToHistoryRecordsConnectionsAndSignsOut()
    {
        var api = await Admin();
        var device = NewDevice();
        await api.Save(null, new("Rapor PC", "", device, server.Url, "", false, TenantId: api.TenantId));
        // Program's private static staff field is set to this client. finally resets it to null so
        // other tests see no one signed in.
        var staff = typeof(Program).GetField("staff", BindingFlags.Static | BindingFlags.NonPublic)!;
        staff.SetValue(null, api);
        try
        {
            // The report uses the server address with a trailing slash, and runs 300 seconds,
            // matching its five-minute span.
            var report = new ServiceReport(Guid.NewGuid().ToString("N"), device, server.Url + "/", DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow, 300, "admin", "Yazıcı", "Sürücü", "Tamam", api.TenantId);
            await Program.SaveSupportReport(report);
            // The note is found under the address without the slash, so the two forms are treated
            // as the same server.
            Assert.Contains(await api.Notes(device, server.Url, api.TenantId), note => note.Text == report.Text);
            // A report for a device not in the customer list is refused.
            Assert.Equal("Önce müşteriyi listeye kaydedin.", (await Assert.ThrowsAsync<IOException>(() => Program.SaveSupportReport(report with { DeviceId = NewDevice() }))).Message);
            // A repeat moves the computer to the top instead of listing it twice.
            foreach (var address in new[] { server.Url, server.Url.Replace("/ws", "/other"), server.Url + "/" }) RecentConnections.Add(new(device, address, "1234"));
            var recent = (List<CustomerConnection>)typeof(RecentConnections).GetField("items", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
            // server.Url and server.Url + "/" count as one entry. The third add moved it above
            // "/other" instead of listing it twice, leaving 2 entries.
            Assert.Equal(new[] { server.Url + "/", server.Url.Replace("/ws", "/other") }, recent.Select(c => c.Server).ToArray());
            Assert.True(RememberedStaffSession.Save(api));
            // A remembered session is loaded only for the server it was saved for.
            Assert.Null(RememberedStaffSession.Load(server.Url.Replace("/ws", "/other")));
            var token = api.Token;
            await Program.SignOut();
            Assert.False(Program.Authenticated);
            // Signing out empties the recent list and the remembered session, and invalidates the
            // token on the server.
            Assert.Empty(recent);
            Assert.Null(RememberedStaffSession.Load(server.Url));
            using var restore = new StaffApiClient(server.Url);
            await Assert.ThrowsAsync<InvalidDataException>(() => restore.Resume(token));
        }
        finally { staff.SetValue(null, null); RememberedStaffSession.Clear(); }
    }

    [Theory]
    [InlineData(null, false, null, 0)] // no end date
    [InlineData(24.0 * 40, true, null, 0)] // administrators are never warned
    [InlineData(24.0 * 16, false, null, 0)]
    [InlineData(24.0 * 15, false, 15, 15)]
    [InlineData(24.0 * 6.2, false, 7, 7)] // part days round up
    [InlineData(20.0, false, 1, 1)]
    [InlineData(-48.0, false, 0, 0)] // ended: zero days, never negative
    public void LicenceWarningStagesFollowTheDaysLeft(double? hoursLeft, bool admin, int? stage, int days)
    {
        var now = DateTime.UtcNow;
        // A null hoursLeft means there is no end date at all.
        var warning = LicenseWarning.For(hoursLeft is { } hours ? now.AddHours(hours) : null, now, admin);
        Assert.Equal(stage, warning?.Stage);
        // Days is checked only when a warning exists. For example, 6.2 days left gives 7, because
        // part days round up.
        if (warning is not null) Assert.Equal(days, warning.Days);
    }

    [Fact]
    public void ReportDraftIsKeptPerCompanyReplacedWholeAndPrintsToAValidPdf()
    {
        var report = new ServiceReport(Guid.NewGuid().ToString("N"), "123456789", server.Url, DateTime.UtcNow.AddMinutes(-3), DateTime.UtcNow, 180, "admin", "Sorun", "İşlem", "Sonuç", "firma-" + Guid.NewGuid().ToString("N"));
        // SaveDraft returns the path it wrote, and the PDF goes next to it.
        var path = report.SaveDraft();
        var pdf = Path.ChangeExtension(path, ".pdf");
        try
        {
            // Each company has its own draft folder, separate from the folder for null.
            Assert.Equal(ServiceReport.DirectoryFor(report.TenantId), Path.GetDirectoryName(path));
            Assert.NotEqual(ServiceReport.DirectoryFor(report.TenantId), ServiceReport.DirectoryFor(null));
            // The folder for null is named by 64 uppercase hex characters.
            Assert.Matches("^[0-9A-F]{64}$", Path.GetFileName(ServiceReport.DirectoryFor(null)));
            // Saving the same report Id again returns the same path and replaces the whole file.
            Assert.Equal(path, (report with { Result = "Çözüldü" }).SaveDraft());
            Assert.Equal("Çözüldü", JsonSerializer.Deserialize<ServiceReport>(File.ReadAllText(path))!.Result);
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
            // 150 lines make the PDF run to more than one page, which /Count shows.
            ReportPdf.Save(pdf, string.Join("\n", Enumerable.Range(1, 150).Select(i => $"{i}. satır: {report.Text}")));
            var text = Encoding.ASCII.GetString(File.ReadAllBytes(pdf));
            Assert.StartsWith("%PDF-1.4\n", text);
            Assert.Matches(@"/Count ([2-9]|\d\d) ", text);
            // The cross-reference table sits exactly where startxref points.
            Assert.Equal(text.LastIndexOf("xref\n0 ", StringComparison.Ordinal), int.Parse(text.Split(["startxref\n"], StringSplitOptions.None)[1].Split('\n')[0]));
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }
}
