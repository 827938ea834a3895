/*
 * Contracts for the app's stored mail data and lookups: the mail cache as the views read it, local
 * outbox, draft and sent messages, pins, reminders, remote-content permissions, remembered
 * recipients and Primary senders, and reachability. Several offer RemoveAccount, and some raise
 * Changed.
 */
using BrivoTor.Mail.Core.Sync;

namespace BrivoTor.Mail.Core.Mail;

/// <summary>
/// Shared by IContactStore and IRecipientStore: Suggest takes the text typed so far and max.
/// </summary>
public interface IAddressSuggestions
{
    IReadOnlyList<AddressSuggestion> Suggest(string typed, int max);
    void Forget(string address);
}

public interface IRemoteContentStore
{
    bool IsAllowed(string accountId, string messageKey);
    bool IsSenderAllowed(string accountId, string address);
    void Allow(string accountId, string messageKey);
    void AllowSender(string accountId, string address);
    void RemoveAccount(string accountId);
}

public interface IPinStore
{
    event Action? Changed;
    IReadOnlySet<string> GetPinned(string accountId);
    void SetPinned(string accountId, string messageKey, bool pinned);
    void RemoveAccount(string accountId);
}

public interface IPrimarySenderStore
{
    void Add(string address);
    IReadOnlyList<string> Addresses();
}

public interface IRecipientStore : IAddressSuggestions
{
    void Remember(IEnumerable<EmailAddress> recipients);
    IReadOnlyList<string> Addresses();
}

public interface IReminderStore
{
    IReadOnlyList<Reminder> GetAll();
    Reminder? Get(string accountId, string messageKey);
    void Set(Reminder reminder);
    void Remove(string accountId, string messageKey);
    void RemoveAccount(string accountId);
}

public interface ILocalMail
{
    event Action? Changed;
    IReadOnlyList<LocalMessage> List(LocalMailKind kind);
    LocalMessage? Get(long id);
    byte[]? GetMime(long id);
    long Add(NewLocalMessage message);
    void Remove(long id);
    bool TakeOutbox(long id);
    void MarkSent(long id);
    void RecordFailure(long id, string error);
    void RemoveAccount(string accountId);
}

public interface IMailCache
{
    /// <summary>
    /// MailActions picks an account's Trash from this list: the selectable Trash-role folder with
    /// the most messages.
    /// </summary>
    IReadOnlyList<MailFolder> GetFolders();
    /// <summary>
    /// May return null. MailActions throws MailException when grouping messages whose folder is
    /// null or has no UidValidity, and DeletesPermanently skips null folders.
    /// </summary>
    MailFolder? GetFolder(long folderId);
    bool HasBody(long messageId);
    MessageSummary? FindByMessageId(string accountId, string messageId);
    IReadOnlyList<MessageSummary> GetMessages(MailFolder folder, MessageSortField sortBy, bool descending,
        int? limit = null, int offset = 0, bool unreadOnly = false, IReadOnlyCollection<uint>? keepUids = null,
        MessageCategory? category = null);
    IReadOnlyList<MessageSummary> Search(IReadOnlyList<SearchTerm> terms, long? folderId, int limit);
    /// <summary>
    /// MailActions finds moved messages in the target by Message-ID here and keeps one row per
    /// Message-ID, since several cached rows may share one.
    /// </summary>
    IReadOnlyList<MessageSummary> GetByMessageIds(long folderId, IReadOnlyCollection<string> messageIds);
    /// <summary>
    /// MailActions takes the current flags from these rows, not from the caller's possibly older
    /// copies, before writing the new flags through ISyncCache.
    /// </summary>
    IReadOnlyList<MessageSummary> GetByUids(long folderId, IReadOnlyCollection<uint> uids);
    IReadOnlyDictionary<MessageCategory, CategoryCount> GetCategoryCounts(long folderId);
    IReadOnlyDictionary<long, long> GetFolderSizes(string accountId);
}

public interface IKnownSenders
{
    /// <summary>Replaces the senders that always count as Primary; returns how many messages moved.</summary>
    int Set(IEnumerable<string> addresses);
}

public interface IReachability
{
    event Action? Changed;
    bool IsReachable(string accountId);
    string? Problem(string accountId);
}
