/*
 * Declares immutable positional records with value equality for a first account, a device's
 * presence, a saved customer and a customer edit; a saved customer can nest a device presence.
 */
namespace JaldaRio;

public sealed record InitialAccount(string UserName, string CompanyName, string Password);
public sealed record DevicePresence(bool Online, bool Persistent, DateTime? AccessEnabledUtc, DateTime? LastSeenUtc, DateTime? ConnectedUtc, long TotalOnlineSeconds, long? UptimeSeconds);
/// <summary>
/// Carries only a HasPassword flag, never password text; Presence, DeviceKey, TenantId and
/// CompanyName default to null.
/// </summary>
public sealed record SavedCustomer(string Id, string Name, string Group, string DeviceId, string Server, string Notes, bool Favorite, bool HasPassword, DevicePresence Presence = null, string DeviceKey = null, string TenantId = null, string CompanyName = null);
/// <summary>
/// Password defaults to null and ClearPassword to false.
/// </summary>
public sealed record CustomerEdit(string Name, string Group, string DeviceId, string Server, string Notes, bool Favorite, string Password = null, bool ClearPassword = false, string DeviceKey = null, string TenantId = null);
