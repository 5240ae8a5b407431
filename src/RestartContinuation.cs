/*
 * Arranges for the program to relaunch itself exactly once after Windows restarts, then hands back
 * the server and device it should reconnect to. Schedule writes a protected ticket named by a
 * random GUID and a RunOnce value whose command carries the same GUID. On the next start, Take
 * consumes that ticket and returns the record only if it passes every check. Cancel undoes both
 * parts of Schedule.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Win32;

namespace JaldaRio;

internal sealed record RestartContinuation(
    string Server,
    string DeviceId,
    DateTimeOffset PreviousBoot,
    DateTimeOffset Expires)
{
    private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    private const string RunOnceName = "EvroNixRestartOnce";
    internal const string ArgumentPrefix = "--restart-once=";

    private static string TicketPath(Guid id) =>
        Path.Combine(DeviceSettings.DirectoryPath, "RestartOnce", id.ToString("N") + ".dat");
    /// <summary>
    /// Estimated as the current time minus system uptime, so the result shifts slightly from one
    /// call to the next.
    /// </summary>
    private static DateTimeOffset BootTime() => DateTimeOffset.UtcNow.AddMilliseconds(-Environment.TickCount64);

    internal static bool CanSchedule(DeviceSettings? identity)
    {
        if (identity is null || Program.CheckMode || Program.ServiceAgent || !Environment.UserInteractive || Environment.ProcessPath is not { } executable)
            return false;
        // A GUID in "N" format is always 32 characters, so testing with Guid.Empty measures the
        // length of any real command.
        return Command(executable, Guid.Empty).Length <= 260;
    }
    internal static string Command(string executable, Guid id) => $"\"{executable}\" {ArgumentPrefix}{id:N}";

    internal static Guid Schedule(DeviceSettings identity)
    {
        if (!CanSchedule(identity))
            throw new IOException("Bu Windows oturumunda tek seferlik yeniden bağlantı hazırlanamadı.");
        // The nonce names both the ticket file and the RunOnce argument, which ties the two
        // together.
        var nonce = Guid.NewGuid();
        var ticket = TicketPath(nonce);
        Directory.CreateDirectory(Path.GetDirectoryName(ticket)!);
        var record = new RestartContinuation(identity.Server, identity.Id, BootTime(), DateTimeOffset.UtcNow.AddMinutes(30));
        try
        {
            // CreateNew throws if the ticket already exists. The JSON record passes through
            // WindowsSecrets.Protect before it is written.
            using (var file = new FileStream(ticket, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                file.Write(WindowsSecrets.Protect(JsonSerializer.SerializeToUtf8Bytes(record), false));
            using var key = Registry.CurrentUser.CreateSubKey(RunOnceKey)!;
            // Only one RunOnce value per account is allowed. Throwing here reaches the catch,
            // which removes this ticket and leaves the existing value alone.
            if (key.GetValue(RunOnceName) != null)
                throw new IOException("Bu Windows hesabında tek seferlik yeniden bağlantı zaten bekliyor.");
            key.SetValue(RunOnceName, Command(Environment.ProcessPath!, nonce), RegistryValueKind.String);
        }
        catch
        {
            Cancel(nonce);
            throw;
        }
        return nonce;
    }

    internal static void Cancel(Guid nonce)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunOnceKey, true);
            // The value is deleted only when it matches this nonce's exact command, so a
            // continuation scheduled with another nonce survives.
            if (key?.GetValue(RunOnceName) is string value && value == Command(Environment.ProcessPath!, nonce))
                key.DeleteValue(RunOnceName, false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        DeleteTicket(TicketPath(nonce));
    }

    /// <summary>
    /// Valid only before expiry, and only if the estimated boot time is more than 2 s later than
    /// the recorded one. The 2 s covers the drift of the estimate.
    /// </summary>
    internal bool CanResume(DateTimeOffset now, DateTimeOffset boot) =>
        now < Expires && boot > PreviousBoot.AddSeconds(2);

    internal static RestartContinuation? Take(string argument)
    {
        if (!Guid.TryParseExact(argument, "N", out var nonce) || !Environment.UserInteractive)
            return null;
        var source = TicketPath(nonce);
        var consumed = source + ".used";
        try
        {
            // Renaming the ticket first means it can be used once only: a second Take with the
            // same nonce fails the move and returns null. The finally deletes the .used copy
            // whatever the outcome.
            File.Move(source, consumed);
            try
            {
                if (new FileInfo(consumed).Length > 8192)
                    return null;
                var record = JsonSerializer.Deserialize<RestartContinuation>(WindowsSecrets.Unprotect(File.ReadAllBytes(consumed)));
                // The server must be an absolute wss address, or a ws address whose host is
                // loopback.
                if (record is null || !record.CanResume(DateTimeOffset.UtcNow, BootTime()) ||
                    !Uri.TryCreate(record.Server, UriKind.Absolute, out var server) ||
                    (server.Scheme != "wss" && (server.Scheme != "ws" || !server.IsLoopback)))
                    return null;
                // The device ID must also match the settings currently stored for that server.
                return DeviceSettings.LoadFor(record.Server)?.Id == record.DeviceId ? record : null;
            }
            finally { DeleteTicket(consumed); }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception or JsonException or System.Security.SecurityException or ArgumentException) { return null; }
    }

    private static void DeleteTicket(string path)
    {
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
    }
}
