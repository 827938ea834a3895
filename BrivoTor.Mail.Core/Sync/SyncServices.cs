using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Core.Sync;

/// <summary>What a queued change does on the server. Stored by name.</summary>
public enum PendingOpKind { SetFlags, Move, Delete }

/// <summary>The mail cache as the sync and the IMAP actions write it.</summary>
public interface ISyncCache
{
    IReadOnlyDictionary<string, long> ReplaceFolders(string accountId, IReadOnlyList<RemoteFolder> folders);
    void RenameFolder(string accountId, string oldPath, string newPath, char separator);
    FolderSyncState GetSyncState(long folderId);
    void SaveSyncState(long folderId, FolderSyncState state);
    /// <summary>
    /// Under IMAP, a UID means something only alongside the UIDVALIDITY it was fetched under.
    /// IsStale compares against the value saved here.
    /// </summary>
    void SaveUidValidity(long folderId, uint uidValidity);
    void InvalidateSyncState(long folderId);
    void ClearFolder(long folderId);

    /// <summary>The server path the folder's cached messages were fetched under.</summary>
    string? ProviderPathOf(long folderId);
    void SetProviderPath(long folderId, string path);

    /// <summary>True when the cache holds the folder under another UIDVALIDITY than the server's.</summary>
    bool IsStale(long folderId, uint uidValidity);

    /// <summary>
    /// Keyed by IMAP UID, which is unique only within one folder. That is why every UID call also
    /// takes a folderId.
    /// </summary>
    IReadOnlyDictionary<uint, MessageFlags> GetFlags(long folderId);
    void AddMessages(long folderId, IReadOnlyList<NewMessage> messages);
    IReadOnlyList<uint> UncategorizedUids(long folderId);
    void SetCategories(long folderId, IReadOnlyList<(uint Uid, MessageCategory Category)> categories);
    void UpdateFlags(long folderId, IReadOnlyList<(uint Uid, MessageFlags Flags)> changes);
    void RemoveMessages(long folderId, IReadOnlyCollection<uint> uids);

    /// <summary>Drops the cached messages whose UIDs the server no longer lists; true when any were.</summary>
    bool RemoveMissing(long folderId, IReadOnlyCollection<uint> onServer);

    /// <summary>The cached UIDs that have no preview yet.</summary>
    IReadOnlyList<uint> UidsWithoutPreview(long folderId);

    /// <summary>
    /// Bodies are keyed by the cache's own message id, not by folder and UID.
    /// </summary>
    byte[]? GetBody(long messageId);
    void SaveBody(long messageId, byte[] mime, string text);
    void SetPreviews(IReadOnlyDictionary<long, string> byMessageId);
    /// <summary>
    /// There are two overloads. One addresses messages by cache id across folders, the other by UID
    /// within one folder.
    /// </summary>
    void SetPreviews(long folderId, IReadOnlyDictionary<uint, string> byUid);
    void SetHasAttachments(long messageId, bool hasAttachments);
    void TouchBody(long messageId);
    int DeleteBodiesViewedBefore(DateTimeOffset cutoff);

    long AddPendingOp(PendingOp op);
    IReadOnlyList<QueuedOp> GetPendingOps(string accountId);
    bool RemovePendingOp(long id);
    bool BeginSending(long id);
    void EndSending(long id);
    bool CancelPendingOp(long id);
    IReadOnlySet<uint> GetPendingUids(long folderId);

    IReadOnlyList<long> ClearAccount(string accountId);
    void RemoveAccountsExcept(IReadOnlyCollection<string> accountIds);
}

/// <summary>One sync worker per account, and what they report.</summary>
public interface ISyncEngine : IAsyncDisposable
{
    event Action? FoldersChanged;
    event Action<long>? MessagesChanged;
    event Action<string, AccountProblem?>? AccountStatusChanged;
    event Action<string, string?>? ActivityChanged;
    event Action<string, MailboxQuota?>? QuotaChanged;
    event Action<string, IReadOnlyList<NewMessage>>? InboxMailArrived;
    event Action<ChangeOutcome>? ChangeFinished;

    Task RestartAsync();
    Task ClearCacheAsync(string accountId);
    void RequestSync(MailFolder folder);
    void RefreshFolders(string accountId);
    void Retry(string accountId);
}
