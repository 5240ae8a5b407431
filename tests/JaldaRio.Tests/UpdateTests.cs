using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace JaldaRio.Tests;

/// <summary>The server stand-in started with a releases folder of its own.</summary>
public sealed class ReleaseServer : StubServer
{
    public string Folder { get; }

    public ReleaseServer() : this(Path.Combine(Path.GetTempPath(), "jaldario-releases-" + Guid.NewGuid().ToString("N"))) { }

    ReleaseServer(string folder) : base("\"--releases=" + Directory.CreateDirectory(folder).FullName + "\"") => Folder = folder;

    /// <summary>Leaves only this package in the folder and returns the manifest the server signs for it.</summary>
    public ReleaseManifest Publish(string version, string file)
    {
        foreach (var old in Directory.GetFiles(Folder)) File.Delete(old);
        File.Copy(file, Path.Combine(Folder, $"client-x64-{version}.exe"));
        using var http = new HttpClient();
        return http.GetFromJsonAsync<ReleaseManifest>(Url.Replace("ws://", "http://").Replace("/ws", "/api/release/client/x64/manifest")).Result!;
    }

    public override void Dispose() { base.Dispose(); Directory.Delete(Folder, true); }
}

/// <summary>Updates: the check against the server's signed manifest, the apply helper, and the manifest and file checks.</summary>
public class UpdateTests(ReleaseServer server) : IClassFixture<ReleaseServer>
{
    /// <summary>The client's own version moved on by step builds (0 is the running version).</summary>
    static string Release(int step) { var v = typeof(UpdateUi).Assembly.GetName().Version; return new Version(v.Major, v.Minor, v.Build + step, v.Revision).ToString(); }

    static string Temp(params string[] copies)
    {
        var folder = Path.Combine(Path.GetTempPath(), "jaldario-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (var name in copies) File.Copy(Client.Exe, Path.Combine(folder, name));
        return folder;
    }

    [Theory]
    [InlineData(1, "{0} sürümü var. Şimdi indirip kurmak istiyor musunuz?")]
    [InlineData(0, "Heh Süper güncel.")]
    public void CheckOffersOnlyANewerRelease(int step, string expected)
    {
        var version = Release(step);
        server.Publish(version, Client.Exe);
        var seen = new List<string>();
        Ui.Run(() =>
        {
            // The message boxes are answered No / OK and their texts kept, as the user would read them.
            using var owner = new Form();
            using var answer = new System.Windows.Forms.Timer { Interval = 100 };
            answer.Tick += (_, _) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Text == "Heh Süper güncellemesi").ToArray())
                {
                    seen.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(box)!);
                    box.Controls.OfType<Button>().First(b => b.Text is "No" or "OK").PerformClick();
                }
            };
            answer.Start();
            var check = UpdateUi.Check(owner, server.Url, "client", () => throw new InvalidOperationException("no exit in a test"));
            Assert.True(StartTests.Pump(() => check.IsCompleted));
        });
        Assert.Equal([string.Format(expected, version)], seen);
    }

    [Theory]
    [InlineData(1, null)]
    [InlineData(0, "Eski sürüm kurulamaz.")]
    public void HelperReplacesTheTargetOnlyWithANewerVerifiedRelease(int step, string? refusal)
    {
        // The helper is the program started with the apply switch, as Check starts its copy; the
        // target stands for the installed executable and is not restarted here.
        var folder = Temp("JaldaRio.exe", "package.exe");
        string target = Path.Combine(folder, "JaldaRio.exe"), package = Path.Combine(folder, "package.exe"), request = Path.Combine(folder, "update.json");
        File.AppendAllText(package, "newer");
        var manifest = server.Publish(Release(step), package);
        // The helper first waits for the process that started it; here one that ends three seconds later.
        using var old = Process.Start(new ProcessStartInfo("sleep", "3") { UseShellExecute = false })!;
        File.WriteAllText(request, JsonSerializer.Serialize(new { Target = target, Package = package, Manifest = manifest, Pid = old.Id, Service = false, Restart = false }));
        var (code, _) = Client.Run("--apply-update", request);
        Assert.Equal(refusal is null ? 0 : 1, code);
        if (refusal is null) Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(target));
        else Assert.StartsWith("System.IO.InvalidDataException: " + refusal, File.ReadAllText(Path.Combine(folder, "update-error.txt")));
        Assert.Equal(refusal is null, File.Exists(target + ".previous"));
    }

    /// <summary>
    /// A package changed after the helper verified it, while it waits for the program to close, is
    /// not installed, and a backup left by an earlier update does not replace the intact target.
    /// </summary>
    [Fact]
    public void HelperKeepsTheTargetWhenThePackageChangesDuringTheWait()
    {
        var folder = Temp("JaldaRio.exe", "package.exe");
        string target = Path.Combine(folder, "JaldaRio.exe"), package = Path.Combine(folder, "package.exe"), request = Path.Combine(folder, "update.json");
        File.AppendAllText(package, "newer");
        var manifest = server.Publish(Release(1), package);
        File.WriteAllText(target + ".previous", "older");
        var installed = File.ReadAllBytes(target);
        // The access time, set back here, moves on when the helper reads the package to verify it.
        var unread = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastAccessTimeUtc(package, unread);
        using var old = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        File.WriteAllText(request, JsonSerializer.Serialize(new { Target = target, Package = package, Manifest = manifest, Pid = old.Id, Service = false, Restart = false }));
        var helper = Task.Run(() => Client.Run("--apply-update", request));
        Assert.True(SpinWait.SpinUntil(() => File.GetLastAccessTimeUtc(package) != unread, 60_000));
        File.WriteAllBytes(package + ".changed", [.. File.ReadAllBytes(package), .. "changed"u8.ToArray()]);
        File.Replace(package + ".changed", package, null);
        old.Kill();
        Assert.Equal(1, helper.Result.Code);
        Assert.Equal(installed, File.ReadAllBytes(target));
        Assert.StartsWith("System.IO.InvalidDataException: Güncelleme dosyasının boyutu", File.ReadAllText(Path.Combine(folder, "update-error.txt")));
    }

    [Theory]
    [InlineData("signed", null)]
    [InlineData("signature", "Güncellemenin dijital imzası doğrulanamadı.")]
    [InlineData("component", "Güncelleme bildirimi geçersiz.")]
    public void ManifestMustBeSignedForThisComponent(string change, string? refusal)
    {
        var m = server.Publish("9.0.0.0", Client.Exe);
        var signature = Convert.FromBase64String(m.Signature); signature[10] ^= 1;
        if (change == "signature") m = m with { Signature = Convert.ToBase64String(signature) };
        var error = Record.Exception(() => ReleaseSecurity.Verify(m, change == "component" ? "server" : "client"));
        Assert.Equal(refusal, error?.Message);
        if (error is not null) Assert.IsType<InvalidDataException>(error);
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(0, true)]
    [InlineData(1, false)]
    public void DownloadedFileMustMatchTheManifest(int extra, bool flip)
    {
        var file = Path.Combine(Temp("package.exe"), "package.exe");
        var m = server.Publish("9.0.0.0", file);
        var bytes = File.ReadAllBytes(file);
        if (flip) bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(file, [.. bytes, .. new byte[extra]]);
        var error = Record.Exception(() => ReleaseSecurity.VerifyFile(file, m).GetAwaiter().GetResult());
        Assert.Equal(extra == 0 && !flip ? null : "Güncelleme dosyasının boyutu veya SHA-256 değeri uyuşmuyor.", error?.Message);
    }
}
