/*
 * Records hold a renewal request, a customer's new-request message and an administrator's
 * decision, and LicenseWarning builds a staged expiry warning from an expiry time and the current
 * UTC time.
 */
using System;

namespace JaldaRio;

/// <summary>Yenileme talebi ve yönetici cevabı.</summary>
public sealed record LicenseRenewal(string Id, string UserName, string? TenantId, string CompanyName, DateTime CreatedUtc,
    string Status, string Message, string AdminReply = "", DateTime? UpdatedUtc = null, string? ReviewedBy = null,
    DateTime? ValidUntilUtc = null);

/// <summary>Müşterinin yeni talep açmak için gönderdiği yalnız mesaj.</summary>
public sealed record RenewalCreate(string Message);

public sealed record RenewalDecision(string Status, string Reply, string? ValidUntilDate = null);

// Lisans bitişi yaklaştığında veya dolduğunda gösterilecek uyarı aşaması.
public sealed record LicenseWarning(int Stage, int Days, string Text)
{
    public static LicenseWarning? For(DateTime? until, DateTime utc, bool admin = false)
    {
        // Administrators and licenses without an expiry never get a warning.
        if (admin || until is null) return null;
        // Partial days round up and past expiry counts as zero, so 3.2 days left becomes 4, which
        // falls in stage 7.
        var d = Math.Max(0, (int)Math.Ceiling((until.Value - utc).TotalDays));
        if (d > 15) return null;
        var st = d == 0 ? 0 : d <= 1 ? 1 : d <= 7 ? 7 : 15;
        return new(st, d, d == 0 ? "Lisansınızın süresi doldu. Yenileme talebi oluşturabilirsiniz." : $"Lisansınızın bitmesine {d} gün kaldı. Kesintisiz kullanım için yenileme talebi oluşturabilirsiniz.");
    }
}
