namespace JaldaRio;

/// <summary>Müşteri cihazının bağlantı bilgisi.</summary>
public sealed record CustomerConnection(string DeviceId, string Server, string Password, string? DeviceKey = null, string? TenantId = null);
