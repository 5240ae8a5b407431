/*
 * Holds one finished support session's report as an immutable record, builds the plain-text body
 * used for the PDF, and persists it as a JSON draft. Drafts go into a folder whose name is derived
 * from the tenant id, so each tenant id gets its own folder.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace JaldaRio;

/// <summary>Tenant-separated local draft and PDF source for one completed remote-support session.</summary>
internal sealed record ServiceReport(string Id, string DeviceId, string Server, DateTime StartedUtc, DateTime EndedUtc, double Seconds, string Personnel, string Problem, string Work, string Result, string? TenantId = null) {
    public static string ReportRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvroNixRemote", "Reports");
    /// <summary>
    /// Hashing with SHA-256 and hex-encoding gives a fixed 64-character folder name with no path
    /// characters in it. A null tenant is hashed as "local".
    /// </summary>
    public static string DirectoryFor(string? tenant) => Path.Combine(ReportRoot, Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(tenant ?? "local"))));
    public string Text => $"SERVİS FORMU {Id}\nCihaz: {DeviceId}\nPersonel: {Personnel}\nBaşlangıç: {StartedUtc.ToLocalTime():dd.MM.yyyy HH:mm:ss}\nBitiş: {EndedUtc.ToLocalTime():dd.MM.yyyy HH:mm:ss}\nBağlı süre: {ViewerForm.FormatDuration(TimeSpan.FromSeconds(Seconds))}\n\nSorun: {Problem}\n\nYapılan işlem: {Work}\n\nSonuç: {Result}";
    /// <summary>
    /// The JSON is written to a .tmp file and then moved over the target. A failed write therefore
    /// leaves the earlier draft in place, not a half-written one. Saving the same Id again replaces
    /// the previous draft.
    /// </summary>
    public string SaveDraft() { var dir = DirectoryFor(TenantId); Directory.CreateDirectory(dir); var path = Path.Combine(dir, Id + ".json"); var temp = path + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(this)); File.Move(temp, path, true); return path; }
}
