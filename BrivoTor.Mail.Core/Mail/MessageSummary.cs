namespace BrivoTor.Mail.Core.Mail;

/// <summary>Envelope + state — everything the list pane needs, nothing it doesn't.</summary>
public sealed record MessageSummary(
    long Id,            // local store id
    long FolderId,      // local folder id
    uint Uid,           // wire identity
    string? MessageId,  // RFC 5322 Message-ID, when the server sent one
    string? Subject,
    string? FromName,
    string? FromAddress,
    string ToDisplay,   // recipients flattened for the list
    DateTimeOffset Date,
    long Size,
    MessageFlags Flags,
    bool HasAttachments,
    string? Preview,
    MessageCategory? Category = null)
{
    public MessageCategory? Category { get; init; } = Category;

    /// <summary>
    /// Only the absence of Seen counts. Other flags never affect this.
    /// </summary>
    public bool IsUnread => !Flags.HasFlag(MessageFlags.Seen);
    /// <summary>
    /// Never null. Falls back to FromAddress when the name is blank, and to "" when both are
    /// missing.
    /// </summary>
    public string Sender => string.IsNullOrWhiteSpace(FromName) ? FromAddress ?? "" : FromName!;
}
