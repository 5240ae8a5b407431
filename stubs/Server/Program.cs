// Stands in for the relay and staff API server that the client reaches at ws(s)://HOST:PORT/ws:
// one ASP.NET Core process bound to 127.0.0.1 that serves the WebSocket relay (/ws), the staff API
// (/api/staff/...), the admin audit log (/api/admin/logs) and signed releases (/api/release/...).
// Start: dotnet run --project stubs/Server -- PORT [--releases=DIR]  (or --urls=http://127.0.0.1:PORT)
using Server;

// A bare number or --port= picks the port; --releases= (or RELEASES_DIR) the folder of packages.
string? Option(string name) => args.FirstOrDefault(a => a.StartsWith(name, StringComparison.Ordinal))?[name.Length..];
var port = args.FirstOrDefault(a => int.TryParse(a, out _)) ?? Option("--port=");
var ours = new[] { "--port=", "--releases=" };
var builder = WebApplication.CreateBuilder(args.Where(a => !int.TryParse(a, out _) && !ours.Any(a.StartsWith)).ToArray());
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// Loopback only; without a port or --urls the client's own example port 4876 is used.
if (port is not null || builder.Configuration["urls"] is null) builder.WebHost.UseUrls($"http://127.0.0.1:{port ?? "4876"}");

// The private key sits in the project folder, which is found by walking up from the build output.
var home = new DirectoryInfo(AppContext.BaseDirectory);
while (home is not null && !File.Exists(Path.Combine(home.FullName, "update-private.pem"))) home = home.Parent;
if (home is null) throw new FileNotFoundException("update-private.pem was not found above " + AppContext.BaseDirectory);
var releases = new Releases(Path.Combine(home.FullName, "update-private.pem"),
    Path.GetFullPath(Option("--releases=") ?? Environment.GetEnvironmentVariable("RELEASES_DIR") ?? Path.Combine(home.FullName, "releases")));

var store = new Store();
var relay = new Relay(store);
store.Presence = relay.Presence;
store.DeviceKey = relay.DeviceKey;

var app = builder.Build();
app.UseWebSockets(new() { KeepAliveInterval = TimeSpan.FromSeconds(20) });
app.Map("/ws", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest(new { error = "WebSocket gerekli." });
    await relay.Run(await context.WebSockets.AcceptWebSocketAsync());
    return Results.Empty;
});
store.Map(app);
releases.Map(app);
app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"Listening on {string.Join(", ", app.Urls)} (ws path /ws); releases from {releases.Folder}"));
app.Run();
