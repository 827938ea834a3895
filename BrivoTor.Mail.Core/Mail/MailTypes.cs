using System.Text.RegularExpressions;

namespace BrivoTor.Mail.Core.Mail;

/// <summary>A connection-level failure with a message fit to show.</summary>
public sealed class MailException(string message, Exception? inner = null)
    : Exception(message, inner);

public static class Initials
{
    /// <summary>First and last initial from a name or address.</summary>
    public static string Of(string? name)
    {
        // Quotes around a display name are noise too.
        name = (name ?? "").Trim().Trim('"', '\'');
        // A bare address keeps only its local part, so "a.b" before the '@' gives "AB". With a
        // space present, it is taken for a name and left whole.
        if (name.Contains('@') && !name.Contains(' '))
            name = name[..name.IndexOf('@')];
        // "Last, First": take what follows the comma for the initials.
        var comma = name.IndexOf(',');
        // A comma at position 0 is ignored. "Smith, Jo" becomes "Jo Smith", giving "JS".
        if (comma > 0)
            name = name[(comma + 1)..] + " " + name[..comma];

        // Dots, underscores and hyphens split words too. A word with no letter or digit yields
        // default and is dropped by the Where.
        var words = name.Split(new[] { ' ', '.', '_', '-' },
            StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.FirstOrDefault(char.IsLetterOrDigit))
            .Where(c => c != default).ToList();

        // With nothing usable left the result is "?"; otherwise first and last word only, so a
        // middle name never shows.
        return words.Count switch
        {
            0 => "?",
            1 => char.ToUpperInvariant(words[0]).ToString(),
            _ => $"{char.ToUpperInvariant(words[0])}{char.ToUpperInvariant(words[^1])}",
        };
    }
}

/// <summary>
/// Where a message offers to be unsubscribed, per RFC 2369 and RFC 8058.
/// The header can hold several `&lt;...&gt;` URIs; we keep the most useful one
/// of each kind: the mailto to send, and the https page to open.
/// </summary>
public sealed record ListUnsubscribe(MailtoLink? Mailto, Uri? Web)
{
    private static readonly Regex Bracketed = new("<([^>]*)>", RegexOptions.Compiled);

    public static ListUnsubscribe? Parse(string? header)
    {
        if (string.IsNullOrWhiteSpace(header)) return null;

        var uris = Bracketed.Matches(header).Select(m => m.Groups[1].Value).ToList();
        // A header with no angle brackets is tried as a single URI.
        if (uris.Count == 0) uris = [header];

        MailtoLink? mailto = null;
        Uri? web = null;

        foreach (var raw in uris)
        {
            // Whitespace is removed from inside a URI, since a folded header can break one across
            // lines.
            var u = new string(raw.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (u.Length == 0) continue;

            // The first mailto with a recipient wins. A bare one leaves mailto null, so a later
            // usable one can still take its place.
            if (MailtoLink.IsMailto(u))
            {
                // Only a real recipient counts: a bare `mailto:` is of no use to click.
                mailto ??= MailtoLink.Parse(u) is { } link && link.To is { Count: > 0 }
                    ? link : null;
            }
            else if (web is null && Uri.TryCreate(u, UriKind.Absolute, out var parsed)
                && parsed.Scheme is "http" or "https")
            {
                // Only the first http or https URI is kept; other schemes are skipped.
                web = parsed;
            }
        }

        // Null when neither kind was found, so callers check one value rather than two fields.
        return mailto is null && web is null ? null : new(mailto, web);
    }
}

/// <summary>
/// How a local mail row rides along with server mail, and what the list should
/// say about it. Held in one place because three screens need the same answers.
/// </summary>
public static class LocalMail
{
    /// <summary>
    /// Pseudo folder id for the outbox. Not the id of any real folder (those
    /// are stored positive), so the list can tell it from one to filter by.
    /// </summary>
    public const long OutboxFolderId = -1;

    /// <summary>
    /// How long a message waits before it counts as "waiting to be sent"
    /// rather than "we're about to send it". Short, because a held job is
    /// normal; long, because most people send and then move on.
    /// </summary>
    public static readonly TimeSpan OutboxGrace = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Local rows are listed under negated ids; ToSummary writes -m.Id. Row 7 shows as -7, and
    /// RowId(-7) gives 7.
    /// </summary>
    public static bool IsLocal(long messageId) => messageId < 0;
    public static long RowId(long messageId) => -messageId;

    /// <summary>Drafts and unsent mail open in the composer; sent copies as plain text.</summary>
    // The one a future kind forgets: it opens in the reader, which refuses a
    // row that is not there yet.
    public static bool OpensForEditing(LocalMailKind kind) =>
        kind is LocalMailKind.Draft or LocalMailKind.Outbox;

    /// <summary>Settled enough to worry about: failed, or sat long enough.</summary>
    public static bool IsWaiting(LocalMessage m, DateTimeOffset now) =>
        m.LastError is not null || now - m.Created >= OutboxGrace;

    /// <summary>
    /// Its path shares the \x01 prefix of the reminder pseudo-folders. UnreadCount is the whole
    /// count, so the badge shows everything pending.
    /// </summary>
    public static MailFolder OutboxFolder(string accountId, int count) =>
        new(OutboxFolderId, accountId, "\x01Outbox", "Outbox", null,
            FolderRole.Outbox, MessageCount: count, Selectable: true, UnreadCount: count);

    /// <summary>
    /// Local mail as a list row, for the screens that iterate
    /// <c>IReadOnlyList&lt;MessageSummary&gt;</c>.
    /// </summary>
    public static MessageSummary ToSummary(LocalMessage m, long folderId) => new(
        Id: -m.Id, FolderId: folderId, Uid: 0, MessageId: null,
        Subject: m.Subject,
        FromName: null, FromAddress: null,
        ToDisplay: m.ToDisplay,
        Date: m.Created, Size: m.Size,
        Flags: MessageFlags.Seen | (m.Kind == LocalMailKind.Draft ? MessageFlags.Draft : 0),
        HasAttachments: m.HasAttachments,
        Preview: m.Kind == LocalMailKind.Sent
            ? (m.LastError is null ? "Sent; the copy goes into this folder when the server allows it"
                                   : "Sent; copy not filed yet: " + m.LastError)
            : (m.LastError is null ? m.Preview : "Not sent: " + m.LastError));

    /// <summary>
    /// How to reopen what a row stands for, whoever authored it. Reading cares
    /// about the difference; sending does not: both reopen in the composer, and
    /// Save to drafts writes back whatever they are.
    /// </summary>
    public static DraftSource SourceOf(MessageSummary m, MailFolder folder) => IsLocal(m.Id)
        ? new() { LocalId = RowId(m.Id) }
        : DraftSource.OnServer(folder, m.Uid);
}

/// <summary>
/// The rule for the Look prompt: when to ask, whether to ask now, and who may
/// ask. Decided from values rather than from the window, so the timing and the
/// activation checks can be tested without a WPF window.
/// </summary>
public static class LookTipRule
{
    /// <summary>Idle before the prompt appears. Not for a new empty mailbox.</summary>
    public static readonly TimeSpan Delay = TimeSpan.FromMinutes(10);

    /// <summary>Reconsider is checked on any activation; show only for the active window.</summary>
    public static LookTipDecision Decide(bool dismissed, bool lookChanged, bool hasAccounts,
                                         bool inboxHasMail, bool anotherBarShowing) =>
        dismissed || lookChanged ? LookTipDecision.Never
        : hasAccounts && inboxHasMail && !anotherBarShowing ? LookTipDecision.Show
        : LookTipDecision.Wait;
}
