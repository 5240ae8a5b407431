/*
 * "Beni hatırla": one staff sign-in kept in a user-protected file under the settings folder. It
 * belongs to the server it was issued by, so starting against another server restores nothing.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace JaldaRio;

internal sealed record RememberedStaffSession(string Server, string Token, DateTime ExpiresUtc)
{
    private static string FilePath => Path.Combine(DeviceSettings.DirectoryPath, "staff-session.dat");

    /// <summary>
    /// False when the file cannot be written; callers report that and keep the login.
    /// </summary>
    internal static bool Save(StaffApiClient api)
    {
        try
        {
            Directory.CreateDirectory(DeviceSettings.DirectoryPath);
            File.WriteAllBytes(FilePath, WindowsSecrets.Protect(JsonSerializer.SerializeToUtf8Bytes(new RememberedStaffSession(api.Server, api.Token, api.ExpiresUtc)), false));
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException) { return false; }
    }

    /// <summary>
    /// The server is compared in the normalized form StaffApiClient.Server has. A missing,
    /// unreadable or expired session gives null.
    /// </summary>
    internal static RememberedStaffSession? Load(string server)
    {
        try
        {
            var saved = JsonSerializer.Deserialize<RememberedStaffSession>(WindowsSecrets.Unprotect(File.ReadAllBytes(FilePath)));
            return saved is not null && saved.ExpiresUtc > DateTime.UtcNow && Uri.TryCreate(server.Trim(), UriKind.Absolute, out var target) && target.AbsoluteUri == saved.Server ? saved : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { return null; }
    }

    /// <summary>
    /// True when no remembered session is left, including when there was none.
    /// </summary>
    internal static bool Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); return true; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }
}
