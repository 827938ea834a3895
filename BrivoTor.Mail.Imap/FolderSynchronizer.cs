using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;
using MimeKit;
using MessageFlags = BrivoTor.Mail.Core.Mail.MessageFlags;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// Mirrors one IMAP folder into the cache — and goes back for the rest when
/// a sync is cut off.
///
/// <para>A full download of a large folder takes minutes. Quit in the middle
/// and the next open would find part of it already there, see the folder's
/// UIDNEXT matching what the server just said, and shrug — permanently missing
/// the tail. So a sync that didn't finish remembers what it still owed
/// (<see cref="Unfinished"/>), and the next time the folder is opened
/// <see cref="SyncAsync"/> settles that debt before it trusts anything: it
/// reconciles the old work first, fetches the rest of it, and only then does
/// the ordinary catch-up.</para>
///
/// <para>The debt is an in-memory dictionary, one per session, and that is
/// deliberate. Opening the folder triggers the resume, so there is always a
/// sync in flight when it runs — it cannot starve.</para>
/// </summary>
internal sealed class FolderSynchronizer
{
    private readonly ISyncCache _cache;
    /// <summary>
    /// Keyed by the cache's folder id. Held per instance only, so a record does not outlive this
    /// object.
    /// </summary>
    private readonly Dictionary<long, Unfinished> _unfinished; // Model.FolderId -> work owed
    /// <summary>
    /// Server is the state to save once the work is done. Remaining is the UIDs still to fetch.
    /// Arrivals says whether fetched messages are announced as new.
    /// </summary>
    private sealed record Unfinished(FolderSyncState Server, List<uint> Remaining, bool Arrivals);

    /// <summary>
    /// What the headers pass pulls: the envelope, the arrival date, the size
    /// and the flags, and the body structure as well, because the body
    /// structure is where an attachment lives. The category headers ride
    /// along through the request's header set.
    /// </summary>
    private const MessageSummaryItems HeaderItems = MessageSummaryItems.UniqueId
        | MessageSummaryItems.Envelope
        | MessageSummaryItems.InternalDate | MessageSummaryItems.Size
        | MessageSummaryItems.Flags | MessageSummaryItems.BodyStructure;

    /// <summary>
    /// Built once and shared by every fetch request.
    /// </summary>
    private static readonly HeaderSet CategoryHeaders = new(MessageCategoryRule.Headers);

    public FolderSynchronizer(ISyncCache cache)
    {
        _cache = cache;
        _unfinished = [];
    }

    /// <summary>
    /// Ask the server for a plain-text preview with every header pass, building
    /// <see cref="BrivoTor.Mail.Core.Mail.MessageSummary.Preview"/> in the same
    /// round-trip.
    /// </summary>
    public bool ServerPreviews { get; set; }

    /// <summary>Whether a folder still owes the cache a full pass. The user's
    /// view of the cache asks this, so a partial list is not taken for
    /// "all there is".</summary>
    public bool HasUnfinished(long folderId) => _unfinished.ContainsKey(folderId);

    /// <summary>
    /// Bring the folder into the cache. Only the headers — the point is the
    /// list — fetched in the batches SyncPlan hands out. The messages already
    /// there never cross the connection again; no body is downloaded until
    /// someone opens it.
    ///
    /// <para>Returns whether the folder finished: <c>false</c> when
    /// <paramref name="shouldPause"/> said the app is closing, leaving the
    /// remainder for the next attach to pick up rather than pulling the
    /// whole thing before shutdown completes.</para>
    /// </summary>
    public async Task<bool> SyncAsync(
        IMailFolder folder, long folderId,
        Action onProgress,
        Action<IReadOnlyList<NewMessage>>? onArrived, bool categorize,
        Action<string>? report, Func<bool> shouldPause, CancellationToken ct)
    {
        // UidValidity, UidNext, HighestModSeq and Count are all read from this open below, so it
        // has to come first.
        await folder.OpenAsync(FolderAccess.ReadOnly, ct);

        // What last time's truncated sync owed and never got to. The debt is
        // settled before the sync trusts a single byte of the old,
        // incomplete cache. Owed under a numbering the server has since
        // dropped, none of it is fetched: the cache is marked as filled under
        // that numbering, so the check below discards it.
        if (_unfinished.TryGetValue(folderId, out Unfinished? unfinished))
        {
            // Removed before resuming, so a resume that pauses again leaves only the fresh record
            // FetchNewAsync writes.
            _unfinished.Remove(folderId);
            if (unfinished.Server.UidValidity is uint owed && owed != folder.UidValidity)
                _cache.SaveUidValidity(folderId, owed);
            else if (!await ResumeAsync(folder, folderId, folder.Name, unfinished,
                                        onProgress, onArrived, report, shouldPause, ct))
                return false;
        }

        // Read after any resume, which may have just saved the interrupted pass's state.
        uint? previous = _cache.GetSyncState(folderId)?.UidNext;

        // "Synced up to UIDNEXT X" only holds while the numbering does: a
        // different UIDVALIDITY, or a UIDNEXT below the saved one, means the
        // server numbered the folder anew. A provider path that changed on
        // top of that means the row now stands for a renamed folder.
        bool differs = previous is not null
            && (_cache.GetSyncState(folderId)?.UidValidity != folder.UidValidity
                || (folder.UidNext is UniqueId uidNext
                    && uidNext.Id < previous));
        // Only the wording of the report depends on this.
        bool renamed = differs && folder is ImapFolder imap
            && _cache.ProviderPathOf(folderId) is string path
            && path != imap.FullName;

        // A folder is its naming along with its contents: when either changed,
        // nothing the cache holds can be matched to the server by number.
        if (differs || _cache.IsStale(folderId, folder.UidValidity))
        {
            // Both messages end in the same reset; only the reason given differs.
            report?.Invoke(renamed
                ? $"{folder.Name}: the server's path for this folder changed "
                  + "— (plausibly a rename), cache discarded"
                : $"{folder.Name}: the server's uid numbering no longer matches"
                  + " this cache — cache discarded");
            // An Unfinished record made under the old numbering must not
            // survive the reset below, or the next sync would fetch it into
            // the rebuilt folder.
            _unfinished.Remove(folderId);
            // Cleared before the new path is recorded, so the path always describes what the cache
            // holds.
            _cache.ClearFolder(folderId);
            _cache.SetProviderPath(folderId, folder.FullName);
            previous = null;
        }
        else if (previous is null && _cache.ProviderPathOf(folderId) is null && folder is ImapFolder imapFolder)
        {
            // First sync: record the path the cache is being filled under.
            _cache.SetProviderPath(folderId, imapFolder.FullName);
        }

        // A changed numbering discarded the cache above and left no saved
        // UIDNEXT, so the full UID list catches deletions and finds what the
        // cache is missing.
        List<uint> remaining;
        if (differs && previous is not null)
        {
            if (previous is not null && folder.UidNext is UniqueId now)
            {
                var fresh = new UniqueIdRange(folder.UidValidity, previous.Value, uint.MaxValue);
                remaining = [.. (await folder.SearchAsync(SearchQuery.Uids(fresh), ct))
                    .Select(u => u.Id).OrderDescending()];
            }
            else
            {
                remaining = [];
            }
        }
        else
        {
            // The full UID list drives deletions, flag changes and the set still to download.
            IList<UniqueId> uids = await folder.SearchAsync(SearchQuery.All, ct);

            // Progress is signalled only when RemoveMissing reports that something was removed.
            if (_cache.RemoveMissing(folderId, [.. uids.Select(u => u.Id)]))
                onProgress(); // deleted or moved away elsewhere

            await UpdatePreviewsAsync(folderId, folder, ct);

            // Read after RemoveMissing, so the plan doesn't see messages just dropped. With
            // nothing cached, FetchFlagsAsync asks for no flags.
            var cachedNow = _cache.GetFlags(folderId);
            var pending = _cache.GetPendingUids(folderId);

            // Flags changed elsewhere (read or flagged on another device) reach the cache too.
            var plan = SyncPlan.Compute(cachedNow, [.. uids.Select(u => u.Id)],
                await FetchFlagsAsync(folder, folderId, cachedNow.Count, ct), pending);
            if (plan.FlagChanges.Count > 0)
            {
                _cache.UpdateFlags(folderId, plan.FlagChanges);
                onProgress();
            }

            remaining = [.. plan.Added];  // newest first — the part people look at first
        }

        // Only a cache that has held the folder before (its UIDVALIDITY kept)
        // hears of arrivals: the first pass, or the one after a discard,
        // brings what was already there.
        if (!await FetchNewAsync(folder, folderId, folder.Name,
            new Unfinished(
                new FolderSyncState(folder.UidValidity, folder.UidNext?.Id, folder.HighestModSeq, folder.Count),
                remaining, _cache.GetSyncState(folderId)?.UidValidity is not null
                    && (folder.Attributes & (FolderAttributes.All | FolderAttributes.Flagged)) == 0),
            onProgress, onArrived, report, shouldPause, ct))
            return false;

        // Categories are a pass of their own, and only when someone asked.
        if (categorize)
            return await CategorizeAsync(folder, folderId, categorize, onProgress, ct);

        // The folder was proven complete above — it must not carry a stale
        // Unfinished record from an earlier truncated sync.
        _unfinished.Remove(folderId);

        return true;
    }

    private async Task<bool> CategorizeAsync(IMailFolder folder, long folderId,
                                             bool categorize, Action onProgress,
                                             CancellationToken ct)
    {
        if (!categorize)
        {
            return true;
        }

        // UIDs without a category are taken in SyncPlan's batch sizes, offset by what is already
        // done.
        var remainingCategory = _cache.UncategorizedUids(folderId);
        int done = 0;

        foreach (int size in SyncPlan.BatchSizes(remainingCategory.Count))
        {
            List<UniqueId> uids = [.. remainingCategory.Skip(done).Take(size)
                .Select(uid => new UniqueId(folder.UidValidity, uid))];
            // The envelope and the category headers are all the category
            // needs: the sender's address and those headers decide it.
            IList<IMessageSummary> headers = await FetchHeadersAsync(
                folder, uids, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope,
                ct);

            // Every UID in the batch starts as Uncategorized, so one the server returned nothing
            // for still receives a value.
            var byUid = uids.ToDictionary(u => u.Id, _ => MessageCategory.Uncategorized);
            foreach (IMessageSummary s in headers)
                byUid[s.UniqueId.Id] = CategoryOf(s);

            _cache.SetCategories(folderId, [.. byUid.Select(kv => (kv.Key, kv.Value))]);
            onProgress();
            done += size;
        }

        return true;
    }

    private async Task<bool> ResumeAsync(
        IMailFolder folder, long folderId, string name, Unfinished unfinished,
        Action onProgress, Action<IReadOnlyList<NewMessage>>? onArrived,
        Action<string>? report, Func<bool> shouldPause, CancellationToken ct)
    {
        // What arrived since the pass that stopped.
        List<uint> arrived = [];
        // Example: the pass stopped at UIDNEXT 500 and the server now says 530, so UIDs 500 and up
        // are searched. Equal or lower UIDNEXTs skip the search.
        if (unfinished.Server.UidNext is uint since && folder.UidNext is UniqueId now
            && now.Id > since)
        {
            var fresh = new UniqueIdRange(folder.UidValidity, since, uint.MaxValue);
            arrived = [.. (await folder.SearchAsync(SearchQuery.Uids(fresh), ct))
                .Select(u => u.Id).OrderDescending()];
        }

        IReadOnlyDictionary<uint, MessageFlags> cached = _cache.GetFlags(folderId);
        IReadOnlySet<uint> pending = _cache.GetPendingUids(folderId);
        // Drops anything already cached or pending, so a message fetched before the stop is not
        // fetched twice.
        List<uint> work = [.. arrived.Concat(unfinished.Remaining)
                                     .Where(uid => !cached.ContainsKey(uid) && !pending.Contains(uid))];

        // Keeps the interrupted pass's server state, which FetchNewAsync saves once the owed work
        // is done.
        return await FetchNewAsync(folder, folderId, name, unfinished with { Remaining = work },
                                   onProgress, onArrived, report, shouldPause, ct);
    }

    private async Task<bool> FetchNewAsync(IMailFolder folder,
        long folderId, string name, Unfinished work,
        Action onProgress, Action<IReadOnlyList<NewMessage>>? onArrived,
        Action<string>? report, Func<bool> shouldPause, CancellationToken ct)
    {
        // Preview text is requested only when ServerPreviews is set, and it rides the same fetch.
        MessageSummaryItems hItems = ServerPreviews
            ? HeaderItems | MessageSummaryItems.PreviewText
            : HeaderItems;
        int skipped = 0;
        int done = 0;
        foreach (var size in SyncPlan.BatchSizes(work.Remaining.Count))
        {
            // Checked before each batch, so a batch already under way finishes. Example: 1,200
            // owed in batches of 500; a pause after two leaves the last 200 recorded.
            if (shouldPause())
            {
                // The account is going away — save what's done and stop.
                // The next attach picks up whatever it still owes, before
                // anyone's view of the cache depends on the account being
                // all there.
                _unfinished[folderId] = work with { Remaining = work.Remaining[done..] };
                return false;
            }

            report?.Invoke($"Downloading {name}: {work.Remaining.Count - done:N0} to go"
                + (skipped > 0 ? $", {skipped} skipped" : ""));

            List<UniqueId> uids = [.. work.Remaining.GetRange(done, size)
                .Select(uid => new UniqueId(folder.UidValidity, uid))];

            IList<IMessageSummary> headers =
                await FetchHeadersAsync(folder, uids, hItems, ct);

            // A message deleted on the server between the list and the
            // fetch — skip it, the next sync will notice.
            skipped += uids.Count - headers.Count;

            var messages = headers.Select(ToNewMessage).ToList();
            _cache.AddMessages(folderId, messages);
            onProgress();
            // Arrivals are announced per batch, and only for batches that produced messages.
            if (work.Arrivals && messages.Count > 0)
                onArrived?.Invoke(messages);
            done += size;
        }

        // Saved only after every batch, so a paused pass leaves the old sync state and its UIDNEXT
        // in place.
        _cache.SaveSyncState(folderId, work.Server);
        return true;
    }

    /// <summary>
    /// Fetch the summaries of one batch. When the server rejects the batch,
    /// every message in it is retried on its own, so a message the server
    /// cannot answer for costs only itself its place in the list, not the
    /// whole batch.
    /// </summary>
    static async Task<IList<IMessageSummary>> FetchHeadersAsync(
        IMailFolder folder, IList<UniqueId> uids,
        MessageSummaryItems items, CancellationToken ct)
    {
        // Category headers go out with every fetch, so ToNewMessage can categorize without a
        // second round-trip.
        var request = new FetchRequest(items) { Headers = CategoryHeaders };
        try
        {
            return await folder.FetchAsync(uids, request, ct);
        }
        catch (ImapCommandException)
        {
            var found = new List<IMessageSummary>();
            // A single UID that failed has nothing to isolate and returns empty.
            if (uids.Count == 1)
                return found;
            // Isolate every UID one message at a time.
            foreach (UniqueId uid in uids)
            {
                try
                {
                    // Example: a batch of 50 with one bad message costs 50 single fetches and
                    // yields 49 summaries.
                    found.AddRange(await folder.FetchAsync([uid], request, ct));
                }
                catch (ImapCommandException)
                {
                    // A message the server will not return is left out.
                }
            }
            return found;
        }
    }

    /// <summary>MessageSummary → the core shape: strings, flags and the
    /// nullability folded in one place, so no layer above ever touches a
    /// MailKit type.</summary>
    /// <summary>Fills in the previews the cache lacks, where the server offers them.</summary>
    private async Task UpdatePreviewsAsync(long folderId, IMailFolder folder, CancellationToken ct)
    {
        if (!ServerPreviews) return;
        List<UniqueId> missing = [.. _cache.UidsWithoutPreview(folderId).Select(uid => new UniqueId(folder.UidValidity, uid))];
        if (missing.Count == 0) return;
        // One fetch covers every UID still missing a preview. Summaries without preview text are
        // left out of the update.
        IList<IMessageSummary> fetched = await folder.FetchAsync(missing, MessageSummaryItems.UniqueId | MessageSummaryItems.PreviewText, ct);
        _cache.SetPreviews(folderId, fetched.Where(s => s.PreviewText is not null)
            .ToDictionary(s => s.UniqueId.Id, s => Previews.From(s.PreviewText)));
    }

    /// <summary>The flags on the server, only those changed since the saved
    /// HIGHESTMODSEQ where the folder keeps one; none while nothing is cached.</summary>
    private async Task<IEnumerable<(uint Uid, MessageFlags Flags)>> FetchFlagsAsync(
        IMailFolder folder, long folderId, int cached, CancellationToken ct)
    {
        // With an empty cache there is nothing to compare, so no flags are fetched.
        if (cached == 0) return [];
        var request = new FetchRequest(MessageSummaryItems.UniqueId | MessageSummaryItems.Flags)
        {
            ChangedSince = folder.Supports(FolderFeature.ModSequences) ? _cache.GetSyncState(folderId)?.HighestModSeq : null,
        };
        return (await folder.FetchAsync(UniqueIdRange.All, request, ct)).Select(s => (s.UniqueId.Id, ToFlags(s.Flags)));
    }

    static NewMessage ToNewMessage(IMessageSummary s)
    {
        // A missing envelope becomes an empty one, so the fields below fall back to empty lists
        // and nulls rather than throwing.
        Envelope e = s.Envelope ?? new Envelope();
        MailboxAddress? from = e.From.Mailboxes.FirstOrDefault();

        return new NewMessage(
            Uid: s.UniqueId.Id,
            MessageId: e.MessageId,
            Subject: e.Subject ?? "",
            FromName: from?.Name,     // null = not listed, the view falls back
            FromAddress: from?.Address,  // null = unknown, same fallback
            ToDisplay: string.Join(", ", e.To.Mailboxes.Select(DisplayName)),
            Date: ArrivalDate(s.InternalDate, e.Date),
            Size: s.Size ?? 0,
            Flags: ToFlags(s.Flags),
            HasAttachments: AttachmentRule.HasAny(s.Body),
            Preview: s.PreviewText is { } snippet ? Previews.From(snippet) : null,
            Category: s.Headers is not null ? CategoryOf(s) : null);
    }

    /// <summary>The category from the sender's address and the two category
    /// headers — see MessageCategoryRule.</summary>
    static MessageCategory CategoryOf(IMessageSummary s) =>
        MessageCategoryRule.Decide(
            s.Envelope?.From.Mailboxes.FirstOrDefault()?.Address,
            s.Headers?[HeaderId.ListUnsubscribe],
            s.Headers?[HeaderId.Precedence]);

    /// <summary>The date Mail shows and sorts on: when the account said the
    /// message arrived, not when its sender typed the Date header. The Date
    /// header would sort a message from a machine with a bad clock into the
    /// past, and a forwarded one by its original date. The header stays the
    /// fallback for the odd message without an arrival date.</summary>
    internal static DateTimeOffset ArrivalDate(DateTimeOffset? internalDate, DateTimeOffset? headerDate) =>
        internalDate ?? headerDate ?? DateTimeOffset.UnixEpoch;

    internal static string DisplayName(MailboxAddress m) =>
        string.IsNullOrWhiteSpace(m.Name) ? m.Address : m.Name;

    /// <summary>
    /// Only Seen, Answered, Flagged and Draft carry over; any other flag is dropped, so
    /// Seen|Deleted becomes Seen. Null maps to None.
    /// </summary>
    internal static MessageFlags ToFlags(MailKit.MessageFlags? flags)
    {
        var f = flags ?? MailKit.MessageFlags.None;
        var r = MessageFlags.None;
        if (f.HasFlag(MailKit.MessageFlags.Seen)) r |= MessageFlags.Seen;
        if (f.HasFlag(MailKit.MessageFlags.Answered)) r |= MessageFlags.Answered;
        if (f.HasFlag(MailKit.MessageFlags.Flagged)) r |= MessageFlags.Flagged;
        if (f.HasFlag(MailKit.MessageFlags.Draft)) r |= MessageFlags.Draft;
        return r;
    }

    /// <summary>
    /// The inverse of ToFlags over the same four flags.
    /// </summary>
    internal static MailKit.MessageFlags ToMailKit(MessageFlags f)
    {
        var r = MailKit.MessageFlags.None;
        if (f.HasFlag(MessageFlags.Seen)) r |= MailKit.MessageFlags.Seen;
        if (f.HasFlag(MessageFlags.Answered)) r |= MailKit.MessageFlags.Answered;
        if (f.HasFlag(MessageFlags.Flagged)) r |= MailKit.MessageFlags.Flagged;
        if (f.HasFlag(MessageFlags.Draft)) r |= MailKit.MessageFlags.Draft;
        return r;
    }
}
