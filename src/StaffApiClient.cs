/*
 * Wraps the service's staff HTTP API around one HttpClient whose base address is derived from the
 * WebSocket server address. Login, Register, Resume and ChangePassword all go through SetSession.
 * SetSession stores the returned identity and licence fields and sets the bearer token used by
 * every later request. All calls go through Request, which turns failed responses into
 * InvalidDataException with the server's error text where one is given.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace JaldaRio;

internal sealed class StaffApiClient : IDisposable
{
    private readonly HttpClient http;
    public DateTime ExpiresUtc { get; private set; }
    public bool IsAdmin { get; private set; }
    public string TenantId { get; private set; }
    public string CompanyName { get; private set; }
    public DateTime? ValidUntilUtc { get; private set; }
    /// <summary>
    /// Staff can connect when they are an admin, have no expiry date, or have an expiry date still
    /// in the future.
    /// </summary>
    public bool CanConnect => IsAdmin || ValidUntilUtc is not { } until || until > DateTime.UtcNow;
    /// <summary>
    /// Days left are rounded up and never shown as negative: 36 hours left shows 2 days, and an
    /// expired licence shows 0 with the renewal notice appended.
    /// </summary>
    public string LicenseText => IsAdmin ? "Yönetici lisansı" :
        ValidUntilUtc is { } until ? $"Lisans: {Math.Max(0, (int)Math.Ceiling((until - DateTime.UtcNow).TotalDays))} gün kaldı · Bitiş: {until.ToLocalTime():dd.MM.yyyy}" + (CanConnect ? "" : " · Lisans tanımı / yenileme gerekli") : "Lisans: süresiz";

    public async Task RefreshLicense()
    {
        // Updates only the licence and company fields; the token, user name and session expiry
        // stay as they are.
        var profile = await Request<StaffLogin>(HttpMethod.Get, "me");
        IsAdmin = profile.IsAdmin; ValidUntilUtc = profile.ValidUntilUtc; TenantId = profile.TenantId; CompanyName = profile.CompanyName;
    }
    public string Server { get; }
    public string UserName { get; private set; } = "";
    internal string Token { get; private set; } = "";

    public StaffApiClient(string server)
    {
        // Accepts only wss, or plain ws when the host is loopback, and rejects addresses carrying
        // user info, a query or a fragment.
        if (!Uri.TryCreate(server.Trim(), UriKind.Absolute, out var socket) || socket.Scheme is not ("wss" or "ws") ||
            (socket.Scheme == "ws" && !socket.IsLoopback) || socket.UserInfo.Length > 0 || socket.Query.Length > 0 || socket.Fragment.Length > 0)
            throw new InvalidDataException("Geçerli bir wss:// bağlantı sunucusu girin. Yerel deneme: ws://localhost:4876/ws");
        Server = socket.AbsoluteUri;
        var uri = new UriBuilder(socket){ Scheme = socket.Scheme == "wss" ? "https" : "http", Path = "/api/staff/", Query = "", Fragment = "" };
        // Redirects are not followed, so each request reaches only the configured host, and
        // certificate checks are handed to ServerTrust.Validate.
        var handler = new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (request, certificate, _, errors) => ServerTrust.Validate(request.RequestUri, certificate, errors) };
        http = new HttpClient(handler)
        {
            BaseAddress = uri.Uri,
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    public async Task Login(StaffCredentials credentials, bool setup = false)
    {
        var login = await Request<StaffLogin>(HttpMethod.Post, setup ? "setup" : "login", credentials);
        SetSession(login);
    }

    internal async Task Resume(string token)
    {
        // The header must be set before the "me" call, because that call is what authenticates the
        // saved token.
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        var login = await Request<StaffLogin>(HttpMethod.Get, "me", restoringSession: true);
        if (login.ExpiresUtc <= DateTime.UtcNow) throw new InvalidDataException("Oturum süresi doldu.");
        // Keeps the caller's token rather than whatever token the "me" response carries.
        SetSession(login with { Token = token });
    }

    private void SetSession(StaffLogin login)
    {
        http.DefaultRequestHeaders.Authorization = new("Bearer", login.Token);
        UserName = login.UserName; ExpiresUtc = login.ExpiresUtc; IsAdmin = login.IsAdmin; ValidUntilUtc = login.ValidUntilUtc; Token = login.Token;
        TenantId = login.TenantId; CompanyName = login.CompanyName;
    }
    public async Task Register(MemberRegistration registration)
    {
        var login = await Request<StaffLogin>(HttpMethod.Post, "register", registration);
        SetSession(login);
    }

    public Task<LicenseRenewal[]> Renewals() => Request<LicenseRenewal[]>(HttpMethod.Get, "renewals");
    public Task<LicenseRenewal> RequestRenewal(string message) => Request<LicenseRenewal>(HttpMethod.Post, "renewals", new RenewalCreate(message));

    public Task<CompanyView[]> Companies() => Request<CompanyView[]>(HttpMethod.Get, "companies");
    public Task<MemberProfile> Profile() => Request<MemberProfile>(HttpMethod.Get, "profile");
    public Task<MemberProfile> UpdateProfile(MemberProfileEdit profile) => Request<MemberProfile>(HttpMethod.Put, "profile", profile);

    public async Task ChangePassword(MemberPasswordEdit edit)
    {
        var previousToken = Token;
        var login = await Request<StaffLogin>(HttpMethod.Post, "password", edit);
        SetSession(login);
        // Re-saves the remembered session only when it held the token that was just replaced, so
        // it stays in sync without creating a remembered session where none existed.
        if (RememberedStaffSession.Load(Server)?.Token == previousToken) RememberedStaffSession.Save(this);
    }
    public Task<SavedCustomer[]> Customers() => Request<SavedCustomer[]>(HttpMethod.Get, "customers");
    /// <summary>
    /// Each value is escaped into the query string, and tenantId is left out entirely when no
    /// tenant is given.
    /// </summary>
    public Task<SupportNote[]> Notes(string device, string server, string? tenant = null) => Request<SupportNote[]>(HttpMethod.Get, "support-notes?deviceId=" + Uri.EscapeDataString(device) + "&server=" + Uri.EscapeDataString(server) + (tenant is null ? "" : "&tenantId=" + Uri.EscapeDataString(tenant)));
    public Task<SupportNote> AddNote(SupportNoteEdit note) => Request<SupportNote>(HttpMethod.Post, "support-notes", note);
    public Task<JsonElement[]> History(string device, string server, string? tenant = null) => Request<JsonElement[]>(HttpMethod.Get, "history?deviceId=" + Uri.EscapeDataString(device) + "&server=" + Uri.EscapeDataString(server) + (tenant is null ? "" : "&tenantId=" + Uri.EscapeDataString(tenant)));

    /// <summary>
    /// A null id creates the customer with POST to customers; any other id updates it with PUT to
    /// customers/{id}.
    /// </summary>
    public Task<SavedCustomer> Save(string? id, CustomerEdit customer) =>
        Request<SavedCustomer>(id is null ? HttpMethod.Post : HttpMethod.Put, "customers" + (id is null ? "" : "/" + Uri.EscapeDataString(id)), customer);

    public Task<CustomerConnection> Connection(string id) =>
        Request<CustomerConnection>(HttpMethod.Post, "customers/" + Uri.EscapeDataString(id) + "/connect");

    public async Task Delete(string id) => await Request<JsonElement?>(HttpMethod.Delete, "customers/" + Uri.EscapeDataString(id));

    public async Task Logout()
    {
        // The token and header are cleared even when the logout request fails, so the client never
        // keeps using the old session.
        try { await Request<JsonElement?>(HttpMethod.Post, "logout"); }
        finally { http.DefaultRequestHeaders.Authorization = null; Token = ""; }
    }

    private async Task<T> Request<T>(HttpMethod method, string path, object? body = null, bool restoringSession = false)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            // While resuming, any failure other than 401 gets its own exception with the status
            // code attached, so callers can tell a rejected token apart from a server that could
            // not be reached.
            if (restoringSession && response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
                throw new HttpRequestException("Kayıtlı oturum şu anda doğrulanamadı.", null);
            string message = response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                ? "Kullanıcı adı/parola doğrulanamadı veya oturum süresi doldu."
                : "İşlem tamamlanamadı. Sunucu bağlantısını kontrol edin.";
            try
            {
                // A JSON object with a string "error" property replaces the default message;
                // bodies that are not JSON are ignored through the JsonException catch.
                var problem = await response.Content.ReadFromJsonAsync<JsonElement>();
                if (problem.ValueKind == JsonValueKind.Object && problem.TryGetProperty("error", out var error) &&
                    error.ValueKind == JsonValueKind.String) message = error.GetString() ?? message;
            }
            catch (JsonException) { }
            throw new InvalidDataException(message);
        }
        // A 204 response has no body to read, so the default value of T is returned.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return default!;
        // A successful response whose body deserializes to null is treated as unreadable.
        return await response.Content.ReadFromJsonAsync<T>() ?? throw new InvalidDataException("Sunucu yanıtı okunamadı.");
    }

    public void Dispose() => http.Dispose();
}
