/*
 * Checks that a release manifest is well formed and signed, and that a downloaded file matches it.
 * Verify bounds every field: the component must be client or server, the version must parse, the
 * size must be 1 byte to 256 MiB, and the hash must be 64 hex digits. It then checks an
 * RSA-PSS/SHA-256 signature over Canonical using a PEM public key embedded as an assembly
 * resource. VerifyFile compares the file's length and SHA-256 with the manifest, so it only means
 * something after Verify has accepted that manifest.
 */
using System.Security.Cryptography;
using System.Text;

namespace JaldaRio;

public sealed record ReleaseManifest(string Component, string Version, long Size, string Sha256, string Signature);

public static class ReleaseSecurity
{
    /// <summary>
    /// The signed bytes join the fields with newlines, format the size with the invariant culture
    /// and upper-case the hash, so signer and verifier produce identical bytes whatever the locale
    /// or hex case.
    /// </summary>
    public static byte[] Canonical(ReleaseManifest m) => Encoding.UTF8.GetBytes(
        $"HehSuperUpdate/1\n{m.Component}\n{m.Version}\n{m.Size.ToString(System.Globalization.CultureInfo.InvariantCulture)}\n{m.Sha256.ToUpperInvariant()}");

    public static void Verify(ReleaseManifest m, string component)
    {
        if (m.Component != component || (component is not ("client" or "server")) || !Version.TryParse(m.Version, out _)
            || m.Size is < 1 or > 256 * 1024 * 1024 || m.Sha256 is not { Length: 64 } || !m.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Güncelleme bildirimi geçersiz.");
        using Stream input = typeof(ReleaseSecurity).Assembly.GetManifestResourceStream("HehSuper.UpdatePublicKey")
            ?? throw new InvalidDataException("Güncelleme anahtarı eksik.");
        using StreamReader reader = new(input);
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(reader.ReadToEnd());
        try
        {
            if (!rsa.VerifyData(Canonical(m), Convert.FromBase64String(m.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                throw new InvalidDataException("Güncellemenin dijital imzası doğrulanamadı.");
        }
        catch (FormatException ex)
        {
            // A malformed Base64 signature is reported as the same InvalidDataException type that
            // callers already handle.
            throw new InvalidDataException("Güncelleme imzası geçersiz.", ex);
        }
    }

    public static async Task VerifyFile(string path, ReleaseManifest m)
    {
        using FileStream file = File.OpenRead(path);
        if (file.Length != m.Size || !Convert.ToHexString(await SHA256.HashDataAsync(file)).Equals(m.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Güncelleme dosyasının boyutu veya SHA-256 değeri uyuşmuyor.");
    }
}
