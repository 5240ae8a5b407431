/*
 * The identity this computer holds on one server: its ID, PIN, device token and device key, whether
 * viewers may use mouse and keyboard, and whether unattended (persistent) access was granted. Each
 * server's identity is a separate user-protected file, so a test server never replaces the live
 * one. Also names the per-user settings folder and owns the Windows startup entry of the agent.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace JaldaRio;

public sealed record DeviceSettings(string Id, string Password, string Token, string Server, bool AllowControl, bool PersistentAccess, string? DeviceKey)
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "EvroNixRemoteAgent";

    internal static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HehSuper");
    private static string Devices => Path.Combine(DirectoryPath, "Devices");
    // Case and a trailing slash do not make another server, the rule SaveConnection matches
    // customers by; hashing turns the address into a safe file name.
    private static string FileFor(string server) =>
        Path.Combine(Devices, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(server.Trim().TrimEnd('/').ToLowerInvariant())))[..32] + ".dat");
    // Startup relaunches the program as the tray agent, the same switch the service agent path uses.
    // This run's --server= switch goes along, as with elevation, so the agent comes back on the
    // server whose identity it hosts.
    private static string StartupCommand => $"\"{Application.ExecutablePath}\" --agent" +
        (Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--server=", StringComparison.Ordinal)) is { } server ? " " + server : "");

    internal void Save()
    {
        Directory.CreateDirectory(Devices);
        File.WriteAllBytes(FileFor(Server), WindowsSecrets.Protect(JsonSerializer.SerializeToUtf8Bytes(this), false));
    }

    /// <summary>
    /// Null when nothing was saved for this server; a file that cannot be unprotected or read
    /// throws.
    /// </summary>
    internal static DeviceSettings? LoadFor(string server)
    {
        var path = FileFor(server);
        return File.Exists(path) ? JsonSerializer.Deserialize<DeviceSettings>(WindowsSecrets.Unprotect(File.ReadAllBytes(path))) : null;
    }

    /// <summary>
    /// Revoking access forgets this computer's identity on every server.
    /// </summary>
    internal static void Delete()
    {
        if (Directory.Exists(Devices)) Directory.Delete(Devices, true);
    }

    internal static bool StartupEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunName) is string command && command == StartupCommand;
        }
    }

    internal static void SetStartup(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        if (enabled) key.SetValue(RunName, StartupCommand, RegistryValueKind.String);
        else key.DeleteValue(RunName, false);
    }
}
