/*
 * Builds a Draft for each compose action (new message, mailto link, reply, forward, forward as
 * attachment, reopening a saved draft or an outbox message) and hands it to a window obtained from
 * the factory. For message-based actions, the account comes from the cached folder the message
 * sits in. Bodies, raw MIME and attachments are read through the reader. A MailException is shown
 * in a dialog and stops the action, so no window opens. Attachment loading returns null on
 * failure, and every caller treats null as a reason to stop.
 */
using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using System.Windows;

namespace BrivoTor.Mail.App.Services;

public sealed class Composer(Func<ComposeWindow> windows, IAccountStore accounts, IMailCache mail, IMessageReader reader, ILocalMail localMail)
{
    /// <summary>Makes a new message, starting on the given account.</summary>
    public void New(string accountId, string to = "", string cc = "", string bcc = "", string subject = "", string body = "", IReadOnlyList<ComposeAttachment> attachments = null)
    {
        var all = accounts.GetAll();
        // An unknown or null id falls back to the first account; with no accounts at all, nothing
        // opens.
        var account = all.FirstOrDefault(a => a.Id == accountId) ?? all.FirstOrDefault();
        if (account is null)
            return;

        var content = Replies.NewBody(account.DefaultSignature, body);
        Open(new Draft(account.Id, to, cc, bcc, subject, content, false, attachments ?? []));
    }

    /// <summary>Starts a new message from a mailto link.</summary>
    public void NewFromLink(MailtoLink link, string accountId = null) =>
        New(accountId, Line(link.To), Line(link.Cc), Line(link.Bcc), link.Subject, link.Body);

    /// <summary>
    /// Two addresses "a@x" and "b@y" give "a@x; b@y; " with a trailing separator; an empty list
    /// gives "".
    /// </summary>
    private static string Line(IReadOnlyList<string> addresses) =>
        addresses.Count == 0 ? "" : string.Join("; ", addresses) + "; ";

    /// <summary>Replies to a message, and opens the reply so it can be edited.</summary>
    public void Reply(MessageSummary message, MessageContent content, bool all)
    {
        var account = AccountOf(message);
        if (account is not null)
            Open(Replies.Reply(content, account, all), message, original: new OriginalMessage(message, content, account.Id));
    }

    public async Task ForwardAsync(MessageSummary message, MessageContent content)
    {
        var account = AccountOf(message);
        IReadOnlyList<ComposeAttachment> attachments;
        // Attachments are fetched only once an account is found; null means the error has already
        // been shown, so nothing opens.
        if (account is not null && (attachments = await AttachmentsOfAsync(message, content)) is not null)
            Open(Replies.Forward(content, account, attachments), original: new OriginalMessage(message, content, account.Id));
    }

    /// <summary>Forwards one or more messages as `.eml` attachments.</summary>
    public async Task ForwardAsAttachmentAsync(IReadOnlyList<MessageSummary> messages)
    {
        if (messages.Count == 0)
            return;

        // The first message alone decides the sending account for the whole batch.
        var account = AccountOf(messages[0]);
        if (account is null)
            return;

        try
        {
            // Each message's raw MIME is read in turn; one MailException abandons the entire
            // forward, even if earlier reads succeeded.
            var originals = new List<(MessageSummary, byte[])>();
            foreach (var message in messages)
                originals.Add((message, await reader.ReadMimeAsync(message)));

            Open(Replies.ForwardAsAttachment(originals, account));
        }
        catch (MailException e)
        {
            Dialogs.Show("Couldn't get the message. " + e.Message, "Forward", icon: MessageBoxImage.Error);
        }
    }

    /// <summary>Opens a saved draft so it can be worked on.</summary>
    public async Task EditDraftAsync(MessageSummary draft)
    {
        // Both the cached folder and its account must resolve, otherwise the draft is silently not
        // opened.
        if (mail.GetFolder(draft.FolderId) is not MailFolder folder || AccountOf(draft) is not Account account)
            return;

        try
        {
            if (await ReopenAsync(account, draft) is Draft content)
                Open(content, source: LocalMail.SourceOf(draft, folder));
        }
        catch (MailException e)
        {
            Dialogs.Show("Couldn't open the draft. " + e.Message, "Draft", icon: MessageBoxImage.Error);
        }
    }

    /// <summary>Opens a message that's waiting to be sent, so it can be worked on. Opening takes it out of the outbox; abandoning it puts it back as a draft.</summary>
    public async Task EditOutboxAsync(MessageSummary message)
    {
        var local = localMail.Get(LocalMail.RowId(message.Id));
        // The lookup uses local?.AccountId so a missing row doesn't throw here; either a missing
        // row or an unmatched account ends the call.
        if (accounts.GetAll().FirstOrDefault(a => a.Id == local?.AccountId) is not Account account || local is null)
            return;

        try
        {
            if (await ReopenAsync(account, message) is not Draft content)
                return;

            // The answered message is looked up only when both the folder id and the uid were
            // stored.
            var answered = local.AnswersFolderId is { } folderId && local.AnswersUid is { } uid
                ? mail.GetByUids(folderId, [uid]).FirstOrDefault()
                : null;

            // The MIME is read before the message is taken out of the outbox, so the abandon
            // callback can put it back; if taking fails, nothing opens.
            if (localMail.GetMime(local.Id) is not byte[] mime || !localMail.TakeOutbox(local.Id))
                return;

            // On abandon, the saved MIME and metadata are re-added as a Draft-kind local message
            // rather than returned to the outbox.
            Open(content, answered, local.ReplacesDraft, fromOutbox: true, abandoned: () =>
                localMail.Add(new NewLocalMessage(local.AccountId, LocalMailKind.Draft, mime, local.Subject, local.ToDisplay, local.Preview, local.HasAttachments, local.ReplacesDraft, local.AnswersFolderId, local.AnswersUid)));
        }
        catch (MailException e)
        {
            Dialogs.Show("Couldn't open the message. " + e.Message, "Outbox", icon: MessageBoxImage.Error);
        }
    }

    private async Task<Draft> ReopenAsync(Account account, MessageSummary message)
    {
        var content = await reader.ReadAsync(message);
        var attachments = await AttachmentsOfAsync(message, content);
        if (attachments is null)
            return null;

        var body = content.HasHtmlBody ? Replies.HtmlWithEmbeddedPictures(content) : content.PlainText;
        // The first entry of Senders.Of is skipped; the chosen sender is the next one whose
        // address matches any From address ignoring case, or null if none does.
        var from = Senders.Of(account).Skip(1).FirstOrDefault(s => content.From.Any(f => string.Equals(f.Address, s.Address, StringComparison.OrdinalIgnoreCase)));
        // The last References entry and the full References list both go into the draft.
        return new Draft(account.Id, Join(content.To), Join(content.Cc), Join(content.Bcc), content.Subject, body,
            content.HasHtmlBody, attachments,
            content.References.LastOrDefault(), content.References, from);
    }

    /// <summary>
    /// The window factory is invoked on every call, and a missing source becomes DraftSource.None.
    /// </summary>
    private void Open(Draft draft, MessageSummary replyingTo = null, DraftSource source = null, bool fromOutbox = false, Action abandoned = null, OriginalMessage original = null) =>
        windows().Open(draft, replyingTo, source ?? DraftSource.None, fromOutbox, abandoned, original);

    /// <summary>
    /// Returns null when the folder isn't in the cache or no account owns it.
    /// </summary>
    private Account AccountOf(MessageSummary message) =>
        mail.GetFolder(message.FolderId) is { } folder
            ? accounts.GetAll().FirstOrDefault(a => a.Id == folder.AccountId)
            : null;

    private async Task<IReadOnlyList<ComposeAttachment>> AttachmentsOfAsync(MessageSummary message, MessageContent content)
    {
        try
        {
            var result = new List<ComposeAttachment>();
            foreach (var attachment in content.Attachments)
            {
                // Each attachment is buffered fully in memory and copied out as a byte array.
                using var buffer = new MemoryStream();
                await reader.SaveAttachmentAsync(message, attachment, buffer);
                result.Add(new ComposeAttachment(attachment.FileName, buffer.ToArray()));
            }
            return result;
        }
        catch (MailException e)
        {
            Dialogs.Show("Couldn't get the attachments. " + e.Message, "Attachments", icon: MessageBoxImage.Error);
            // Null signals failure, unlike an empty list, which just means the message has no
            // attachments.
            return null;
        }
    }

    /// <summary>
    /// Unlike Line, this joins display forms with "; " and adds no trailing separator.
    /// </summary>
    private static string Join(IEnumerable<EmailAddress> list) =>
        string.Join("; ", list.Select(a => a.Display));
}
