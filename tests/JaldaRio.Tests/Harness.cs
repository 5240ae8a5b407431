using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace JaldaRio.Tests;

/// <summary>Runs the built client as its own process, under Mono off Windows, in a fresh folder.</summary>
static class Client
{
    public static string Exe => Path.Combine(AppContext.BaseDirectory, "JaldaRio.exe");

    public static (int Code, string Folder) Run(params string[] args)
    {
        var folder = Path.Combine(Path.GetTempPath(), "jaldario-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        var start = new ProcessStartInfo(windows ? Exe : "mono", (windows ? "" : "--debug \"" + Exe + "\" ") + string.Join(" ", args))
        { WorkingDirectory = folder, UseShellExecute = false };
        using var process = Process.Start(start)!;
        if (!process.WaitForExit(240_000)) { process.Kill(); throw new TimeoutException(string.Join(" ", args)); }
        return (process.ExitCode, folder);
    }

    public static string Result(string folder, params string[] path) => File.ReadAllText(Path.Combine([folder, .. path]));
}

/// <summary>The relay and staff API stand-in from stubs/Server, started on a free loopback port.</summary>
public class StubServer : IDisposable
{
    readonly Process process;
    public string Url { get; }
    public string Http => Url.Replace("ws://", "http://").Replace("/ws", "/");

    public StubServer() : this("") { }

    protected StubServer(string options)
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        var dll = Path.Combine(root, "stubs", "Server", "bin", "Debug", "net10.0", "Server.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port} {options}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        process.StandardOutput.ReadLine();
        Url = $"ws://127.0.0.1:{port}/ws";
        for (int i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new IOException("The server stand-in did not start.");
    }

    public virtual void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } process.Dispose(); }
}

/// <summary>
/// Mono's Windows Forms posts every async continuation to the first thread that made a control, so
/// every in-process window test runs its body on this one thread, which pumps messages between them.
/// </summary>
static class Ui
{
    static readonly BlockingCollection<(Action Body, TaskCompletionSource<bool> Done)> work = new();

    static Ui()
    {
        var thread = new Thread(() =>
        {
            using (new Control()) { }
            while (true)
            {
                if (!work.TryTake(out var item, 20)) { Application.DoEvents(); continue; }
                try { item.Body(); item.Done.SetResult(true); }
                catch (Exception error) { item.Done.SetException(error); }
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Starts the thread before any test can make a control on another one.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Start() => Run(() => { });

    public static void Run(Action body)
    {
        var done = new TaskCompletionSource<bool>();
        work.Add((body, done));
        done.Task.GetAwaiter().GetResult();
    }
}
