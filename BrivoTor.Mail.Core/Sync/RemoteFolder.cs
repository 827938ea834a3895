using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Core.Sync;

/// <summary>
/// One mailbox as fetched, stated as the facts it was fetched with.
/// </summary>
public sealed record RemoteFolder(
    string Path,
    string Name,
    string? ParentPath,
    FolderRole? Role,
    bool Selectable = true);

/// <summary>
/// How far synchronization has gone on one mailbox.
/// </summary>
public sealed record FolderSyncState(
    uint? UidValidity,
    uint? UidNext,
    ulong? HighestModSeq,
    int MessageCount)
{
    /// <summary>
    /// Nothing seen yet.
    /// </summary>
    public static readonly FolderSyncState Empty = new(null, null, null, 0);
}
