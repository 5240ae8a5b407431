/*
 * Keeps one shared transfer queue per server, device and owner triple in a static registry, so
 * every caller using the same triple sees the same item list. Add deduplicates items by direction,
 * path and destination, and reuses an existing entry instead of adding a second.
 */
namespace JaldaRio;

internal sealed class TransferQueue
{
    /// <summary>
    /// Tuple keys compare strings ordinally with case, unlike the case-insensitive item matching in
    /// Add. Clear empties the whole registry.
    /// </summary>
    private static readonly Dictionary<(string Server, string Device, string Owner), TransferQueue> sessions = [];
    public static TransferQueue For(string server, string device, string owner)
    {
        var key = (server, device, owner);
        if (!sessions.TryGetValue(key, out var queue)) sessions[key] = queue = new();
        return queue;
    }
    public static void Clear() => sessions.Clear();
    /// <summary>
    /// Only stored here; this class never sets or reads it.
    /// </summary>
    public bool Busy { get; set; }
    public Item Add(string path, bool upload, string destination)
    {
        var existing = Items.FirstOrDefault(x => x.Upload == upload && string.Equals(x.Destination, destination, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));
        // A duplicate in "Tamamlandı" or "Atlandı" state is reset to "Bekliyor". A duplicate in
        // any other state is returned unchanged.
        if (existing is not null) { if (existing.State is "Tamamlandı" or "Atlandı") existing.State = "Bekliyor"; return existing; }
        var item = new Item(path, upload, destination); Items.Add(item); return item;
    }
    public List<Item> Items { get; } = [];
    internal sealed class Item(string path, bool upload, string destination) { public string Path { get; } = path; public bool Upload { get; } = upload; public string Destination { get; } = destination; public string State { get; set; } = "Bekliyor"; public override string ToString() => $"{State} · {(Upload ? "Gönder" : "Al")} · {Path} → {Destination}"; }
}
