using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;
using MailKit;
using MessageSummary = BrivoTor.Mail.Core.Mail.MessageSummary;
using MailFolder = BrivoTor.Mail.Core.Mail.MailFolder;

namespace BrivoTor.Mail.Imap;

/// <summary>Fetches full messages, with attachments, from whichever server holds them.</summary>
public sealed class MessageReader(
    ImapSessions sessions,
    IMailCache mail,
    ISyncCache cache,
    ILocalMail localMail,
    string? providerDomain = null) : IMessageReader
{
    public event Action<long>? MessagesChanged;

    /// <summary>One download per message, however many callers ask for it at once.</summary>
    private readonly InFlight<long, byte[]> _downloads = new();

    /// <summary>
    /// Parsing runs off the caller's thread. When the parsed attachment count disagrees with the
    /// summary's flag, the sync cache is corrected and listeners are told which folder changed.
    /// Outbox messages are never written to that cache.
    /// </summary>
    public Task<MessageContent> ReadAsync(MessageSummary message, CancellationToken ct) =>
        Task.Run(async () =>
        {
            MessageContent content = MimeContent.Parse(await GetMimeAsync(message, ct),
                OnProviderServer(message));

            // Whether there are attachments is only certain once the body has been
            // fetched and parsed.
            if (!LocalMail.IsLocal(message.Id) && content.Attachments.Count > 0 != message.HasAttachments)
            {
                cache.SetHasAttachments(message.Id, content.Attachments.Count > 0);
                MessagesChanged?.Invoke(message.FolderId);
            }
            return content;
        }, ct);

    /// <summary>Whether this message sits on a server under the provider's domain.</summary>
    private bool OnProviderServer(MessageSummary message)
    {
        // A null or empty provider domain, an Outbox message and a folder that is gone all count
        // as not being on the provider's server.
        if (string.IsNullOrEmpty(providerDomain) || LocalMail.IsLocal(message.Id) ||
            mail.GetFolder(message.FolderId) is not { } folder)
        {
            return false;
        }

        try
        {
            // An account lookup that fails with MailException also counts as not on the provider's
            // server, instead of failing the read.
            return MailDomains.IsUnder(sessions.Account(folder.AccountId).Imap.Host, providerDomain);
        }
        catch (MailException)
        {
            return false;
        }
    }

    public Task SaveAttachmentAsync(MessageSummary message, Attachment attachment,
        Stream destination, CancellationToken ct) =>
        Task.Run(async () =>
        {
            await MimeContent.SaveAttachmentAsync(await GetMimeAsync(message, ct),
                attachment.Index, destination, ct);
        }, ct);

    /// <summary>Decodes only the wanted parts of an already-fetched message.</summary>
    public Task<IReadOnlyDictionary<int, byte[]>> ReadAttachmentsAsync(MessageSummary message,
        IReadOnlyCollection<Attachment> attachments, CancellationToken ct) =>
        Task.Run(async () => await MimeContent.ReadAttachmentsAsync(
            await GetMimeAsync(message, ct), attachments.Select(a => a.Index).ToHashSet(), ct), ct);

    public Task PrefetchAsync(MessageSummary message, CancellationToken ct) =>
        Task.Run(() => GetMimeAsync(message, ct), ct);

    public Task<byte[]> ReadMimeAsync(MessageSummary message, CancellationToken ct) =>
        Task.Run(() => GetMimeAsync(message, ct), ct);

    /// <summary>
    /// Order matters: the Outbox copy first, then the cached body, and only then a download. Only
    /// the download opens a connection.
    /// </summary>
    private Task<byte[]> GetMimeAsync(MessageSummary message, CancellationToken ct)
    {
        // Already on disk - no connection at all.
        if (LocalMail.IsLocal(message.Id))
        {
            byte[] local = localMail.GetMime(LocalMail.RowId(message.Id)) ?? throw
                new MailException("This message is no longer in the Outbox.");
            return Task.FromResult(local);
        }

        if (cache.GetBody(message.Id) is { } cached)
        {
            cache.TouchBody(message.Id); // what opening now counts as
            return Task.FromResult(cached);
        }

        // Concurrent callers for the same message Id share one download task instead of each
        // fetching the message.
        return _downloads.GetAsync(message.Id, token => DownloadAndStoreAsync(message, token), ct);
    }

    /// <summary>Downloads a message and keeps it, with its searchable text.</summary>
    private async Task<byte[]> DownloadAndStoreAsync(MessageSummary message, CancellationToken ct)
    {
        // A folder removed since the summary was listed fails the download with a readable
        // message.
        MailFolder folder = mail.GetFolder(message.FolderId)
                            ?? throw new MailException("This folder no longer exists.");
        byte[] bytes = await sessions.WithClientAsync(folder.AccountId, async client =>
        {
            // The folder this message was read from may not be open - after a restart, or
            // after a sync finished on another folder. IMAP only answers for open folders.
            IMailFolder f = await client.GetFolderAsync(folder.Path, ct);
            if (!f.IsOpen)
            {
                // Read-only is enough to fetch a message's source.
                await f.OpenAsync(FolderAccess.ReadOnly, ct);
            }
            try
            {
                return await DownloadAsync(f, message.Uid, ct);
            }
            catch (MessageNotFoundException)
            {
                // The client's view of the folder may be stale. Refresh and retry once.
                await client.NoOpAsync(ct);
                // Only one retry: a second MessageNotFoundException propagates to the caller.
                return await DownloadAsync(f, message.Uid, ct);
            }
        }, ct);

        // Parsed here only for its plain text, which is kept with the body and feeds the preview.
        var body = MimeContent.Parse(bytes, false);
        cache.SaveBody(message.Id, bytes, body.PlainText);
        cache.SetPreviews(new Dictionary<long, string> { [message.Id] = Previews.From(body.PlainText) });
        return bytes;
    }

    /// <summary>Downloads a message's raw source.</summary>
    private static async Task<byte[]> DownloadAsync(IMailFolder folder, uint uid, CancellationToken ct)
    {
        using Stream stream = await folder.GetStreamAsync(new UniqueId(uid), ct);
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, ct);
        return buffer.ToArray();
    }

    /// <summary>Fetches previews on demand - for messages saved before they existed, or a
    /// download that failed.</summary>
    public Task<IReadOnlyDictionary<long, string>> FetchPreviewsAsync(
        IReadOnlyList<MessageSummary> messages, CancellationToken ct) =>
        Task.Run<IReadOnlyDictionary<long, string>>(async () =>
        {
            // Messages with no preview from either source are left out of the result.
            var result = new Dictionary<long, string>();

            // Our own copies first - no connection needed.
            foreach (IGrouping<long, MessageSummary> byFolder in messages.GroupBy(m => m.FolderId))
            {
                var fromServer = new List<MessageSummary>();
                foreach (MessageSummary m in byFolder)
                {
                    // A cached body gives the preview without touching the server.
                    if (cache.GetBody(m.Id) is { } bytes)
                    {
                        result[m.Id] = Previews.From(MimeContent.Parse(bytes, false).PlainText);
                    }
                    else
                    {
                        fromServer.Add(m);
                    }
                }
                // When everything was cached, or the folder is gone, this group needs no
                // connection. Uncached messages of a vanished folder get no preview.
                if (fromServer.Count == 0 || mail.GetFolder(byFolder.Key) is not { } folder)
                {
                    continue;
                }

                // Only the UID and the server's own preview text.
                Dictionary<uint, string> fetched = (await sessions.WithFolderAsync(folder.AccountId,
                        folder.Path, FolderAccess.ReadOnly,
                        f => f.FetchAsync(fromServer.Select(m => new UniqueId(m.Uid)).ToList(),
                            MessageSummaryItems.UniqueId | MessageSummaryItems.PreviewText,
                            ct), ct))
                    .ToDictionary(s => s.UniqueId.Id, s => Previews.From(s.PreviewText ?? ""));
                foreach (MessageSummary m in fromServer)
                {
                    // UIDs the server did not answer for, such as expunged messages, are skipped.
                    if (fetched.TryGetValue(m.Uid, out string? preview))
                    {
                        result[m.Id] = preview;
                    }
                }
            }

            // Cached and fetched previews are stored together in one call, even when the result is
            // empty.
            cache.SetPreviews(result);
            return result;
        }, ct);
}
