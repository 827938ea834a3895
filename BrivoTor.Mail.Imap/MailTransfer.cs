using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;
using MailKit;
using MailKit.Net.Imap;
using MailFolder = BrivoTor.Mail.Core.Mail.MailFolder;
using MessageSummary = BrivoTor.Mail.Core.Mail.MessageSummary;
using MessageFlags = MailKit.MessageFlags;

namespace BrivoTor.Mail.Imap;

/// <summary>Full copies into another folder (archive), and moves.</summary>
public sealed class MailTransfer(
    ImapSessions sessions,
    IMessageReader reader,
    IMailCache mail,
    ISyncCache cache,
    ISyncEngine sync,
    IReachability reachability,
    IPinStore pins,
    IReminderStore reminders) : IMailTransfer
{
    public async Task MoveAsync(IReadOnlyList<MessageSummary> messages, MailFolder target,
        IProgress<TransferProgress> progress, CancellationToken ct)
    {
        // Checked before any message is read or any account is contacted.
        if (target.IsVirtual || !target.Selectable)
        {
            throw new MailException("Messages can't be moved there.");
        }

        // Group by source folder, and only things that actually still need to move.
        List<(MailFolder Source, List<MessageSummary> Group)> bySource = messages
            .Where(m => !LocalMail.IsLocal(m.Id))
            .GroupBy(m => m.FolderId)
            .Select(g => (Source: mail.GetFolder(g.Key), Group: g.ToList()))
            .Where(g => g.Source is not null && g.Source.Id != target.Id).ToList()!;

        // Say which account can't be reached, up front, rather than midway through.
        foreach (string accountId in bySource.Select(g => g.Source.AccountId).Append(target.AccountId).Distinct())
        {
            // Every source account and the target are checked before the first message moves, so
            // an unreachable account fails the call with nothing changed. Local messages, messages
            // already in the target, and messages whose folder isn't cached were dropped silently
            // above.
            if (reachability.Problem(accountId) is { } problem)
            {
                throw new MailException(problem);
            }
        }

        // done counts only moved messages. With 5 messages of which 2 are pending, progress ends
        // at 3 of 5.
        int total = bySource.Sum(g => g.Group.Count), done = 0, stillPending = 0;
        try
        {
            // One folder at a time, so the client never switches folders underneath us.
            foreach ((MailFolder source, List<MessageSummary> group) in bySource)
            {
                // A failure in one folder stops the remaining folders, but messages already moved
                // stay moved.
                stillPending += await TransferFolderAsync(source, group, target,
                    m => progress.Report(new TransferProgress(++done, total, [m])), ct);
            }
        }
        finally
        {
            // Sync both ends whatever happened, so the account stays consistent.
            sync.RequestSync(target);
            foreach ((MailFolder source, _) in bySource)
            {
                sync.RequestSync(source);
            }
        }

        // Pending messages are reported only after every other message has been moved.
        if (stillPending > 0)
        {
            throw new MailException($"{stillPending} {(stillPending == 1 ? "message has" : "messages have")} " +
                                    "changes still being sent to the server. Try again in a moment.");
        }
    }

    /// <summary>Moves one folder's messages; returns how many were left pending.</summary>
    private async Task<int> TransferFolderAsync(MailFolder source, IReadOnlyList<MessageSummary> messages,
        MailFolder target, Action<MessageSummary> moved, CancellationToken ct)
    {
        (bool isMove, uint uidValidity) = await sessions.WithClientAsync(source.AccountId, async client =>
        {
            IMailFolder folder = await client.GetFolderAsync(source.Path, ct);
            // Opened ReadWrite so the UIDVALIDITY read is the one the server uses now.
            await folder.OpenAsync(FolderAccess.ReadWrite, ct);
            return (client.Capabilities.HasFlag(ImapCapabilities.Move), folder.UidValidity);
        }, ct);

        // If the server renumbered this folder, our UIDs point at different messages -
        // stop rather than guess.
        uint? expected = cache.GetSyncState(source.Id).UidValidity;
        // A folder with no recorded UIDVALIDITY skips this check.
        if (expected is { } exp && exp != uidValidity)
        {
            throw new MailException($"\"{source.Name}\" was renumbered by the server. Let it sync, then try again.");
        }

        // Moving out of Trash, or into Trash, deletes the source copy outright rather than moving
        // it to another trash.
        MailFolder? trash = isMove && source.Role != FolderRole.Trash
            ? mail.GetFolders().FirstOrDefault(f => f.AccountId == source.AccountId &&
                                                    f.Role == FolderRole.Trash && f.Selectable && f.Id != target.Id)
            : null;
        // A snapshot: changes queued after this point are not seen by the loop.
        IReadOnlySet<uint> pending = cache.GetPendingUids(source.Id);
        IReadOnlySet<string> pinned = pins.GetPinned(source.AccountId);

        // One message at a time, so cancelling at any point leaves the message in hand
        // either fully moved or untouched, and the rest un-moved.
        int skipped = 0;
        foreach (MessageSummary m in messages)
        {
            ct.ThrowIfCancellationRequested();

            // A change we haven't pushed yet decides whether the message stays. Don't copy
            // it, or we'd send that change to the wrong folder.
            if (pending.Contains(m.Uid))
            {
                skipped++;
                continue;
            }

            // From here on CancellationToken.None is used, so a started message always runs to
            // completion. Cancellation is only honoured at the top of the loop.
            byte[] raw = await reader.ReadMimeAsync(m, CancellationToken.None);
            using var stream = new MemoryStream(raw);
            var message = await MimeKit.MimeMessage.LoadAsync(stream, CancellationToken.None);

            // Into the target folder, with its flags and received date. If this fails the
            // source is untouched.
            await sessions.WithClientAsync(target.AccountId, async client =>
            {
                IMailFolder destination = await client.GetFolderAsync(target.Path, CancellationToken.None);
                // InternalDate keeps the original received date rather than the time of the
                // append.
                return await destination.AppendAsync(
                    new AppendRequest(message, FolderSynchronizer.ToMailKit(m.Flags))
                    {
                        InternalDate = m.Date
                    }, CancellationToken.None);
            }, CancellationToken.None);

            // Then out of the source: into the trash where MOVE is advertised, otherwise (or when
            // the trash is where it was just copied) flagged as deleted and expunged.
            await sessions.WithClientAsync(source.AccountId, async client =>
            {
                IMailFolder folder = await client.GetFolderAsync(source.Path, CancellationToken.None);
                // Reopened only when the session no longer has the source selected read-write.
                if (!folder.IsOpen || folder.Access < FolderAccess.ReadWrite)
                {
                    await folder.OpenAsync(FolderAccess.ReadWrite, CancellationToken.None);
                }

                var id = new UniqueId(folder.UidValidity, m.Uid);
                if (trash is null)
                {
                    await folder.AddFlagsAsync(id, MessageFlags.Deleted, true, CancellationToken.None);
                    await folder.ExpungeAsync([id], CancellationToken.None);
                }
                else
                {
                    await folder.MoveToAsync(id, await client.GetFolderAsync(trash.Path, CancellationToken.None),
                        CancellationToken.None);
                }
                return true;
            }, CancellationToken.None);

            // The cache entry goes only after the server removal, so a failure above leaves it in
            // place.
            cache.RemoveMessages(source.Id, [m.Uid]);
            string key = MessageKey.Of(m);
            // Within one account the pin and the reminder already stand under its key.
            if (pinned.Contains(key) && source.AccountId != target.AccountId)
            {
                // Set on the target before it is cleared on the source, so a failure in between
                // leaves the message pinned twice, never unpinned.
                pins.SetPinned(target.AccountId, key, true);
                pins.SetPinned(source.AccountId, key, false);
            }
            Reminder? reminder = reminders.Get(source.AccountId, key);
            if (reminder is not null && source.AccountId != target.AccountId)
            {
                // Stored under the target account before the source's reminder is removed, for the
                // same reason.
                reminders.Set(reminder with { AccountId = target.AccountId });
                reminders.Remove(source.AccountId, key);
            }
            moved(m);
        }
        // Skipped messages are still in the source, with their changes unsent.
        return skipped;
    }
}
