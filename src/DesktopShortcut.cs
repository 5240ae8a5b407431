/*
 * Puts a shortcut to the running program on the current user's desktop when none is there yet.
 * The .lnk is written by the shell's own WScript.Shell object, reached late-bound through COM.
 */
using System.Runtime.InteropServices;

namespace JaldaRio;

internal static class DesktopShortcut
{
    internal static void CreateForCurrentUser()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Brand.Name + ".lnk");
        if (File.Exists(path) || Environment.ProcessPath is not { } executable) return;
        Type? type;
        // Mono has no COM activation by ProgID and throws here; without the shell there is no
        // desktop to link into, so the start goes on without a shortcut.
        try { type = Type.GetTypeFromProgID("WScript.Shell"); } catch (SystemException) { return; }
        if (type is null) return;
        dynamic shell = Activator.CreateInstance(type)!;
        try
        {
            var link = shell.CreateShortcut(path);
            link.TargetPath = executable;
            link.WorkingDirectory = Path.GetDirectoryName(executable);
            link.IconLocation = executable + ",0";
            link.Description = Brand.Name;
            link.Save();
            Marshal.FinalReleaseComObject(link);
        }
        // A read-only or redirected desktop only costs the shortcut, never the start.
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException) { }
        finally { Marshal.FinalReleaseComObject(shell); }
    }
}
