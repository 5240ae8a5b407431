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
}
