using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Core.Sync;

/// <summary>A flag or move change queued against the server while the account was offline.</summary>
public sealed record PendingOp(
    long FolderId,
    uint UidValidity,
    IReadOnlyList<uint> Uids,
    PendingOpKind Kind,
    MessageFlags AddFlags = MessageFlags.None,
    MessageFlags RemoveFlags = MessageFlags.None,
    long? TargetFolderId = null);
