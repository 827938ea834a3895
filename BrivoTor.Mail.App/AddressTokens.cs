using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App;

/// <summary>
/// The text of a recipient box, <c>a@b.example; Name &lt;c@d.example&gt;; </c>, as a list of tokens: split
/// at each ';' or ',' that is not inside quotes or angle brackets, so a quoted name may hold either.
/// </summary>
public static class AddressTokens
{
    /// <summary>One recipient as typed, trimmed, and where it stands in the text (separators excluded).</summary>
    public readonly record struct Token(int Start, int End, string Text);

    /// <summary>
    /// There is always at least one token: empty text gives one empty token, and a trailing
    /// separator gives an empty last token.
    /// </summary>
    public static IReadOnlyList<Token> Tokens(string text)
    {
        var tokens = new List<Token>();
        int start = 0;
        bool quoted = false, angled = false;
        for (int i = 0; i < text.Length; i++)
        {
            switch (text[i])
            {
                // A quote flips the quoted state wherever it appears. While quoted, brackets and
                // separators are ignored.
                case '"': quoted = !quoted; break;
                case '<' when !quoted: angled = true; break;
                case '>' when !quoted: angled = false; break;
                case ';' or ',' when !quoted && !angled:
                    tokens.Add(new Token(start, i, text[start..i].Trim()));
                    start = i + 1;
                    break;
            }
        }
        tokens.Add(new Token(start, text.Length, text[start..].Trim()));
        return tokens;
    }

    /// <summary>The recipient the caret is in (or at the end of).</summary>
    public static Token TokenAt(string text, int caret) =>
        Tokens(text).First(t => caret <= t.End);

    /// <summary>The addresses in the box, leaving out whatever isn't one yet.</summary>
    public static IEnumerable<string> Addresses(string text) =>
        Tokens(text).Select(t => SingleAddress(t.Text)).OfType<string>();

    /// <summary>The address when the text is one recipient, bare or as <c>Name &lt;address&gt;</c>; otherwise null.</summary>
    public static string? SingleAddress(string text)
    {
        var token = text.Trim();
        // More than one token means a separator outside quotes or brackets, so more than one
        // recipient.
        if (Tokens(token).Count != 1) return null;
        // The last '<' is used, so a bracket inside a quoted name before it is skipped.
        var open = token.LastIndexOf('<');
        var address = open >= 0 && token.EndsWith('>') ? token[(open + 1)..^1].Trim() : token;
        return Senders.LooksLikeAddress(address) ? address : null;
    }

    /// <summary>A recipient as the box shows it; a name with a separator or bracket in it is quoted.</summary>
    public static string Format(EmailAddress address) =>
        string.IsNullOrWhiteSpace(address.Name) || !address.Name.Any(c => c is ',' or ';' or '<' or '>' or '"' or '@')
            ? address.Display
            : $"\"{address.Name.Replace('"', '\'')}\" <{address.Address}>";

    /// <summary>The text with these recipients added at the end, each one not already there.</summary>
    public static string Append(string text, IReadOnlyList<EmailAddress> addresses)
    {
        // Add returns false for an address already seen, which also drops duplicates within the
        // list itself.
        var present = new HashSet<string>(Addresses(text), StringComparer.OrdinalIgnoreCase);
        var kept = text.TrimEnd();
        var prefix = kept.Length == 0 ? "" : (kept[^1] is ';' or ',' ? kept : kept + ";") + " ";
        return prefix + string.Concat(addresses.Where(a => present.Add(a.Address)).Select(a => Format(a) + "; "));
    }

    /// <summary>The recipient at the caret replaced by <paramref name="address"/>, with the caret after it.</summary>
    public static (string Text, int Caret) Replace(string text, int caret, EmailAddress address)
    {
        var token = TokenAt(text, caret);
        var before = text[..token.Start].TrimEnd();
        var inserted = (before.Length == 0 ? "" : before + " ") + Format(address) + "; ";
        // Leading separators after the old token are dropped, so they don't double the "; " just
        // inserted.
        var after = text[token.End..].TrimStart(';', ',', ' ');
        return (inserted + after, inserted.Length);
    }
}
