namespace BrivoTor.Mail.Core.Mail;

/// <summary>
/// One folder (mailbox) on the server. <see cref="Path"/> is the full IMAP path name; it's what's
/// sent back on the wire, so it must be passed around intact.
/// </summary>
public sealed record MailFolder(long Id, string AccountId, string Path, string Name, string ParentPath,
    FolderRole? Role, int UnreadCount,
    bool Selectable = true, int MessageCount = 0,
    // IMAP's UIDVALIDITY for this folder — the value the local UIDs are valid under.
    uint? UidValidity = null) {
    /// <summary>List by person, or by place?</summary>
    public bool ShowsRecipients => Role is FolderRole.Sent or FolderRole.Drafts;

    /// <summary>Virtual folders are local views, not mailboxes on the server.</summary>
    public bool IsVirtual => Role is FolderRole.Reminders or FolderRole.Outbox;
}
