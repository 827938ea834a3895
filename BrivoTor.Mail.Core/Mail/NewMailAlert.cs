using System.Collections.Generic;
using System.Linq;
using BrivoTor.Mail.Core.Sync;

namespace BrivoTor.Mail.Core.Mail;

/// <summary>What to say about the mail that just arrived, in the bar and
/// on the device.
/// 
/// One rule for both, so neither lies: the number is of what arrived
/// unread, rather than of everything unseen now.</summary>
public sealed record NewMailAlert(string Title, IReadOnlyList<string> Lines, string Attribution)
{
    public const string NoSubject = "(No subject)";
    public const string UnknownSender = "Unknown sender";

    /// <summary>Null where nothing new is unread.  Only the unread ones are
    /// announced: mail already read elsewhere since it arrived is not new
    /// *to the user*.</summary>
    public static NewMailAlert? For(IReadOnlyList<NewMessage> arrived, string accountAddress)
    {
        // Seen is read from each message's flags as they are now, so a message read elsewhere
        // since it arrived drops out here and is not counted.
        var unseen = arrived.Where(m => !m.Flags.HasFlag(MessageFlags.Seen)).ToList();
        if (unseen.Count == 0)
            return null;

        // A single message gets the sender as the title and the subject as its only line.
        if (unseen.Count == 1)
            return new(Sender(unseen[0]), [Subject(unseen[0])], accountAddress);

        // The title counts every unseen message, but only the first two are listed. Five unread
        // give "5 new messages" and two lines.
        return new(
            $"{unseen.Count} new messages",
            [.. unseen.Take(2).Select(m => Sender(m) + ": " + Subject(m))],
            accountAddress);
    }

    /// <summary>
    /// Name first, then address, then UnknownSender; a blank or whitespace value counts as missing.
    /// </summary>
    static string Sender(NewMessage m) =>
        string.IsNullOrWhiteSpace(m.FromName)
            ? string.IsNullOrWhiteSpace(m.FromAddress) ? UnknownSender : m.FromAddress
            : m.FromName;

    static string Subject(NewMessage m) =>
        string.IsNullOrWhiteSpace(m.Subject) ? NoSubject : m.Subject;
}
