/*
 * DPAPI protection for what the program keeps on disk: device tokens, the remembered staff session,
 * restart tickets and the service handoff. A blob protected for the machine can be read by any
 * account on this computer, which the service needs; one protected for the user only by that user.
 */
using System.Security.Cryptography;

namespace JaldaRio;

internal static class WindowsSecrets
{
    /// <summary>
    /// The first byte records the scope, so Unprotect opens the blob with the scope it was sealed
    /// with.
    /// </summary>
    internal static byte[] Protect(byte[] data, bool machine)
    {
        var sealedData = ProtectedData.Protect(data, null, machine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
        var result = new byte[sealedData.Length + 1];
        result[0] = machine ? (byte)1 : (byte)0;
        sealedData.CopyTo(result, 1);
        return result;
    }

    /// <summary>
    /// Throws CryptographicException for an empty, foreign or damaged blob.
    /// </summary>
    internal static byte[] Unprotect(byte[] data)
    {
        if (data.Length < 2 || data[0] > 1) throw new CryptographicException("Korunan veri okunamadı.");
        return ProtectedData.Unprotect(data.Skip(1).ToArray(), null, data[0] == 1 ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
    }
}
