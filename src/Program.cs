/*
 * Main reads the command-line switches and sends the run to update handling, the service host,
 * service operations, the browser helper or a self-check. Otherwise it starts the normal window
 * set: a single-instance guard, the home MainForm, and a WindowContext that keeps the message loop
 * running while any form it opened stays open. Staff sign-in state lives only in the static staff
 * client, and every authorization property reads from it, so an expired session counts as signed
 * out. Explicit login, remembered-session restore and sign-out all move through ApplyStaffLogin or
 * SignOut, and loginRevision lets a slow restore notice that the user acted in the meantime.
 * Saving customers and notes and opening history first re-read the customer list from the server.
 */
using System.Text.Json;

namespace JaldaRio;

internal static class Program
{
	private static MainForm? home;
	private static StaffApiClient? staff;
	private static StaffDashboard? dashboard;
	private static Form? loginOwner;
	private static bool signingOut;
	/// <summary>
	/// Every explicit login attempt and every sign-out increments this. RestoreStaffLogin takes a
	/// copy before its await and drops its result if the value has changed, so a late resume cannot
	/// override a newer choice.
	/// </summary>
	private static int loginRevision;
	private static WindowContext? context;
	/// <summary>
	/// Quick-connection windows opened for the signed-in account. SignOut closes all of them, and
	/// each one removes itself when it closes.
	/// </summary>
	private static readonly List<Form> staffConnections = [];
	
	internal static string? CheckStaffToken;
	/// <summary>
	/// In check mode the viewer is owned by the given form. Otherwise it opens as an independent
	/// top-level window.
	/// </summary>
	internal static void ShowViewer(ViewerForm viewer, MainForm owner)
	{
		if (CheckMode) viewer.Show(owner); else viewer.Show();
	}
	/// <summary>
	/// A session is valid only while its expiry lies in the future, so the properties below fall
	/// back to their signed-out values as soon as the clock passes ExpiresUtc.
	/// </summary>
	public static bool Authenticated => staff != null && staff.ExpiresUtc > DateTime.UtcNow;
	internal static bool Licensed => Authenticated && staff!.CanConnect;
	internal static string? CurrentStaffToken => Authenticated ? staff!.Token : null;
	/// <summary>
	/// Returns the token only when server parses as an absolute URI equal to the signed-in server.
	/// A relative string, a malformed string or a different host yields null, not an error.
	/// </summary>
	internal static string? HostStaffToken(string server) => Authenticated && Uri.TryCreate(server, UriKind.Absolute, out var target) && new Uri(staff!.Server).Equals(target) ? staff.Token : null;
	/// <summary>
	/// While signed in, a server mismatch throws IOException, so a token issued by one server is
	/// never sent to another. While signed out, check mode returns CheckStaffToken and other modes
	/// return null.
	/// </summary>
	internal static string? StaffTokenFor(Uri target)
	{
		if (!Authenticated) return CheckMode ? CheckStaffToken : null;
		if (!new Uri(staff!.Server).Equals(target)) throw new IOException("Bu bağlantı için seçilen sunucuda personel girişi yapın.");
		return staff.Token;
	}
	internal static string? StaffTenantId => Authenticated ? staff!.TenantId : null;
	internal static bool StaffIsAdmin => Authenticated && staff!.IsAdmin;
	internal static bool CheckMode { get; private set; }
	internal static string PersonnelName => Authenticated ? staff!.UserName : Environment.UserName;
	internal static string AccountCaption
	{
		get
		{
			if (staff?.ValidUntilUtc is not DateTime expiry) return PersonnelName + " · " + (staff?.IsAdmin == true ? "Süresiz" : "Lisans tanımlanmamış");
			// Days are rounded up and clamped at zero: 1.2 days left shows 2, and an expiry
			// already passed shows 0.
			int days = Math.Max(0, (int)Math.Ceiling((expiry - DateTime.UtcNow).TotalDays));
			return $"{PersonnelName} · {days} gün kaldı";
		}
	}
	internal static void OpenRenewal(Form owner)
	{
		if (!Authenticated || staff == null) return;
		using var renewal = new LicenseRenewalForm(staff, layoutCheck: false);
		renewal.ShowDialog(owner);
	}
	internal static void OpenReport(ServiceReport report)
	{
		// Reports open through the WindowContext, which keeps the application alive while they are
		// shown. In check mode nothing opens.
		if (!CheckMode && context != null) context.Open(new ServiceReportForm(report));
	}
	internal static void OpenReportArchive(IWin32Window owner)
	{
		if (!Authenticated)
		{
			MessageBox.Show(owner, "Önce personel girişi yapın.");
			return;
		}
		// Admins browse the whole report root, and other staff start in their tenant's folder. The
		// folder is created first so the dialog opens in an existing directory.
		var folder = StaffIsAdmin ? ServiceReport.ReportRoot : ServiceReport.DirectoryFor(StaffTenantId);
		Directory.CreateDirectory(folder);
		using var dialog = new OpenFileDialog
		{
			Title = "Kaydedilmiş servis formunu aç",
			Filter = "Servis formu|*.json",
			InitialDirectory = folder
		};
		if (dialog.ShowDialog(owner) != DialogResult.OK) return;
		try
		{
			var info = new FileInfo(dialog.FileName);
			// Files larger than 64 KiB are rejected before they are read.
			if (info.Length > 64 * 1024) throw new IOException("Servis formu çok büyük.");
			var report = JsonSerializer.Deserialize<ServiceReport>(File.ReadAllText(dialog.FileName)) ?? throw new IOException("Servis formu okunamadı.");
			// Id must be 32 hex digits with no separators (the "N" format). Seconds must be finite
			// and not negative, so NaN, infinity and -1 are all rejected.
			if (!Guid.TryParseExact(report.Id, "N", out _) || !double.IsFinite(report.Seconds) || report.Seconds < 0) throw new IOException("Geçersiz servis formu.");
			// The tenant check runs on the file's content, so picking a file outside the tenant
			// folder still cannot open another company's report.
			if (!StaffIsAdmin && report.TenantId != StaffTenantId) throw new IOException("Bu servis formu başka firmaya ait.");
			OpenReport(report);
		}
		catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
		{
			MessageBox.Show(owner, ex.Message);
		}
	}
	internal static async Task SaveSupportReport(ServiceReport report)
	{
		if (!Authenticated || staff == null) throw new IOException("Önce personel girişi yapın.");
		var customers = await staff.Customers();
		if (!customers.Any(c => c.DeviceId == report.DeviceId && c.TenantId == report.TenantId && c.Server.TrimEnd('/').Equals(report.Server.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))) throw new IOException("Önce müşteriyi listeye kaydedin.");
		await staff.AddNote(new SupportNoteEdit(report.DeviceId, report.Server, report.Text, report.TenantId));
	}
	internal static bool ServiceAgent { get; private set; }
	public static async Task OpenSupportHistory(string id, string? server = null, string? tenantId = null)
	{
		if (!Authenticated || staff == null) { MessageBox.Show("Önce personel girişi yapın."); return; }
		try
		{
			// A null tenantId or server acts as a wildcard, so it matches every customer on that
			// field.
			var customer = (await staff.Customers()).FirstOrDefault(c => c.DeviceId == id && (tenantId == null || c.TenantId == tenantId) && (server == null || string.Equals(c.Server.TrimEnd('/'), server.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)));
			if (customer == null) { MessageBox.Show("Önce müşteriyi listeye kaydedin."); return; }
			using var history = new SupportHistoryForm(staff, customer);
			history.ShowDialog();
		}
		catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException or TaskCanceledException) { MessageBox.Show(ex.Message); }
	}

	[STAThread]
	private static void Main(string[] args)
	{
		// CheckMode is set before anything else because later paths read it.
		CheckMode = args.Any(a => a.StartsWith("--check-", StringComparison.Ordinal));
		// The update, service-host and service-operation paths each end the process before any
		// Windows Forms initialization.
		if (UpdateUi.ApplyIfRequested(args)) return;
		if (args.Contains("--service-host"))
		{
			ServiceAgentHost.Run();
			return;
		}
		if (ServiceAgentHost.ExecuteServiceOperation(args)) return;
		ServiceAgent = args.Contains("--service-agent");
		string? desktop = null;
		if (ServiceAgent)
		{
			AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception error) ServiceAgentHost.RecordAgentFailure(error); };
			// If the desktop cannot be attached, the failure is recorded and exit code 1 is
			// returned before any window is created.
			try { desktop = ServiceAgentHost.AttachDesktop(); }
			catch (Exception error) { ServiceAgentHost.RecordAgentFailure(error); Environment.ExitCode = 1; return; }
		}
		ApplicationConfiguration.Initialize();
		if (args.Contains("--webpilot-helper"))
		{
			Application.Run(new WebPilotHelperForm("wss://evronix.com:4877/ws"));
			return;
		}
		if (args.Contains("--check-webpilot-layout"))
		{
			WebPilotLayoutCheck.Run();
			return;
		}
		if (ServiceAgent) Application.ThreadException += (_, e) => { ServiceAgentHost.RecordAgentFailure(e.Exception); Application.Exit(); };
		if (args.Contains("--check-clipboard"))
		{
			LayoutCheck.Run(checkClipboard: true);
			// Environment.Exit ends the process even if forms or foreground threads remain after
			// the check.
			Environment.Exit(0);
			return;
		}
		if (args.Contains("--check-workflow"))
		{
			// This switch requires --server=; First throws if it is missing. [9..] strips the
			// nine-character "--server=" prefix.
			var checkServer = args.First(a => a.StartsWith("--server=")); WorkflowCheck.Run(checkServer[9..]);
			return;
		}
		if (args.Contains("--check-layout"))
		{
			LayoutCheck.Run();
			Environment.Exit(0);
			return;
		}
		if (args.Contains("--check-chat-layout"))
		{
			LayoutCheck.Run(chatOnly: true);
			return;
		}
		if (args.Contains("--check-connection"))
		{
			string? checkServer = args.FirstOrDefault(a => a.StartsWith("--server="))?[9..];
			ConnectionCheck.Run(checkServer).GetAwaiter().GetResult();
			return;
		}
		var restartArg = args.FirstOrDefault(a => a.StartsWith("--restart-once=", StringComparison.Ordinal));
		// The agent never redeems a restart token. If a token is given but yields no session, the
		// process exits instead of starting fresh.
		var restartedSession = restartArg is null || ServiceAgent ? null : RestartContinuation.Take(restartArg["--restart-once=".Length..]);
		if (restartArg is not null && restartedSession is null) return;
		// The server is chosen in this order: restarted session, --server= switch, saved
		// preference, then the built-in default.
		var server = restartedSession?.Server ?? args.FirstOrDefault(a => a.StartsWith("--server="))?[9..] ?? ConnectionPreferences.Load() ?? "wss://evronix.com:4877/ws";
		using var instance = ServiceAgent ? null : new BackgroundInstance(server, () =>
		{
			var window = home;
			if (window is not null && !window.IsDisposed)
			{
				// The callback may run off the UI thread, so it marshals through BeginInvoke. The
				// InvalidOperationException that BeginInvoke throws when the window has no handle
				// is ignored.
				try { window.BeginInvoke(() => { window.Show(); window.WindowState = FormWindowState.Normal; window.Activate(); }); }
				catch (InvalidOperationException) { }
			}
		});
		// A second launch asks the running instance to bring its window forward and then exits.
		if (instance?.AlreadyRunning == true) { instance.ShowExisting(); return; }
		if (!CheckMode && !ServiceAgent && !args.Contains("--agent")) DesktopShortcut.CreateForCurrentUser();
		context = new WindowContext();
		home = new(false, args.Contains("--agent") || ServiceAgent, server);
		home.restartedSession = restartedSession;
		// The remembered login is restored once the home form is first shown, and only in
		// interactive runs.
		if (!CheckMode && !ServiceAgent && !args.Contains("--agent")) home.Shown += async (_, _) => await RestoreStaffLogin(server);
		context.Open(home);
		using var monitor = new System.Windows.Forms.Timer { Interval = 2000 };
		if (ServiceAgent)
		{
			// Every two seconds the agent compares the current input desktop with the one attached
			// at start. It exits when the desktop name is non-empty and different.
			monitor.Tick += (_, _) =>
			{
				var current = ServiceAgentHost.InputDesktop();
				if (!string.IsNullOrEmpty(current) && current != desktop) Environment.Exit(0);
			};
			monitor.Start();
		}
		Application.Run(context);
	}
	public static void OpenLogin(Form owner, string url)
	{
		owner = home ?? owner;
		if (Authenticated) return;
		// The revision is bumped before the dialog opens, so a pending restore discards its result
		// even if this login is cancelled.
		loginRevision++;
		using var login = new StaffLoginForm(url);
		if (login.ShowDialog(owner) != DialogResult.OK || login.Session == null) return;
		// The login is applied even if saving or clearing the remembered session fails. The
		// failure is only reported afterwards.
		bool rememberChanged = login.Remember ? RememberedStaffSession.Save(login.Session) : RememberedStaffSession.Clear();
		ApplyStaffLogin(owner, login.Session);
		if (!rememberChanged) MessageBox.Show(owner, "Bu bilgisayardaki oturum hatırlama tercihi kaydedilemedi.");
	}

	private static async Task RestoreStaffLogin(string server)
	{
		var remembered = RememberedStaffSession.Load(server);
		if (remembered is null || home is not MainForm owner) return;
		var revision = loginRevision;
		StaffApiClient? candidate = null;
		try
		{
			candidate = new StaffApiClient(remembered.Server);
			await candidate.Resume(remembered.Token);
			// Restore gives up if home was disposed, the user logged in or out, or a session
			// already exists; finally then disposes the unused client.
			if (owner.IsDisposed || revision != loginRevision || Authenticated) return;
			ApplyStaffLogin(owner, candidate);
			// Clearing the local reference hands ownership to staff, so the finally block does not
			// dispose the live client.
			candidate = null;
		}
		catch (InvalidDataException)
		{
			// The server has authoritatively rejected the token. Remove only this local secret.
			if (revision == loginRevision) RememberedStaffSession.Clear();
		}
		catch (Exception ex) when (ex is IOException or HttpRequestException or TaskCanceledException or JsonException)
		{
			// Keep the secret for a later, possibly transient, reconnect attempt.
		}
		finally
		{
			candidate?.Dispose();
		}
	}

	private static void ApplyStaffLogin(Form owner, StaffApiClient account)
	{
		// Customer history is account-owned. Keeping the previous account's
		// connections visible until the next note sync is unnecessary and can
		// mix two companies during a quick account switch.
		RecentConnections.Clear();
		// The previous client is disposed before it is replaced.
		staff?.Dispose();
		staff = account;
		loginOwner = owner;
		if (owner is MainForm main) main.SetLoginServer(staff.Server);
		// A failure to save the server preference is ignored, and the login still stands.
		try { ConnectionPreferences.Save(staff.Server); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		home?.RefreshAccount();
		home?.SendHeartbeat();
	}
	internal static void ShowCustomers()
	{
		if (!Authenticated) return;
		// A new dashboard is created when none exists or the old one was disposed. It is
		// registered with the context so it keeps the application running.
		if (dashboard == null || dashboard.IsDisposed) { dashboard = new StaffDashboard(staff!); context!.Open(dashboard); }
		dashboard.Show(); dashboard.Activate();
	}
	public static void NewConnection(string url) => home?.FocusTarget("");

	public static async void OpenQuickConnection(CustomerConnection customer)
	{
		var form = new MainForm(true, false, customer.Server, quickStart: customer, autoConnect: true);
		staffConnections.Add(form);
		form.FormClosed += (_, _) => staffConnections.Remove(form);
		await form.RunOutgoing(home);
	}
	public static void OpenCustomer(CustomerConnection customer)
	{
		if (Authenticated && !Licensed) { MessageBox.Show("Lisansınız etkin değil. Yöneticinizden lisans bitiş tarihi tanımlamasını isteyin."); return; }
		if (!Authenticated) { MessageBox.Show("Personel oturumu gerekli. Yeniden giriş yapın."); return; }
		// Without a stored password, the device id goes into the home form's target field for
		// manual entry instead of auto-connecting.
		if (string.IsNullOrEmpty(customer.Password)) { home?.FocusTarget(customer.DeviceId); return; }
		OpenQuickConnection(customer);
	}
	public static Task ExitForUpdate()
	{
		if (dashboard is not null) dashboard.AllowClose = true;
		// The list is copied with ToArray because closing forms changes Application.OpenForms
		// during the loop.
		foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
		{
			if (form.IsDisposed) continue;
			if (form is MainForm main) main.ExitForUpdate(); else if (form is CornerChatWindow chat) chat.Dispose(); else form.Close();
		}
		Application.Exit();
		return Task.CompletedTask;
	}
	public static async Task SignOut()
	{
		// signingOut prevents a second sign-out from starting while the logout call is awaited.
		if (signingOut) return;
		signingOut = true;
		loginRevision++;
		// Local state is cleared before the server logout, so the UI shows signed out even if the
		// network call fails. The heartbeat is sent after staff is null.
		bool forgotten = RememberedStaffSession.Clear();
		if (dashboard is { IsDisposed: false }) dashboard.Enabled = false;
		RecentConnections.Clear();
		var current = staff;
		staff = null;
		home?.SendHeartbeat();
		foreach (var form in staffConnections.ToArray()) form.Close();
		try { if (current != null) await current.Logout(); }
		catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException or TaskCanceledException or JsonException) { }
		finally
		{
			// Disposal and window cleanup run whether or not the server logout succeeded.
			current?.Dispose();
			var old = dashboard;
			dashboard = null;
			// Enabled again first: Mono's Windows Forms ignores a close of a disabled form.
			if (old is not null) { old.AllowClose = true; old.Enabled = true; old.Close(); }
			// The window that opened the login is shown again.
			if (loginOwner is { IsDisposed: false }) { loginOwner.Show(); loginOwner.Activate(); }
			loginOwner = null;
			signingOut = false;
			home?.RefreshAccount();
			if (!forgotten && home is { IsDisposed: false }) MessageBox.Show(home, "Bu bilgisayardaki kayıtlı oturum bilgisi silinemedi.");
		}
	}
	public static async Task SaveConnection(CustomerConnection connection)
	{
		if (!Authenticated || staff == null) { MessageBox.Show("Önce personel girişi yapın."); return; }
		var current = staff;
		try
		{
			var customers = await current.Customers();
			// An existing customer matches by device id, or by device key when the connection has
			// one, and only on the same server.
			var existing = customers.FirstOrDefault(c => (c.DeviceId == connection.DeviceId || (connection.DeviceKey != null && c.DeviceKey == connection.DeviceKey)) && c.Server.TrimEnd('/').Equals(connection.Server.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
			var companies = await current.Companies();
			using var editor = new CustomerEditor(existing, connection.Server, connection, companies, current.TenantId);
			// Nothing is saved if the editor is cancelled or the account changed while it was
			// open, so a customer cannot land in another account.
			if (editor.ShowDialog() != DialogResult.OK || !ReferenceEquals(staff, current)) return;
			// The live connection's DeviceKey replaces whatever the editor returned.
			await current.Save(existing?.Id, editor.Value with { DeviceKey = connection.DeviceKey });
			if (dashboard is { IsDisposed: false }) await dashboard.RefreshCustomers();
		}
		catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException or TaskCanceledException or JsonException)
		{
			MessageBox.Show("Müşteri kaydedilemedi: " + ex.Message);
		}
	}

	/// <summary>
	/// Counts the forms opened through Open and ends the message loop when the last one closes. A
	/// form passed to Open twice is counted twice.
	/// </summary>
	private sealed class WindowContext : ApplicationContext
	{
		private int count;

		public void Open(Form form)
		{
			count++;
			form.FormClosed += (_, _) =>
			{
				if (--count == 0) ExitThread();
			};
			form.Show();
		}
	}
}
