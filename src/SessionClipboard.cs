/*
 * Reads the clipboard's Unicode text, returning null for content marked as excluded from clipboard
 * monitoring or for non-text content. It also exposes the Windows clipboard sequence number so
 * callers can detect changes.
 */
using System.Runtime.InteropServices;

namespace JaldaRio;

internal static class SessionClipboard {
    internal const string Capability = "clipboard-changes-v1";
    internal const int MaximumTextLength = 7000;

    [DllImport("user32.dll", SetLastError = false)] internal static extern uint GetClipboardSequenceNumber();
    /// <summary>
    /// True once for each change of the sequence number since the value held in last, which it
    /// then updates.
    /// </summary>
    internal static bool SequenceChanged(ref uint last) {
        var current = GetClipboardSequenceNumber();
        if (current == last) return false;
        last = current;
        return true;
    }
    internal static string? ReadText() {
        var data = Clipboard.GetDataObject();
        return data is null || data.GetDataPresent("ExcludeClipboardContentFromMonitorProcessing", false) ? null : data.GetData(DataFormats.UnicodeText) as string;
    }
}
