/*
 * Shows a licence-expiry reminder at most once per server, user, expiry date and warning stage. An
 * in-memory set stops repeats within one process, and a marker file under the device settings
 * directory stops repeats across runs. If the user answers Yes, the renewal form opens modally
 * over the given owner. Nothing is shown in check mode or when LicenseWarning.For returns null.
 */
using System.Security.Cryptography;
using System.Text;

namespace JaldaRio;

internal static class LicenseReminder
{
    private static readonly HashSet<string> shown = [];

    internal static void ShowIfNeeded(IWin32Window owner, StaffApiClient api)
    {
        if (!Program.CheckMode && LicenseWarning.For(api.ValidUntilUtc, DateTime.UtcNow, api.IsAdmin) is { } warning)
        {
            // Hashing gives a fixed-length hex name that can be used as a file name. The expiry is
            // written in round-trip "O" format, so a new expiry date or a new stage gives a new
            // identity and allows the reminder again.
            var identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                $"{api.Server}|{api.UserName}|{api.ValidUntilUtc.Value:O}|{warning.Stage}")));
            // Add returns false for an identity already seen in this process.
            if (!shown.Add(identity))
            {
                return;
            }

            var noticePath = Path.Combine(DeviceSettings.DirectoryPath, "LicenseNotices", identity + ".seen");
            try
            {
                if (File.Exists(noticePath))
                {
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(noticePath)!);
                // The marker is written before the message box appears, so the reminder counts as
                // seen even if the user answers No or closes the box.
                File.WriteAllText(noticePath, DateTime.UtcNow.ToString("O"));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
            // If the marker cannot be checked or written because of an IO or access error, that
            // error is ignored and the reminder is still shown.
            if (MessageBox.Show(
                    owner,
                    warning.Text + "\n\nYenileme taleplerinizi açmak ister misiniz?",
                    "Heh Süper · Lisans hatırlatması",
                    MessageBoxButtons.YesNo,
                    warning.Days == 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information)
                == DialogResult.Yes)
            {
                using var renewal = new LicenseRenewalForm(api);
                renewal.ShowDialog(owner);
            }
        }
    }
}
