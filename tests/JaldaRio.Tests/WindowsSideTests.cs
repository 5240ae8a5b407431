/*
 * Covers device identity, persistent access and its startup entry, restart tickets, service
 * install checks and invite parsing, mostly against the stub server fixture. The persistence test
 * runs a full cycle. One window gets an ID and PIN, turns on persistent access through its peer,
 * and ends; a second window must then restore the same identity. Settings and the startup entry
 * persist beyond a single test, so that test turns startup off again in finally.
 */
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace JaldaRio.Tests;

/// <summary>
/// The Windows-side features as far as they run here: the device identity kept per server, persistent
/// access and its startup entry, restart tickets, the service install checks and invite parsing.
/// </summary>
public class WindowsSideTests(StubServer server) : IClassFixture<StubServer>
{
    /// <summary>
    /// Reads a non-public instance field by reflection. If the field does not exist, GetField
    /// yields null and the call fails with an exception rather than returning a default.
    /// </summary>
    static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    [Fact]
    public void PersistentAccessKeepsTheIdentityAndTheNextStartRestoresIt()
    {
        Ui.Run(() =>
        {
            string id, pin, key;
            using (var first = new MainForm(false, false, server.Url))
            {
                first.Show();
                var ownPin = StartTests.Find<TextBox>(first, "OwnPassword");
                // A four-character PIN means the server has issued the identity, so the ID and PIN
                // can be read.
                Assert.True(StartTests.Pump(() => ownPin.Text.Length == 4));
                (id, pin) = (StartTests.Find<TextBox>(first, "OwnId").Text, ownPin.Text);
                // Before persistent access is turned on, the saved settings already hold a device
                // key, which is kept to compare with the restored identity.
                var saved = DeviceSettings.LoadFor(server.Url)!;
                Assert.False(saved.PersistentAccess);
                key = saved.DeviceKey!;
                // The consent named control, so the persistent identity must carry it.
                Field<CheckBox>(first, "allowControl").Checked = true;
                // The result of Send is discarded; the following Pump waits until the stored
                // settings show that persistent access took effect.
                _ = Field<Peer>(first, "peer").Send(new("enable-persistent", Token: saved.Token));
                Assert.True(StartTests.Pump(() => DeviceSettings.LoadFor(server.Url)?.PersistentAccess == true));
                // End is private and is invoked with true so that the first window is fully ended
                // before the second window starts.
                typeof(MainForm).GetMethod("End", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(first, [true]);
            }
            try
            {
                // Case and a trailing slash name the same server; another server has its own identity.
                Assert.Equal(new DeviceSettings(id, pin, DeviceSettings.LoadFor(server.Url)!.Token, server.Url, true, true, key), DeviceSettings.LoadFor(server.Url.ToUpperInvariant() + "/"));
                // A different path on the same host counts as another server, which has no stored
                // identity yet.
                Assert.Null(DeviceSettings.LoadFor(server.Url + "/other"));
                // Turning on persistent access must also have registered the startup entry.
                Assert.True(DeviceSettings.StartupEnabled);
                using var second = new MainForm(false, false, server.Url);
                second.Show();
                // The second window must show the same ID and PIN without being issued new ones.
                Assert.True(StartTests.Pump(() => StartTests.Find<TextBox>(second, "OwnId").Text == id && StartTests.Find<TextBox>(second, "OwnPassword").Text == pin));
                Assert.True(Field<Button>(second, "revokeAccess").Enabled);
            }
            finally { DeviceSettings.SetStartup(false); }
            // Confirms that the finally block really removed the startup entry.
            Assert.False(DeviceSettings.StartupEnabled);
        });
    }

    [Fact]
    public void RestartTicketThatYieldsNoSessionEndsTheStart()
    {
        // Without a ticket of its own the process must end instead of opening a fresh window.
        var (code, _) = Client.Run("--restart-once=" + Guid.NewGuid().ToString("N"), "--server=" + server.Url);
        // Exit code 0 shows the start ended cleanly, and an unknown ticket name yields null from
        // Take.
        Assert.Equal(0, code);
        Assert.Null(RestartContinuation.Take("not-a-ticket"));
    }

    [Theory]
    [InlineData(30, 60, true)]
    [InlineData(30, 1, false)] // no restart in between: the boot estimate only drifted
    [InlineData(-1, 60, false)] // expired
    public void RestartTicketResumesOnlyAfterARestartBeforeExpiry(int expiresMinutes, int bootLaterSeconds, bool resumes)
    {
        // Worked cases: the ticket was issued an hour ago. With expiry at +30 min and boot 60 s
        // after issue, it resumes. A boot only 1 s after issue does not resume. With expiry at −1
        // min, it does not resume, even with a later boot.
        var now = DateTimeOffset.UtcNow;
        var ticket = new RestartContinuation(server.Url, "123456789", now.AddHours(-1), now.AddMinutes(expiresMinutes));
        Assert.Equal(resumes, ticket.CanResume(now, now.AddHours(-1).AddSeconds(bootLaterSeconds)));
    }

    [Fact]
    public void CancelRemovesOnlyItsOwnRunOnceValue()
    {
        // Each step opens the key afresh, as the program does: Mono drops values seen through a
        // handle once another handle of the same key is closed.
        const string path = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
        // Returns null when either the key or the value is absent.
        static object? Pending() { using var key = Registry.CurrentUser.OpenSubKey(path); return key?.GetValue("EvroNixRestartOnce"); }
        Guid mine = Guid.NewGuid(), other = Guid.NewGuid();
        // Stores a pending RunOnce value that belongs to the other ticket only.
        using (var key = Registry.CurrentUser.CreateSubKey(path)!)
            key.SetValue("EvroNixRestartOnce", RestartContinuation.Command(Environment.ProcessPath!, other));
        // Cancelling with a different GUID must leave the stored value in place; only its own GUID
        // removes it.
        RestartContinuation.Cancel(mine);
        Assert.NotNull(Pending());
        RestartContinuation.Cancel(other);
        Assert.Null(Pending());
    }

    [Fact]
    public void InstallServiceWithoutPersistentAccessFailsAndIsLogged()
    {
        // The "/none" server has no stored persistent identity, so the install exits with 1 and
        // writes the refusal to service.log.
        var (code, _) = Client.Run("--install-service", "--server=" + server.Url + "/none");
        Assert.Equal(1, code);
        Assert.Contains("Önce sabit erişimi açın.", File.ReadAllText(Path.Combine(DeviceSettings.DirectoryPath, "service.log")));
    }

    [Theory]
    [InlineData(false, "123456789", "token", "wss://relay.example/ws")]
    [InlineData(true, "", "token", "wss://relay.example/ws")]
    [InlineData(true, "123456789", "", "wss://relay.example/ws")]
    [InlineData(true, "123456789", "token", "relay.example/ws")]
    public void ServiceRefusesAnIncompleteOrUnconsentedIdentity(bool persistent, string id, string token, string relay)
    {
        // The complete identity must pass. Each data row breaks exactly one field: persistence
        // off, empty ID, empty token, or a relay address without a scheme.
        var complete = new DeviceSettings("123456789", "0042", "token", "wss://relay.example/ws", false, true, null);
        ServiceAgentHost.ValidateInstallIdentity(complete);
        Assert.Throws<IOException>(() => ServiceAgentHost.ValidateInstallIdentity(complete with { PersistentAccess = persistent, Id = id, Token = token, Server = relay }));
    }

    [Fact]
    public void InstallCopyOutlastsAShortLockButNotAMissingSource()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jaldario-" + Guid.NewGuid().ToString("N"))).FullName;
        string source = Path.Combine(folder, "new.bin"), target = Path.Combine(folder, "old.bin");
        File.WriteAllText(source, "new"); File.WriteAllText(target, "old");
        // The target is opened with FileShare.None so the copy starts while the file is locked.
        // The lock is released after 300 ms, so the copy must retry instead of failing at once.
        using (var locked = new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var copy = Task.Run(() => ServiceAgentHost.CopyInstallationFile(source, target));
            Thread.Sleep(300); locked.Dispose(); copy.Wait();
        }
        Assert.Equal("new", File.ReadAllText(target));
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // A missing source must fail with FileNotFoundException within five seconds, so it is not
        // retried like a lock.
        Assert.Throws<FileNotFoundException>(() => ServiceAgentHost.CopyInstallationFile(Path.Combine(folder, "gone.bin"), target));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
    }

    [Theory]
    [InlineData("id:123456789parola:0042", "123456789", "0042")]
    [InlineData("Heh Süper uzak destek bağlantısı\nID: 540273593\nParola: 4013", "540273593", "4013")]
    [InlineData("ID=987654321, PIN=0007", "987654321", "0007")]
    [InlineData("Id: 111222333\r\nşifre 9999", "111222333", "9999")]
    [InlineData("ID: 1234567890 Parola: 0042", null, null)]
    [InlineData("ID: 123456789 Parola: 00421", null, null)]
    [InlineData("123456789 0042", null, null)]
    public void InviteTextParsesOnlyALabelledNineDigitIdAndFourDigitPin(string text, string? id, string? pin)
    {
        // TryParse's output is mapped to null on failure so that accepted and rejected rows
        // compare the same way. The rejected rows are a ten-digit ID, a five-digit PIN and
        // unlabelled numbers.
        Assert.Equal(id is null ? null : new ConnectionInvite(id, pin!), ConnectionInvite.TryParse(text, out var invite) ? invite : null);
    }

    [Theory]
    [InlineData("Bu bilgisayarın ID'si\n540273593\nParola\n4013", "540273593", "4013")]
    [InlineData("ID\n123 456 789\nParola: 0042\nParola: 0042", "123456789", "0042")]
    [InlineData("Bu bilgisayarın ID'si\n540273593\nKarşı 987654321\nParola\n4013", null, null)]
    public void InviteImageTextNeedsExactlyOneIdAndPin(string recognized, string? id, string? pin)
    {
        // In recognized image text, spaces inside the ID are dropped and a repeated identical PIN
        // is accepted. A second, different nine-digit number makes the result null.
        Assert.Equal(id is null ? null : new ConnectionInvite(id, pin!), InviteImageReader.Parse(recognized));
    }
}
