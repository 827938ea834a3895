/*
 * Contracts for the mail operations the app runs: reading messages and attachments, server search,
 * moving messages and folders, drafts, the outbox, and the user's changes to messages. MailActions
 * implements IMailActions without talking IMAP. It edits the cache at once, queues one PendingOp
 * per folder through ISyncCache, and asks ISyncEngine to sync each touched folder so the queued
 * change goes out.
 */
namespace BrivoTor.Mail.Core.Mail;

public interface IMessageReader
{
    event Action<long>? MessagesChanged;
    Task<MessageContent> ReadAsync(MessageSummary message, CancellationToken ct = default);
    Task SaveAttachmentAsync(MessageSummary message, Attachment attachment, Stream destination, CancellationToken ct = default);
    Task<IReadOnlyDictionary<int, byte[]>> ReadAttachmentsAsync(MessageSummary message,
        IReadOnlyCollection<Attachment> attachments, CancellationToken ct = default);
    Task PrefetchAsync(MessageSummary message, CancellationToken ct = default);
    Task<byte[]> ReadMimeAsync(MessageSummary message, CancellationToken ct = default);
    Task<IReadOnlyDictionary<long, string>> FetchPreviewsAsync(IReadOnlyList<MessageSummary> messages, CancellationToken ct = default);
}

/// <summary>Attachments of one message, wherever its bytes are kept.</summary>
public interface IAttachmentSource
{
    Task SaveAsync(Attachment attachment, Stream destination, CancellationToken ct = default);
    Task<IReadOnlyDictionary<int, byte[]>> ReadAsync(IReadOnlyCollection<Attachment> attachments, CancellationToken ct = default);
}

public interface IServerSearch
{
    Task<IReadOnlyList<uint>> SearchAsync(MailFolder folder, IReadOnlyList<SearchTerm> terms, CancellationToken ct = default);
}

public interface IMailTransfer
{
    Task MoveAsync(IReadOnlyList<MessageSummary> messages, MailFolder target,
        IProgress<TransferProgress> progress, CancellationToken ct);
}

public interface IFolderActions
{
    /// <returns>The new folder's path.</returns>
    Task<string> CreateAsync(string accountId, MailFolder? parent, string name, CancellationToken ct = default);
    Task<string> RenameAsync(MailFolder folder, string newName, CancellationToken ct = default);
    Task<string> MoveAsync(MailFolder folder, MailFolder? newParent, CancellationToken ct = default);
    Task DeleteAsync(MailFolder folder, CancellationToken ct = default);
}

public interface IMailSender
{
    void Send(Draft draft, DraftSource replaces, MessageSummary? answers = null, bool keepRecord = true);
    /// <summary>
    /// Like SaveDraftAsync, this takes the DraftSource being replaced and returns a new
    /// DraftSource, which a later save of the same draft can pass back in.
    /// </summary>
    DraftSource SaveDraftLocally(Draft draft, DraftSource replaces);
    Task<DraftSource> SaveDraftAsync(Draft draft, DraftSource replaces, CancellationToken ct = default);
}

public interface IOutboxSender
{
    event Action<string, string>? Refused;
    event Action<Exception>? Failed;
    event Action<string, string?>? ActivityChanged;
    void Start();
    void Send(string accountId);
    Task SendNowAsync(string accountId, CancellationToken ct);
}

/// <summary>
/// Changes to messages the user makes: shown in the cache at once, sent to the server by the
/// account's sync, and undone on request.
/// </summary>
public interface IMailActions
{
    event Action<long>? MessagesChanged;
    event Action? UndoChanged;
    /// <summary>
    /// MailActions keeps only the last move or delete that moved something. A delete that was
    /// permanent for every folder clears it, and flag changes leave it alone.
    /// </summary>
    bool CanUndo { get; }
    string? UndoDescription { get; }
    /// <summary>
    /// In MailActions, the flag setters group messages by folder and skip local rows. They throw
    /// MailException before queueing anything when a folder has no UidValidity yet.
    /// </summary>
    void SetRead(IReadOnlyList<MessageSummary> messages, bool read);
    void SetFlagged(IReadOnlyList<MessageSummary> messages, bool flagged);
    void SetAnswered(IReadOnlyList<MessageSummary> messages);
    void Move(IReadOnlyList<MessageSummary> messages, MailFolder target);
    bool DeletesPermanently(IReadOnlyList<MessageSummary> messages);
    void Delete(IReadOnlyList<MessageSummary> messages);
    /// <summary>
    /// In MailActions, this is null when there is nothing to undo, and also when a step still
    /// awaits the server's answer; the steps already reversed are then dropped from what remains.
    /// </summary>
    Task<UndoResult?> UndoAsync();
}
