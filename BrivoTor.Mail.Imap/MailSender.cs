using System.IO;
using System.Linq;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using MailKit.Net.Smtp;
using MessageFlags = MailKit.MessageFlags;
using MessageSummary = BrivoTor.Mail.Core.Mail.MessageSummary;

namespace BrivoTor.Mail.Imap;

/// <summary>Sends and saves messages through SMTP and IMAP.</summary>
public sealed class MailSender : IMailSender
{
    private readonly ImapSessions _sessions;
    private readonly IMailCache _cache;
    private readonly ICredentialStore _credentials;
    private readonly ISyncEngine _engine;
    private readonly IRecipientStore _recipients;
    private readonly ILocalMail _local;
    private readonly IReachability _reachability;
    private readonly IMailActions _actions;
    private readonly IFolderActions _folders;

    public MailSender(ImapSessions sessions, IMailCache mail, ICredentialStore credentials, ISyncEngine sync,
        IRecipientStore recipients, ILocalMail localMail, IReachability reachability, IMailActions actions,
        IFolderActions folders)
    {
        _sessions = sessions;
        _cache = mail;
        _credentials = credentials;
        _engine = sync;
        _recipients = recipients;
        _local = localMail;
        _reachability = reachability;
        _actions = actions;
        _folders = folders;
    }

    // `keepRecord: false` never files a copy in Sent.
    public void Send(Draft draft, DraftSource replaces, MessageSummary? answers = null, bool keepRecord = true)
    {
        var account = _sessions.Account(draft.AccountId);
        var message = MimeBuilder.Build(account, draft, strict: true);

        // Checked on the built message, so only mailboxes that actually landed in To, Cc or Bcc
        // count. A message with none is refused before anything is stored.
        if (!message.To.Mailboxes.Any() && !message.Cc.Mailboxes.Any() && !message.Bcc.Mailboxes.Any())
            throw new MailException("Add at least one recipient.");

        // The marker travels in the message, not the caller's memory, so a queued send that goes off
        // after a restart still keeps no record.
        if (!keepRecord) message.Headers.Add(NoRecordHeader, "1");

        // Nothing goes over SMTP here. The message is stored in the local Outbox, replacing the
        // draft it came from, together with the message it answers.
        Keep(account, LocalMailKind.Outbox, message, replaces,
             answers is null ? null : (answers.FolderId, answers.Uid));
    }

    /// <summary>
    /// Headers.Remove reports whether the header was there, so its presence means no Sent copy.
    /// Once the header has been taken, the message no longer carries it.
    /// </summary>
    private const string NoRecordHeader = "X-BrivoTor-Mail-No-Record";

    /// <summary>Whether the message should go out with a copy in Sent: the flag is ours, and it comes off.</summary>
    internal static bool TakeKeepRecord(MimeMessage message) => !message.Headers.Remove(NoRecordHeader);

    /// <summary>Hands an already-built message to SMTP.</summary>
    internal Task SmtpSendBuiltAsync(Account account, MimeMessage message, CancellationToken ct)
        => SmtpSendAsync(account, message, ct);

    private async Task SmtpSendAsync(Account account, MimeMessage message, CancellationToken ct)
    {
        // Checked before any connection. A MailException thrown here passes through the catch
        // below unwrapped.
        var secret = _credentials.GetSmtpPassword(account.Id)
                     ?? throw new MailException("No password is saved for this account.");

        SmtpClient smtp;
        try
        {
            // ConnectAsync disposes on its own failure and the inner catch disposes on a failed
            // send. So smtp is only reached below connected and already sent.
            smtp = await MailConnection.ConnectAsync(new SmtpClient(), account.Smtp,
                account.SmtpLogin, secret, ct);

            try { await smtp.SendAsync(message, ct); }
            catch { smtp.Dispose(); throw; }
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not MailException)
        {
            // Cancellation and our own MailExceptions pass through unchanged. Anything else is
            // wrapped with the person-facing text, and the original is kept as InnerException,
            // which is what IsUnreachable is later applied to.
            throw new MailException(MailConnection.Describe(ex, account.Smtp), ex);
        }

        using (smtp)
        {
            // The message has already gone, so a failed QUIT must not make the send read as
            // failed. Cancellation still propagates.
            try { await smtp.DisconnectAsync(quit: true, ct); } catch (Exception e) when (e is not OperationCanceledException) { }
        }
    }

    /// <summary>Marks an answered message and remembers the recipients.</summary>
    internal void NoteSent(MimeMessage message, (long FolderId, uint Uid)? answers, bool keepRecord)
    {
        // The recipients are remembered as a best-effort side effect: it must not fail a send that worked.
        // A copy the user said not to keep leaves no record here either.
        if (keepRecord)
        {
            try { _recipients.Remember(ToRemember(message)); }
            catch (Exception e) when (e is not OperationCanceledException) { }
        }

        // The answer is marked from what the cache already has, not fetched back - and it is a best-effort
        // flag, never a reason for a send that worked to read as one that failed.
        try
        {
            if (answers is { } a)
            {
                // Only the cached copy is used. If the original isn't cached, nothing is marked.
                var original = _cache.GetByUids(a.FolderId, new uint[] { a.Uid }).FirstOrDefault();
                if (original is not null) _actions.SetAnswered(new[] { original });
            }
        }
        catch (Exception e) when (e is not OperationCanceledException) { }
    }

    /// <summary>
    /// After a send: removes the draft the message replaces, then files the sent copy when one is to be kept.
    /// </summary>
    internal async Task FileAfterSendAsync(string accountId, MimeMessage message, DraftSource replaces,
        bool keepRecord, CancellationToken ct)
    {
        // When this send finished a draft, the edit is replaced by what was sent: the half-written original goes.
        try { await RemoveDraftAsync(accountId, replaces, ct); }
        catch (MailException e) when (!(e.InnerException is { } stop
             ? MailConnection.IsUnreachable(stop) : !_reachability!.IsReachable(accountId)))
        {
            // Not a matter of reach: the message is already out, and a stale draft is no reason to fail it.
        }

        // Reached only when the old draft was removed, or failed for some reason other than reach.
        // An unreachable server escapes the catch above, so no Sent copy is attempted.
        if (keepRecord) await FileSentAsync(accountId, message, ct);
    }

    /// <summary>
    /// Saves a draft without touching the network at all - for when the mail server is unreachable but the
    /// user has already decided to save.
    /// </summary>
    public DraftSource SaveDraftLocally(Draft draft,
        DraftSource replaces)
    {
        var account = _sessions.Account(draft.AccountId);
        return KeepLocally(account, MimeBuilder.Build(account, draft, strict: false), replaces);
    }

    /// <summary>The recipients an outgoing message names, as they go into the name record.</summary>
    internal static IEnumerable<EmailAddress> ToRemember(MimeMessage message)
        => message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes)
            .Select(m => new EmailAddress(string.IsNullOrWhiteSpace(m.Name) ? null : m.Name, m.Address))
            .ToList();

    /// <summary>
    /// Appends a draft to the account's Drafts folder and flags it as a draft, so reopening it lets it
    /// be edited rather than sending it.
    /// </summary>
    public async Task<DraftSource> SaveDraftAsync(Draft draft,
        DraftSource replaces, CancellationToken ct)
    {
        var account = _sessions.Account(draft.AccountId);

        // The message is the one thing every outcome below needs, so it is built once up front.
        var message = MimeBuilder.Build(account, draft, strict: false);

        // No point attempting a network operation when the account is known to have no route at all:
        // keep the message locally straight away instead.
        if (!_reachability!.IsReachable(account.Id)) return KeepLocally(account, message, replaces);

        // Only failures traced to an unreachable server fall back to a local copy. Others, such as
        // a missing Drafts folder, propagate.
        try
        {
            var (kept, _) = await AppendDraftAsync(account.Id, message, replaces, ct);
            return kept;
        }
        catch (MailException e) when (e.InnerException is { } stop && MailConnection.IsUnreachable(stop))
        {
            // Reachability can change between the pre-check above and here - keep the draft locally rather than lose it.
            return KeepLocally(account, message, replaces);
        }
    }

    internal async Task<(DraftSource Kept, string? SwapWarning)> AppendDraftAsync(string accountId, MimeMessage message,
        DraftSource replaces, CancellationToken ct)
    {
        var drafts = FolderFor(accountId, FolderRole.Drafts)
                     ?? throw new MailException("This account has no Drafts folder.");

        // Seen as well as Draft, so a saved draft never counts as unread.
        var saved = await AppendAsync(accountId, drafts.Path, message, MessageFlags.Draft | MessageFlags.Seen, ct);

        // A single append, so the folder goes back out the moment it lands rather than waiting
        // for the next scheduled sync to notice it.
        _engine.RequestSync(drafts);

        // When it replaces an earlier draft, that copy goes now, and a locally kept one with it.
        var stale = await RemoveDraftAsync(accountId, replaces, ct);
        // The local copy goes only after the append and the server-side removal returned. If
        // either throws, it stays.
        if (replaces.LocalId is { } local) _local.Remove(local);

        // MailKit returns no UID when the server doesn't report one. The result is then
        // DraftSource.None, and a later save can't replace this copy.
        var kept = saved is { } u
            ? new DraftSource(drafts.Id, u.Validity, u.Id, null)
            : DraftSource.None;
        return (kept, stale);
    }

    /// <summary>A copy only ever held on this machine, waiting - as a message, like any other - for a way onto the server.</summary>
    private DraftSource KeepLocally(Account account, MimeMessage message, DraftSource replaces)
        => replaces.ServerPart with { LocalId = Keep(account, LocalMailKind.Draft, message, replaces, null) };

    /// <summary>
    /// Stores a composed message in the local database, replacing what it replaces, and says where it
    /// is. One door in for drafts kept locally and messages that could not be sent yet.
    /// </summary>
    private long Keep(Account account, LocalMailKind kind, MimeMessage message,
        DraftSource replaces, (long FolderId, uint Uid)? answers)
    {
        // The old local copy is removed before the new one is added. Both kinds, drafts and
        // outbox, share this replace-then-add order.
        if (replaces.LocalId is { } local)
        {
            _local.Remove(local);
        }

        using var bytes = new MemoryStream();
        message.WriteTo(bytes);

        // A null subject is stored as "". Only To recipients form the display line, so a message
        // addressed only in Cc or Bcc shows an empty one.
        return _local.Add(new NewLocalMessage(account.Id, kind,
            bytes.ToArray(),
            message.Subject ?? "",
            string.Join(", ", message.To.Mailboxes.Select(FolderSynchronizer.DisplayName)),
            Previews.From(message.TextBody ?? ""),
            message.Attachments.Any(),
            replaces.ServerPart,
            AnswersFolderId: answers?.FolderId,
            AnswersUid: answers?.Uid));
    }

    private async Task FileSentAsync(string accountId, MimeMessage message, CancellationToken ct)
    {
        var sent = FolderFor(accountId, FolderRole.Sent);

        // GMailExt1 is the capability that identifies a Gmail server here.
        var gmail = await _sessions.WithClientAsync(accountId, client
            => Task.FromResult(client.Capabilities.HasFlag(ImapCapabilities.GMailExt1)), ct);

        if (gmail)
        {
            // Gmail files a message sent over SMTP in Sent by itself, so appending one would leave a
            // second copy. The folder is only synced.
            if (sent is not null) _engine.RequestSync(sent);
            return;
        }

        // Other servers: append to Sent, then sync it.
        if (sent is not null)
        {
            await AppendAsync(accountId, sent.Path, message, MessageFlags.Seen, ct);
            _engine.RequestSync(sent);
            return;
        }

        // No Sent folder found: make one, then file the message in it.
        var path = await _folders.CreateAsync(accountId, null, "Sent", ct);
        await AppendAsync(accountId, path, message, MessageFlags.Seen, ct);
    }

    private Task<UniqueId?> AppendAsync(string accountId, string folderPath, MimeMessage message,
        MessageFlags flags, CancellationToken ct)
        => _sessions.WithClientAsync(accountId, async client
            => await (await client.GetFolderAsync(folderPath, ct)).AppendAsync(new AppendRequest(message, flags), ct), ct);

    /// <summary>
    /// Removes the server copy of the draft a new one has replaced, by its UID - but only while the folder's
    /// UIDVALIDITY still matches the one it was issued under. Returns a warning when it could not be removed.
    /// </summary>
    private async Task<string?> RemoveDraftAsync(string accountId,
        DraftSource replaces, CancellationToken ct)
    {
        // Nothing on the server to replace.
        if (replaces.ServerUid is not { } uid) return null;

        // Without a folder id or a cached folder the old copy can't be found, so the result is a
        // warning rather than an exception.
        if (replaces.FolderId is not { } folderId || _cache!.GetFolder(folderId) is not { } drafts)
            return "The draft it replaced couldn't be removed; delete it from Drafts by hand.";

        // UIDs are only meaningful against the UIDVALIDITY they were issued under.
        var removed = await _sessions.WithFolderAsync(accountId, drafts.Path, MailKit.FolderAccess.ReadWrite, async folder =>
        {
            // When no UIDVALIDITY was recorded the UID is used as it stands. A mismatch leaves the
            // copy in place and yields the warning.
            if (replaces.UidValidity is { } was && folder.UidValidity != was) return false;

            var id = new UniqueId(folder.UidValidity, uid);

            // Flag it deleted, then expunge just that message.
            await folder.AddFlagsAsync(id, MessageFlags.Deleted, silent: true, ct);
            // Expunging by UID leaves any other messages already flagged Deleted in the folder.
            await folder.ExpungeAsync(new List<UniqueId> { id }, ct);
            return true;
        }, ct);

        // Requested whether or not the copy was removed.
        _engine.RequestSync(drafts);

        return removed ? null : "The draft it replaced couldn't be removed; delete it from Drafts by hand.";
    }

    /// <summary>
    /// The account's selectable folder for a role. Among several, the busiest: whichever the server lists
    /// first is not necessarily the one that holds the mail.
    /// </summary>
    private BrivoTor.Mail.Core.Mail.MailFolder? FolderFor(string accountId, FolderRole role)
        => _cache!.GetFolders().Where(f => f.AccountId == accountId && f.Role == role && f.Selectable)
               .OrderByDescending(f => f.MessageCount).FirstOrDefault();
}
