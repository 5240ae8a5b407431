// Stands in for the server's release feed that UpdateUi reads: the newest package placed in the
// releases folder as COMPONENT-ARCH-VERSION.EXT (e.g. client-x64-0.23.25.0.exe) is described by a
// manifest whose size and SHA-256 are computed from the file and whose RSA-PSS/SHA-256 signature
// covers the same canonical text as ReleaseSecurity.Canonical in the client.
using System.Security.Cryptography;
using System.Text;

namespace Server;

sealed record ReleaseManifest(string Component, string Version, long Size, string Sha256, string Signature);

sealed class Releases(string keyPath, string folder)
{
    public string Folder { get; } = folder;
    private readonly RSA key = Load(keyPath);

    private static RSA Load(string path) { var rsa = RSA.Create(); rsa.ImportFromPem(File.ReadAllText(path)); return rsa; }

    /// <summary>Highest version among the files named for this component and architecture.</summary>
    private (FileInfo File, Version Version)? Newest(string component, string arch)
    {
        if (!Directory.Exists(Folder)) return null;
        var prefix = $"{component}-{arch}-";
        return new DirectoryInfo(Folder).EnumerateFiles(prefix + "*")
            .Select(f => (File: f, Text: Path.GetFileNameWithoutExtension(f.Name)[prefix.Length..]))
            .Where(f => Version.TryParse(f.Text, out _))
            .Select(f => (f.File, Version: Version.Parse(f.Text)))
            .OrderByDescending(f => f.Version).Cast<(FileInfo, Version)?>().FirstOrDefault();
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/api/release/{component}/{arch}/manifest", async (string component, string arch) =>
        {
            if (Newest(component, arch) is not { } found) return Results.NotFound(new { error = "Bu bileşen için yayın yok." });
            var (file, version) = found;
            await using var stream = file.OpenRead();
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream));
            var unsigned = new ReleaseManifest(component, version.ToString(), file.Length, hash, "");
            // The same bytes as the client's ReleaseSecurity.Canonical: fixed header, fields joined
            // by newlines, invariant size, upper-case hash.
            var canonical = Encoding.UTF8.GetBytes($"HehSuperUpdate/1\n{component}\n{unsigned.Version}\n{file.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)}\n{hash.ToUpperInvariant()}");
            return Results.Ok(unsigned with { Signature = Convert.ToBase64String(key.SignData(canonical, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) });
        });
        app.MapGet("/api/release/{component}/{arch}/package", (string component, string arch) =>
            Newest(component, arch) is { } found ? Results.File(found.File.FullName, "application/octet-stream", found.File.Name) : Results.NotFound(new { error = "Bu bileşen için yayın yok." }));
    }
}
