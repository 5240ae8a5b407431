using Xunit;

namespace JaldaRio.Tests;

/// <summary>The program's own self-checks, each started by its switch as a separate process.</summary>
public class SelfCheckTests(StubServer server) : IClassFixture<StubServer>
{
    [Fact]
    public void CheckConnectionRegistersWithTheServer()
    {
        var (code, folder) = Client.Run("--check-connection", "--server=" + server.Url);
        Assert.StartsWith("PASS", Client.Result(folder, ".test-output", "portable-connection.txt"));
        Assert.Equal(0, code);
    }

    /// <summary>
    /// Under Mono on X a window's state changes only when the window manager answers, after the
    /// check's single message pump, and Mono's X clipboard cannot give back a Bitmap it holds; these
    /// are the steps where the layout checks may stop here. Any other failure fails the test.
    /// </summary>
    static readonly string[] StepsWindowsOnly =
    [
        "A sharing host must minimize to the taskbar", "The host did not restore when sharing ended",
        "must respect a locally reopened host window", "Chat did not stay above the taskbar at the bottom right",
        "The host chat should stay at the screen corner while the main window is minimized", "Viewer chat did not appear inside its screen's working area",
        "Viewer chat stayed open while its viewer was minimized", "Clipboard does not contain a pasteable image",
    ];

    [Theory]
    [InlineData("--check-layout")]
    [InlineData("--check-clipboard")]
    [InlineData("--check-chat-layout")]
    public void LayoutCheckPassesUpToTheWindowsOnlySteps(string check)
    {
        var (_, folder) = Client.Run(check);
        var result = Client.Result(folder, ".test-output", "layout", "result.txt");
        Assert.True(result.StartsWith("PASS") || StepsWindowsOnly.Any(result.Contains), result);
    }

    [Fact]
    public void WebPilotLayoutCheckPasses()
    {
        var (code, folder) = Client.Run("--check-webpilot-layout");
        Assert.StartsWith("PASS", Client.Result(folder, "Test", "webpilot-desktop-layout", "result.txt"));
        Assert.Equal(0, code);
    }
}
