/*
 * Starts the client against the stub server fixture and checks that the home window shows an
 * issued ID and PIN, and that a second process start for the same server exits with 0 while the
 * first process keeps running. Find and Pump are shared helpers that the other test classes also
 * call.
 */
using System.Diagnostics;
using Xunit;

namespace JaldaRio.Tests;

public class StartTests(StubServer server) : IClassFixture<StubServer>
{
    /// <summary>
    /// Controls.Find searches nested children too, and Single throws if no control or more than one
    /// control has the name.
    /// </summary>
    internal static T Find<T>(Control root, string name) where T : Control =>
        (T)root.Controls.Find(name, true).Single();

    /// <summary>
    /// Runs the WinForms message loop in 20 ms steps until done holds or the limit passes. It
    /// checks done once more at the end, so a condition that becomes true right at the deadline
    /// still counts.
    /// </summary>
    internal static bool Pump(Func<bool> done, int milliseconds = 20_000)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(20); }
        return done();
    }

    [Fact]
    public void HomeWindowShowsTheIdAndPinTheServerIssued()
    {
        Ui.Run(() =>
        {
            using var home = new MainForm(false, false, server.Url);
            home.Show();
            var id = Find<TextBox>(home, "OwnId");
            var pin = Find<TextBox>(home, "OwnPassword");
            // The server issues the ID asynchronously, so the test waits until the box holds nine
            // characters before checking the exact digit patterns.
            Assert.True(Pump(() => id.Text.Length == 9), "no ID: " + id.Text);
            Assert.Matches("^[0-9]{9}$", id.Text);
            Assert.Matches("^[0-9]{4}$", pin.Text);
            Assert.NotNull(Find<TextBox>(home, "TargetId"));
            Assert.NotNull(Find<Button>(home, "ConnectCustomer"));
        });
    }

    [Fact]
    public void SecondStartOfTheSameServerLeavesTheFirstRunning()
    {
        // The GUID makes the server argument unique to this run, so no other test's running
        // instance can match it.
        var server = "--server=ws://127.0.0.1:9/test-" + Guid.NewGuid().ToString("N");
        var folder = Path.Combine(Path.GetTempPath(), "jaldario-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        using var first = Process.Start(new ProcessStartInfo("mono", $"\"{Client.Exe}\" {server}") { WorkingDirectory = folder, UseShellExecute = false })!;
        try
        {
            // Gives the first instance time to start up before the second one begins.
            Thread.Sleep(8000);
            Assert.False(first.HasExited);
            // The second start must exit with 0 while the first process stays alive.
            var (code, _) = Client.Run(server);
            Assert.Equal(0, code);
            Assert.False(first.HasExited);
        }
        finally { if (!first.HasExited) first.Kill(); }
    }
}
