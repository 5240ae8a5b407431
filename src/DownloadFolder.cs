/*
 * Where received files land: the user's Downloads folder (its shell folder setting, else the
 * profile's Downloads) with the program's own subfolder, the place the persistent-access consent
 * names. WorkflowCheck points it at its own folder through CheckDirectory.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;

namespace JaldaRio;

internal static class DownloadFolder
{
    internal static string? CheckDirectory;

    internal static string Current => CheckDirectory ?? Path.Combine(Environment.ExpandEnvironmentVariables(
        Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders", "{374DE290-123F-4565-9164-39C4925E467B}", null) as string
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")), "EvroNix");

    /// <summary>
    /// Creates the folder if needed and opens it in the file manager.
    /// </summary>
    internal static void Open(IWin32Window owner)
    {
        try
        {
            var folder = Current;
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        { MessageBox.Show(owner, "Gelen dosyalar klasörü açılamadı: " + error.Message); }
    }
}
