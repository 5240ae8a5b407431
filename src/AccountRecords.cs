/*
 * Records carry account data between the client and its account service: an admin user listing,
 * sign-up input, a member profile with separate edit and password forms, and companies. They hold
 * data only, and the trailing admin-view fields default to null.
 */
namespace JaldaRio;

/// <summary>Yönetim için kullanıcı görünümü.</summary>
public sealed record AdminUserView(
    string UserName,
    DateTime? RegisteredUtc,
    DateTime? ValidUntilUtc,
    int? RemainingDays,
    bool Enabled,
    bool IsAdmin,
    string Status,
    string? TenantId = null,
    string? CompanyName = null,
    string? FullName = null,
    string? Email = null,
    string? Phone = null
);

/// <summary>Üye kayıt formu.</summary>
public sealed record MemberRegistration(
    string FullName,
    string Email,
    string Phone,
    string CompanyName,
    string UserName,
    string Password
);

/// <summary>Üye profili.</summary>
public sealed record MemberProfile(
    string UserName,
    string FullName,
    string Email,
    string Phone,
    string TenantId,
    string CompanyName
);

/// <summary>Profil güncelleme formu.</summary>
public sealed record MemberProfileEdit(
    string FullName,
    string Email,
    string Phone
);

/// <summary>Şifre değiştirme formu.</summary>
public sealed record MemberPasswordEdit(
    string CurrentPassword,
    string NewPassword
);

/// <summary>Firma görünümü.</summary>
public sealed record CompanyView(string Id, string Name)
{
    /// <summary>
    /// Shows the name and at most the first eight characters of Id: Id "abcdef123456" gives "Name ·
    /// abcdef12", while a shorter Id such as "42" appears whole because Min caps the range at its
    /// length.
    /// </summary>
    public string Label => $"{Name} · {Id[..System.Math.Min(8, Id.Length)]}";
}
