/*
 * The ID and PIN a customer shares so that support can connect: Text is the message the share
 * buttons send, and TryParse reads one back from pasted text, where chat apps may have dropped the
 * line breaks so that "id:123456789parola:0042" arrives with both values back to back.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace JaldaRio;

public sealed record ConnectionInvite(string Id, string Password)
{
    // [0-9] rather than \d, which would also accept other scripts' digits. The lookaheads reject
    // longer runs, so a ten-digit number is no ID and "00421" no PIN.
    private static readonly Regex Pattern = new("\\bID\\s*[:=]?\\s*([0-9]{9})(?![0-9]).*?(?:parola|şifre|sifre|password|PIN)\\s*[:=]?\\s*([0-9]{4})(?![0-9])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);

    public string Text => $"Heh Süper uzak destek bağlantısı\nID: {Id}\nParola: {Password}";

    public static bool TryParse(string? text, [NotNullWhen(true)] out ConnectionInvite? invite)
    {
        var match = text is null ? Match.Empty : Pattern.Match(text);
        invite = match.Success ? new(match.Groups[1].Value, match.Groups[2].Value) : null;
        return invite is not null;
    }
}
