namespace BrivoTor.Mail.Core.Mail;

/// <summary>A `mailto:` link, taken apart.</summary>
/// <remarks>
/// RFC 6068: an address list, then query fields with percent-encoded values. Control characters
/// are stripped from every decoded field here, and line breaks are taken out of the addresses and the subject,
/// because dirt in a recipient or subject field would end up in a header.
/// </remarks>
public sealed record MailtoLink(IReadOnlyList<string> To, IReadOnlyList<string> Cc, IReadOnlyList<string> Bcc, string Subject, string Body) {
    const string Scheme = "mailto:";

    /// <summary>Does this text use the scheme at all?</summary>
    public static bool IsMailto(string text) =>
        text.TrimStart().StartsWith(Scheme, StringComparison.OrdinalIgnoreCase);

    /// <summary>Null when the text isn't a `mailto:` link.</summary>
    public static MailtoLink? Parse(string text) {
        text = text.Trim();
        if (!IsMailto(text)) return null;
        string rest = text[Scheme.Length..].TrimStart('/');
        int query = rest.IndexOf('?');
        string to = query < 0 ? rest : rest[..query];
        string fields = query < 0 ? "" : rest[(query + 1)..];

        var recipients = new List<string>(Addresses(to));
        var cc = new List<string>();
        var bcc = new List<string>();
        string subject = "", body = "";
        foreach (string field in fields.Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            int equals = field.IndexOf('=');
            // A field without '=' carries no value and is skipped.
            if (equals < 0) continue;
            // The key is decoded, trimmed and lowercased, so "Subject" and "%73ubject" both match.
            // Unknown keys are ignored.
            switch (Decode(field[..equals]).Trim().ToLowerInvariant()) {
                // Recipients from to= are appended after those in the path; cc and bcc also
                // accumulate across repeats.
                case "to": recipients.AddRange(Addresses(field[(equals + 1)..])); break;
                case "cc": cc.AddRange(Addresses(field[(equals + 1)..])); break;
                case "bcc": bcc.AddRange(Addresses(field[(equals + 1)..])); break;
                // The subject is one header line, so its breaks become spaces. A repeated subject
                // or body keeps the last one.
                case "subject": subject = Clean(Decode(field[(equals + 1)..])).Replace('\n', ' ').Trim(); break;
                case "body": body = Clean(Decode(field[(equals + 1)..])); break;
            }
        }
        return new MailtoLink(recipients, cc, bcc, subject, body);
    }

    /// <summary>Commas separate recipients; entries left empty are dropped.</summary>
    static IEnumerable<string> Addresses(string list) =>
        list.Split(',').Select(a => Clean(Decode(a)).Replace('\n', ' ').Trim()).Where(a => a.Length > 0);

    /// <summary>Percent-decoding only; a `+` stays a plus.</summary>
    static string Decode(string text) => Uri.UnescapeDataString(text);

    /// <summary>
    /// Line breaks are normalized to <c>\n</c>; any other control character except a tab is dropped.
    /// </summary>
    static string Clean(string text) {
        // CRLF must be replaced before lone CR, or each CRLF would become two line breaks.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        // A new string is built only when there is a character to drop.
        return text.Any(c => char.IsControl(c) && c != '\n' && c != '\t') ? new string([.. text.Where(c => !char.IsControl(c) || c is '\t' or '\n')]) : text;
    }
}
