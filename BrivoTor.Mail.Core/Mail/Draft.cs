namespace BrivoTor.Mail.Core.Mail;

/// <summary>A message as written, before it is built and sent.</summary>
public sealed record Draft(
    string AccountId,
    string To,
    string Cc,
    string Bcc,
    string Subject,
    string Body,
    bool IsHtml,
    IReadOnlyList<ComposeAttachment> Attachments,
    string? InReplyTo = null,
    IReadOnlyList<string>? References = null,
    EmailAddress? From = null);

/// <summary>
/// The attachment's bytes are held whole in memory alongside its file name.
/// </summary>
public sealed record ComposeAttachment(string FileName, byte[] Data);
