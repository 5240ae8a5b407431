// Stands in for the server's staff API (/api/staff/..., /api/admin/logs) as the client's
// StaffApiClient calls it: accounts with bearer sessions, companies (tenants), saved customers with
// live presence from the relay, support notes, connection history, licence renewal requests and
// the audit log. Everything lives in memory for the life of the process. The seeded account is
// admin / 1 (an administrator without a licence end); a member who signs up gets a licence end
// that has already passed, and renewal requests stay pending.
using System.Security.Cryptography;
using System.Text;

namespace Server;

sealed record StaffCredentials(string UserName, string Password, string? SetupKey = null);
sealed record StaffLogin(string Token, string UserName, DateTime ExpiresUtc, bool IsAdmin, DateTime? ValidUntilUtc, string? TenantId, string? CompanyName);
sealed record MemberRegistration(string FullName, string Email, string Phone, string CompanyName, string UserName, string Password);
sealed record MemberProfile(string UserName, string FullName, string Email, string Phone, string TenantId, string CompanyName);
sealed record MemberProfileEdit(string FullName, string Email, string Phone);
sealed record MemberPasswordEdit(string CurrentPassword, string NewPassword);
sealed record CompanyView(string Id, string Name);
sealed record DevicePresence(bool Online, bool Persistent, DateTime? AccessEnabledUtc, DateTime? LastSeenUtc, DateTime? ConnectedUtc, long TotalOnlineSeconds, long? UptimeSeconds);
sealed record SavedCustomer(string Id, string Name, string Group, string DeviceId, string Server, string Notes, bool Favorite, bool HasPassword, DevicePresence? Presence, string? DeviceKey, string TenantId, string CompanyName);
sealed record CustomerEdit(string Name, string Group, string DeviceId, string Server, string Notes, bool Favorite, string? Password = null, bool ClearPassword = false, string? DeviceKey = null, string? TenantId = null);
sealed record CustomerConnection(string DeviceId, string Server, string Password, string? DeviceKey, string TenantId);
sealed record SupportNote(string Id, DateTime CreatedUtc, string Author, string Text);
sealed record SupportNoteEdit(string DeviceId, string Server, string Text, string? TenantId = null);
sealed record LicenseRenewal(string Id, string UserName, string? TenantId, string CompanyName, DateTime CreatedUtc, string Status, string Message, string AdminReply = "", DateTime? UpdatedUtc = null, string? ReviewedBy = null, DateTime? ValidUntilUtc = null);
sealed record RenewalCreate(string Message);
/// <summary>One audit line; history and the admin log read utc, event, user, deviceId and seconds.</summary>
sealed record AuditEntry(DateTime Utc, string Event, string? User, string? DeviceId, double? Seconds, string? TenantId, string? Detail);

sealed class User
{
    public User(string name, string password, string tenant) { UserName = name; TenantId = tenant; SetPassword(password); }
    public string UserName { get; }
    public string TenantId { get; }
    public bool IsAdmin { get; init; }
    public DateTime? ValidUntilUtc { get; init; }
    public string FullName = "", Email = "", Phone = "";
    private byte[] salt = [], hash = [];
    public void SetPassword(string text) { salt = RandomNumberGenerator.GetBytes(16); hash = Hash(text, salt); }
    public bool Matches(string? text) => text is not null && CryptographicOperations.FixedTimeEquals(Hash(text, salt), hash);
    private static byte[] Hash(string text, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(text), salt, 50_000, HashAlgorithmName.SHA256, 32);
    /// <summary>Admins and licences without an end may connect; others need an end in the future.</summary>
    public bool CanConnect => IsAdmin || ValidUntilUtc is not { } until || until > DateTime.UtcNow;
}

sealed class Customer
{
    public string Id = Guid.NewGuid().ToString("N"), TenantId = "", Name = "", Group = "", DeviceId = "", Server = "", Notes = "";
    public bool Favorite; public string? Password, DeviceKey;
}

sealed class Store
{
    /// <summary>The relay and the staff API share this lock.</summary>
    public readonly object Gate = new();
    private static readonly TimeSpan SessionLength = TimeSpan.FromHours(12);
    private readonly Dictionary<string, User> users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (User User, DateTime ExpiresUtc)> sessions = [];
    private readonly Dictionary<string, string> tenants = [];
    private readonly List<Customer> customers = [];
    private readonly List<(string DeviceId, string Server, string TenantId, SupportNote Note)> notes = [];
    private readonly List<LicenseRenewal> renewals = [];
    private readonly List<AuditEntry> audit = [];
    public Func<string, DevicePresence?> Presence = _ => null;
    public Func<string, string?> DeviceKey = _ => null;

    public Store()
    {
        var tenant = NewTenant("Yönetim");
        users["admin"] = new User("admin", "1", tenant) { IsAdmin = true, FullName = "Yönetici" };
    }

    private string NewTenant(string name) { var id = Guid.NewGuid().ToString("N"); tenants[id] = name; return id; }

    public void Audit(string name, string? user, string? device = null, double? seconds = null, string? tenant = null, string? detail = null)
    {
        lock (Gate) audit.Add(new(DateTime.UtcNow, name, user, device, seconds, tenant, detail));
        Console.WriteLine($"audit {name} user={user} device={device} seconds={seconds:0.#} {detail}");
    }

    /// <summary>The signed-in user behind a bearer token, or null when it is unknown or expired.</summary>
    public User? UserFor(string? token)
    {
        lock (Gate)
        {
            if (token is null || !sessions.TryGetValue(token, out var session)) return null;
            if (session.ExpiresUtc > DateTime.UtcNow) return session.User;
            sessions.Remove(token);
            return null;
        }
    }

    private StaffLogin NewSession(User user)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var expires = DateTime.UtcNow + SessionLength;
        lock (Gate) sessions[token] = (user, expires);
        return Login(token, user, expires);
    }

    private StaffLogin Login(string token, User user, DateTime expires) =>
        new(token, user.UserName, expires, user.IsAdmin, user.ValidUntilUtc, user.TenantId, tenants[user.TenantId]);

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
    private static string? Bearer(HttpContext context) =>
        context.Request.Headers.Authorization.ToString() is { } value && value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? value[7..].Trim() : null;
    private static bool Same(string a, string b) => a.TrimEnd('/').Equals(b.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Runs an authenticated handler under the lock, or answers 401.</summary>
    private IResult Authed(HttpContext context, Func<User, string, IResult> handler)
    {
        var token = Bearer(context);
        lock (Gate) return UserFor(token) is { } user ? handler(user, token!) : Error(401, "Oturum geçersiz veya süresi doldu. Yeniden giriş yapın.");
    }

    // A device the relay has never seen is known to be offline; the client keeps "unknown" for a
    // status it could not fetch.
    private SavedCustomer View(Customer c) => new(c.Id, c.Name, c.Group, c.DeviceId, c.Server, c.Notes, c.Favorite, !string.IsNullOrEmpty(c.Password),
        Presence(c.DeviceId) ?? new(false, false, null, null, null, 0, null), c.DeviceKey ?? DeviceKey(c.DeviceId), c.TenantId, tenants.GetValueOrDefault(c.TenantId, ""));
    private Customer? Find(User user, string id) => customers.FirstOrDefault(c => c.Id == id && (user.IsAdmin || c.TenantId == user.TenantId));

    public void Map(WebApplication app)
    {
        var api = app.MapGroup("/api/staff");
        api.MapPost("/login", (StaffCredentials body) =>
        {
            User? user;
            lock (Gate) user = users.GetValueOrDefault(body.UserName?.Trim() ?? "");
            if (user is null || !user.Matches(body.Password)) { Audit("login_failed", body.UserName); return Error(401, "Kullanıcı adı veya parola hatalı."); }
            Audit("login", user.UserName, tenant: user.TenantId);
            return Results.Ok(NewSession(user));
        });
        api.MapPost("/register", (MemberRegistration body) =>
        {
            var name = body.UserName?.Trim() ?? "";
            // The sign-up form marks phone and company as required and asks for at least 12 characters.
            if (name.Length == 0 || string.IsNullOrWhiteSpace(body.CompanyName) || string.IsNullOrWhiteSpace(body.Phone))
                return Error(400, "Telefon, firma adı ve kullanıcı adı gerekli.");
            if (body.Password is not { Length: >= 12 }) return Error(400, "Parola en az 12 karakter olmalı.");
            User user;
            lock (Gate)
            {
                if (users.ContainsKey(name)) return Error(409, "Bu kullanıcı adı kullanılıyor.");
                // A new member's licence ends at sign-up, so it has already passed: an admin must
                // define an end date (the member can ask for one with a renewal request).
                user = users[name] = new User(name, body.Password, NewTenant(body.CompanyName.Trim())) { ValidUntilUtc = DateTime.UtcNow };
                user.FullName = body.FullName?.Trim() ?? ""; user.Email = body.Email?.Trim() ?? ""; user.Phone = body.Phone?.Trim() ?? "";
            }
            Audit("register", name, tenant: user.TenantId);
            return Results.Ok(NewSession(user));
        });
        api.MapGet("/me", (HttpContext context) => Authed(context, (user, token) => Results.Ok(Login(token, user, sessions[token].ExpiresUtc))));
        api.MapPost("/logout", (HttpContext context) => Authed(context, (user, token) => { sessions.Remove(token); return Results.NoContent(); }));
        api.MapPost("/password", (HttpContext context, MemberPasswordEdit body) => Authed(context, (user, token) =>
        {
            if (!user.Matches(body.CurrentPassword)) return Error(400, "Mevcut parola hatalı.");
            if (body.NewPassword is not { Length: >= 12 }) return Error(400, "Parola en az 12 karakter olmalı.");
            user.SetPassword(body.NewPassword);
            // Every session of this user ends; the caller gets a fresh one.
            foreach (var old in sessions.Where(s => s.Value.User == user).Select(s => s.Key).ToList()) sessions.Remove(old);
            return Results.Ok(NewSession(user));
        }));
        api.MapGet("/profile", (HttpContext context) => Authed(context, (user, _) => Results.Ok(Profile(user))));
        api.MapPut("/profile", (HttpContext context, MemberProfileEdit body) => Authed(context, (user, _) =>
        {
            user.FullName = body.FullName?.Trim() ?? ""; user.Email = body.Email?.Trim() ?? ""; user.Phone = body.Phone?.Trim() ?? "";
            return Results.Ok(Profile(user));
        }));
        api.MapGet("/companies", (HttpContext context) => Authed(context, (user, _) =>
            Results.Ok(tenants.Where(t => user.IsAdmin || t.Key == user.TenantId).Select(t => new CompanyView(t.Key, t.Value)).ToArray())));

        api.MapGet("/customers", (HttpContext context) => Authed(context, (user, _) =>
            Results.Ok(customers.Where(c => user.IsAdmin || c.TenantId == user.TenantId).Select(View).ToArray())));
        api.MapPost("/customers", (HttpContext context, CustomerEdit body) => Authed(context, (user, _) => Save(user, new Customer(), body, true)));
        api.MapPut("/customers/{id}", (HttpContext context, string id, CustomerEdit body) => Authed(context, (user, _) =>
            Find(user, id) is { } customer ? Save(user, customer, body, false) : Error(404, "Müşteri bulunamadı.")));
        api.MapDelete("/customers/{id}", (HttpContext context, string id) => Authed(context, (user, _) =>
            Find(user, id) is { } customer && customers.Remove(customer) ? Results.NoContent() : Error(404, "Müşteri bulunamadı.")));
        api.MapPost("/customers/{id}/connect", (HttpContext context, string id) => Authed(context, (user, _) =>
        {
            if (Find(user, id) is not { } c) return Error(404, "Müşteri bulunamadı.");
            if (!user.CanConnect) return Error(403, "Lisansınız etkin değil. Yöneticinizden lisans bitiş tarihi tanımlamasını isteyin.");
            // The device key comes from the relay's registration when the record has none.
            return Results.Ok(new CustomerConnection(c.DeviceId, c.Server, c.Password ?? "", c.DeviceKey ?? DeviceKey(c.DeviceId), c.TenantId));
        }));

        api.MapGet("/support-notes", (HttpContext context, string deviceId, string server, string? tenantId) => Authed(context, (user, _) =>
            Results.Ok(notes.Where(n => n.DeviceId == deviceId && Same(n.Server, server) && Visible(user, n.TenantId, tenantId))
                .Select(n => n.Note).ToArray())));
        api.MapPost("/support-notes", (HttpContext context, SupportNoteEdit body) => Authed(context, (user, _) =>
        {
            if (string.IsNullOrWhiteSpace(body.Text) || string.IsNullOrWhiteSpace(body.DeviceId)) return Error(400, "Not metni gerekli.");
            var tenant = user.IsAdmin && body.TenantId is { } chosen && tenants.ContainsKey(chosen) ? chosen : user.TenantId;
            var note = new SupportNote(Guid.NewGuid().ToString("N"), DateTime.UtcNow, user.UserName, body.Text.Trim());
            notes.Add((body.DeviceId, body.Server ?? "", tenant, note));
            return Results.Ok(note);
        }));
        api.MapGet("/history", (HttpContext context, string deviceId, string? server, string? tenantId) => Authed(context, (user, _) =>
            Results.Ok(audit.Where(e => e.DeviceId == deviceId && e.Utc > DateTime.UtcNow.AddDays(-30) && (e.TenantId is null ? user.IsAdmin || customers.Any(c => c.DeviceId == deviceId && c.TenantId == user.TenantId) : Visible(user, e.TenantId, tenantId)))
                .OrderByDescending(e => e.Utc).ToArray())));

        api.MapGet("/renewals", (HttpContext context) => Authed(context, (user, _) =>
            Results.Ok(renewals.Where(r => user.IsAdmin || r.UserName == user.UserName).OrderByDescending(r => r.CreatedUtc).ToArray())));
        api.MapPost("/renewals", (HttpContext context, RenewalCreate body) => Authed(context, (user, _) =>
        {
            // Requests wait for an administrator's decision; nothing here approves them. While one
            // is open no second one is made, as the client's renewal window tells the member.
            if (renewals.Any(r => r.UserName == user.UserName && r.Status is "pending" or "reviewing"))
                return Error(409, "Bekleyen bir yenileme talebiniz var. Admin kararını bekleyin.");
            var request = new LicenseRenewal(Guid.NewGuid().ToString("N"), user.UserName, user.TenantId, tenants[user.TenantId], DateTime.UtcNow, "pending", body.Message?.Trim() ?? "");
            renewals.Add(request);
            Audit("renewal_requested", user.UserName, tenant: user.TenantId, detail: request.Id);
            return Results.Ok(request);
        }));

        app.MapGet("/api/admin/logs", (HttpContext context) => Authed(context, (user, _) =>
            user.IsAdmin ? Results.Ok(new { items = audit.OrderByDescending(e => e.Utc).ToArray() }) : Error(403, "Yönetici yetkisi gerekli.")));
    }

    /// <summary>Members see their own company; admins see all, or the one they ask for.</summary>
    private static bool Visible(User user, string tenant, string? asked) =>
        user.IsAdmin ? asked is null || asked == tenant : tenant == user.TenantId;

    private MemberProfile Profile(User user) => new(user.UserName, user.FullName, user.Email, user.Phone, user.TenantId, tenants[user.TenantId]);

    private IResult Save(User user, Customer customer, CustomerEdit body, bool adding)
    {
        if (string.IsNullOrWhiteSpace(body.Name) || string.IsNullOrWhiteSpace(body.DeviceId)) return Error(400, "Müşteri adı ve ID gerekli.");
        customer.TenantId = user.IsAdmin && body.TenantId is { } chosen && tenants.ContainsKey(chosen) ? chosen : adding || !user.IsAdmin ? user.TenantId : customer.TenantId;
        customer.Name = body.Name.Trim(); customer.Group = body.Group?.Trim() ?? ""; customer.DeviceId = body.DeviceId.Trim();
        customer.Server = body.Server?.Trim() ?? ""; customer.Notes = body.Notes ?? ""; customer.Favorite = body.Favorite;
        // A null password keeps the stored one unless ClearPassword asks to forget it.
        if (body.ClearPassword) customer.Password = null; else if (!string.IsNullOrEmpty(body.Password)) customer.Password = body.Password;
        if (body.DeviceKey is not null) customer.DeviceKey = body.DeviceKey;
        if (adding) customers.Add(customer);
        return Results.Ok(View(customer));
    }
}
