/*
 * Receives one file in checked chunks, either into a throwaway part file beside its destination or
 * into a resumable part file kept in a cache folder, and publishes it only after its length and
 * SHA-256 match. SuggestedPath and ReceiveIn clean a remote name into a local one.
 * ReceiveResumable looks up or creates a JSON state record that ties a part file to a destination.
 * Callers then Append chunks in order, may call SelectDestination in the same folder, and finish
 * with Commit, Interrupt or Dispose.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JaldaRio;

public sealed class IncomingFile : IDisposable {
    /// <summary>
    /// replaceSize is non-null only when SelectDestination chose a file to overwrite. statePath
    /// stays null for non-resumable instances. keepPartial is set only by Interrupt.
    /// </summary>
    private readonly FileStream stream; private readonly string temporary; private readonly string expectedHash; private string destination; private readonly long expectedSize; private bool committed, disposed; bool keepPartial; long? replaceSize; DateTime replaceStamp; string? statePath;
    /// <summary>
    /// Keeps the last path segment, replaces invalid characters and prefixes HS_ to empty,
    /// overlong, dot-leading or reserved device names. For example, "..\x\CON.txt" becomes
    /// "x/CON.txt" after the slash swap, then "CON.txt", then "HS_CON.txt".
    /// </summary>
    public static string SuggestedPath(string directory, string remoteName) {
        string n = Path.GetFileName((remoteName ?? "dosya").Replace('\\','/')).Trim().TrimEnd('.');
        foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c,'_');
        if (n.Length == 0 || n.Length > 160 || n.StartsWith('.')
            || System.Text.RegularExpressions.Regex.IsMatch(n, "^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\\.|$)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            n = "HS_" + (n.Length > 160 ? n[..160] : n);
        // Some file names are special to Explorer itself. Accepting them in a remote folder is harmless; receiving them with their original
        // name inside the far computer's Startup folder would not be.
        if (n.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) || n.Equals("autorun.inf", StringComparison.OrdinalIgnoreCase))
            n = "HS_" + n;
        return Path.Combine(directory, n);
    }
    /// <summary>
    /// Only a path in the folder of the current destination is accepted. The size and time of an
    /// existing file are recorded so that Commit can refuse to replace it if it changed in between.
    /// </summary>
    public void SelectDestination(string path, long? overwriteSize, DateTime overwriteStamp) {
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetDirectoryName(Path.GetFullPath(destination)),
                StringComparison.OrdinalIgnoreCase)) throw new IOException("Hedef klasör değişti.");
        destination = path; replaceSize = overwriteSize; replaceStamp = overwriteStamp;
    }
    public long TotalSize => expectedSize; public long Received { get; private set; } public string Destination => destination;
    /// <summary>
    /// GetCurrentHash reads the digest of the bytes so far without resetting the running hash, so
    /// Append can continue afterwards.
    /// </summary>
    public string PrefixHash => Convert.ToHexString(hash.GetCurrentHash());
    public static IncomingFile ReceiveResumable(string directory, string name, long size, string sha256, string cacheDirectory = null,
        CancellationToken ct = default)
    {
        // The hash must be exactly 64 hex characters, meaning 32 bytes of SHA-256 in hex.
        if (size < 0 || sha256.Length != 64 || !sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("Geçersiz dosya bilgisi.");
        Directory.CreateDirectory(directory); string cache = cacheDirectory ?? Path.Combine(directory, ".EvroNixTransfers");
        Directory.CreateDirectory(cache);
        // The cache key is the hex SHA-256 of "name|size|HASH". A given name, size and hash
        // therefore always finds the same state and part files.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((name ?? "dosya") + "|" + size + "|" + sha256.ToUpperInvariant())));
        string statePath = Path.Combine(cache, key + ".json"), partialPath = Path.Combine(cache, key + ".partial");
        ResumeState? state = null;
        if (File.Exists(statePath)) {
            try { state = JsonSerializer.Deserialize<ResumeState>(File.ReadAllText(statePath)); }
            catch (JsonException) { }
            // A stored state is dropped if it does not match, points to another folder, or its
            // destination now exists. A fresh unique name is then chosen.
            if (state is null || state.Size != size || state.Hash != sha256 ||
                Path.GetDirectoryName(Path.GetFullPath(state.Destination)) != Path.GetFullPath(directory) ||
                File.Exists(state.Destination)) state = null;
        }
        if (state is null) {
            using IncomingFile first = ReceiveIn(directory, name, size, sha256);
            state = new(first.Destination, size, sha256);
            File.WriteAllText(statePath, JsonSerializer.Serialize(state));
            // Any part file left over from a discarded state would be hashed as received data, so
            // it is removed.
            if (File.Exists(partialPath)) File.Delete(partialPath);
        }
        return new(state.Destination, size, sha256, partialPath, statePath, ct);
    }
    readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private IncomingFile(string destination, long size, string sha256, string partialPath, string statePath, CancellationToken ct) {
        this.destination = destination; expectedSize = size; expectedHash = sha256; temporary = partialPath; this.statePath = statePath;
        stream = new(temporary, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 65536, true);
        try {
            // A part file longer than the declared size cannot be a valid prefix, so it is emptied
            // and the transfer starts over.
            if (stream.Length > size) stream.SetLength(0);
            byte[] b = new byte[65536]; int count;
            // Existing bytes are rehashed so the final digest covers the whole file. The loop
            // leaves the stream at its end, where Append continues writing.
            while ((count = stream.Read(b)) > 0) { ct.ThrowIfCancellationRequested(); hash.AppendData(b, 0, count); }
            Received = stream.Length;
        } catch { stream.Dispose(); hash.Dispose(); throw; }
    }
    /// <summary>
    /// Only resumable instances keep their part and state files. Others are cleaned up as in
    /// Dispose.
    /// </summary>
    public void Interrupt() { keepPartial = statePath is not null; Dispose(); }
    public static IncomingFile ReceiveIn(string directory, string remoteName, long size, string sha256) {
        Directory.CreateDirectory(directory);
        string name = Path.GetFileName((remoteName ?? "dosya").Replace('\\', '/'));
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        name = name.Trim().TrimEnd('.'); if (string.IsNullOrWhiteSpace(name)) name = "dosya";
        string extension = Path.GetExtension(name); if (extension.Length > 20) extension = "";
        string baseName = Path.GetFileNameWithoutExtension(name); if (baseName.Length > 120) baseName = baseName[..120];
        // The GUID makes the name unique, e.g. "report.pdf" becomes "HS_report_<32 hex
        // digits>.pdf".
        return new(Path.Combine(directory, $"HS_{baseName}_{Guid.NewGuid():N}{extension}"), size, sha256); // never overwrite a user's file
    }
    public IncomingFile(string destination, long size, string sha256) {
        if (size < 0 || sha256.Length != 64 || !sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("Geçersiz dosya bilgisi.");
        if (File.Exists(destination)) throw new IOException("Hedefte aynı isimde dosya var. Farklı bir isim seçin.");
        this.destination = destination; expectedSize = size; expectedHash = sha256;
        // The part file sits next to the destination, so Commit's move stays within one folder.
        temporary = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 24576, true);
    }
    public async Task Append(long offset, byte[] bytes, CancellationToken ct) {
        // Chunks must arrive strictly in order, with 1 to 24576 bytes each and none past the
        // declared size. For example, with size 50000 and 49152 bytes received, the largest
        // allowed chunk is 848 bytes.
        if (disposed || committed || offset != Received || bytes.Length is < 1 or > 24576 || bytes.Length > expectedSize - Received)
            throw new InvalidDataException("Dosya parçası sırası veya boyutu hatalı.");
        await stream.WriteAsync(bytes, ct); hash.AppendData(bytes); Received += bytes.Length;
    }
    public async Task Commit(CancellationToken ct) {
        // GetHashAndReset consumes the running hash, so verification happens once, before anything
        // is flushed or moved.
        if (disposed || committed || Received != expectedSize || !Convert.ToHexString(hash.GetHashAndReset()).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Dosya boyutu veya SHA-256 doğrulaması başarısız.");
        await stream.FlushAsync(ct); ct.ThrowIfCancellationRequested(); stream.Dispose();
        if (replaceSize is long expected) {
            FileInfo current = new(destination);
            // The replace target must still have the recorded length and write time and must not
            // be a reparse point.
            if (!current.Exists || current.Length != expected || current.LastWriteTimeUtc != replaceStamp || (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Hedef dosya seçimden sonra değişti. Yeniden deneyin.");
            File.Replace(temporary, destination, null); }
        else File.Move(temporary, destination, overwrite: false);
        committed = true; if (statePath is not null) File.Delete(statePath);
    }
    public void Dispose() { if (disposed) return; disposed = true; stream.Dispose(); hash.Dispose();
        // Cleanup failures are swallowed so that Dispose does not throw while a transfer is being
        // abandoned.
        if (!committed && !keepPartial) try { File.Delete(temporary); if (statePath is not null) File.Delete(statePath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    private sealed record ResumeState(string Destination, long Size, string Hash);
}

/// <summary>
/// Monitor position and size, in the coordinates the values were taken from.
/// </summary>
public sealed record MonitorDescription(string Id, string Name, int X, int Y, int Width, int Height);
public sealed record DiskDescription(string Name, long TotalBytes, long FreeBytes);
/// <summary>
/// Describes the remote computer, with memory and disk sizes in bytes.
/// </summary>
public sealed record ComputerDescription(string Name, string Windows, string Processor, long MemoryBytes, DiskDescription[] Disks);
