using System.Collections.Generic;

namespace BrivoTor.Mail.Core.Mail;

/// <summary>
/// Everything needed to render the reading pane: the parsed headers and body,
/// plus the attachment list and the inline images.
/// </summary>
public sealed record MessageContent(
    string Subject,
    IReadOnlyList<EmailAddress> From,
    IReadOnlyList<EmailAddress> ReplyTo,
    IReadOnlyList<EmailAddress> To,
    IReadOnlyList<EmailAddress> Cc,
    IReadOnlyList<EmailAddress> Bcc,
    DateTimeOffset Date,

    /// <summary>HTML body. May be empty when the message is plain-text only.</summary>
    string? Html,

    /// <summary>The plain-text body as the sender wrote it.</summary>
    string? PlainText,

    /// <summary>Images referenced from the HTML via <c>cid:</c>, keyed by their
    /// Content-ID.</summary>
    IReadOnlyDictionary<string, InlineImage> InlineImages,

    IReadOnlyList<Attachment> Attachments,

    /// <summary>The RFC 5322 Message-ID, if the sender sent one.</summary>
    string? MessageId,

    /// <summary>The References chain, oldest first — used for threading.</summary>
    IReadOnlyList<string> References,

    /// <summary>True when the message had an HTML part.</summary>
    bool HasHtmlBody,

    MessageAuthentication Authentication,

    /// <summary>The RFC 2369/8058 unsubscribe options (mailing lists,
    /// newsletters), or null when the message has none.</summary>
    ListUnsubscribe? Unsubscribe = null)
{
    /// <summary>
    /// Subject is exposed as nullable even though the constructor parameter is not, so readers of
    /// the property must still handle null. Each explicit property is initialised from its
    /// positional parameter and can be replaced in a with-copy.
    /// </summary>
    public string? Subject { get; init; } = Subject;
    public IReadOnlyList<EmailAddress> From { get; init; } = From;
    public IReadOnlyList<EmailAddress> ReplyTo { get; init; } = ReplyTo;
    public IReadOnlyList<EmailAddress> To { get; init; } = To;
    public IReadOnlyList<EmailAddress> Cc { get; init; } = Cc;
    public IReadOnlyList<EmailAddress> Bcc { get; init; } = Bcc;
    public DateTimeOffset Date { get; init; } = Date;
    /// <summary>
    /// Html may be null or empty even for an HTML message. Check HasHtmlBody, not Html, to learn
    /// whether an HTML part existed.
    /// </summary>
    public string? Html { get; init; } = Html;
    public string? PlainText { get; init; } = PlainText;
    /// <summary>
    /// Lookups by Content-ID match keys using whatever comparer the supplied dictionary was built
    /// with.
    /// </summary>
    public IReadOnlyDictionary<string, InlineImage> InlineImages { get; init; } = InlineImages;
    public IReadOnlyList<Attachment> Attachments { get; init; } = Attachments;
    public string? MessageId { get; init; } = MessageId;
    public IReadOnlyList<string> References { get; init; } = References;
    public bool HasHtmlBody { get; init; } = HasHtmlBody;
    public MessageAuthentication Authentication { get; init; } = Authentication;
    /// <summary>
    /// Left null when no unsubscribe options were found.
    /// </summary>
    public ListUnsubscribe? Unsubscribe { get; init; } = Unsubscribe;
}
