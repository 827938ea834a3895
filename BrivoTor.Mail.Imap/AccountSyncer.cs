using System.Diagnostics;
using System.Threading.Channels;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;
using MailKit;
using MailKit.Net.Imap;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// Keeps one account's local cache in step with its IMAP server. It connects, syncs the folder list and
/// every folder that changed (the inbox first), and sends the changes queued locally. In between it idles
/// on the inbox. While it works it shows what it is doing on <see cref="SyncCallbacks.Activity" />. A
/// change's ACK waits until the server has said whether it happened (see <see cref="ChangeOutcome.Applied" />).
/// After a failure it reconnects with a growing delay. Nothing here touches the UI.
/// </summary>
internal sealed class AccountSyncer
{
    internal const int ChangeTries = 3;
    private const string WakeRequest = "";
    private static readonly TimeSpan InboxCheckInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan MinRetryDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(2);
    private static readonly ValueTuple<FolderRole, string[]>[] UsualNames =
    [
        (FolderRole.Drafts, ["drafts"]),
        (FolderRole.Sent, ["sent", "sent items", "sent mail", "sent messages"]),
        (FolderRole.Trash, ["trash", "deleted items", "deleted messages"]),
        (FolderRole.Junk, ["junk", "spam", "junk e-mail", "junk email", "bulk mail"]),
        (FolderRole.Archive, ["archive"]),
    ];

    private readonly Account _account;
    private readonly ICredentialStore _credentials;
    private readonly ISyncCache _cache;
    private readonly SyncCallbacks _callbacks;
    private readonly InboxGate _inboxGate;
    private readonly TimeSpan _fullSyncInterval;

    private const StatusItems FolderStatus =
        StatusItems.Count | StatusItems.HighestModSeq | StatusItems.UidNext | StatusItems.UidValidity;

    private readonly Channel<string> _requests;
    private readonly FolderSynchronizer _folderSync;
    private readonly LinkedList<string> _queue;
    /// <summary>
    /// Replaced wholesale on every folder-list refresh.
    /// </summary>
    private Dictionary<string, (IMailFolder Mail, long Id)> _folders;
    /// <summary>
    /// Folders someone asked for; they get past the inbox gate until they have finished syncing.
    /// </summary>
    private readonly HashSet<string> _requested;
    private bool _passedInboxGate;
    /// <summary>
    /// Volatile because RequestFolderList sets it from any thread while the worker reads it.
    /// </summary>
    private volatile bool _folderListRequested;
    /// <summary>
    /// Folders set aside after an unparseable reply; cleared whenever the folder list is refreshed.
    /// </summary>
    private readonly HashSet<string> _poison;
    /// <summary>
    /// Consecutive unclassified failures per queued change. Only ever read and written on this syncer's
    /// task, like all the rest of this mutable state.
    /// </summary>
    private readonly Dictionary<long, int> _opFailures;
    private bool _trashCreateTried;

    public AccountSyncer(Account account, ICredentialStore credentials, ISyncCache cache, SyncCallbacks callbacks, InboxGate inboxGate)
    {
        _account = account;
        _credentials = credentials;
        _cache = cache;
        _callbacks = callbacks;
        _inboxGate = inboxGate;
        // Never less than five minutes: a setting of 2 gives 5, and 30 gives 30.
        _fullSyncInterval = TimeSpan.FromMinutes(Math.Max(5, _account.FullSyncMinutes));
        _requests = Channel.CreateUnbounded<string>();
        _folderSync = new FolderSynchronizer(_cache);
        _queue = new LinkedList<string>();
        _folders = new Dictionary<string, (IMailFolder Mail, long Id)>();
        _requested = [];
        _poison = [];
        _opFailures = [];
    }

    /// <summary>
    /// Names what this account's worker is busy with; the worker passes null to mean nothing again.
    /// </summary>
    private void Doing(string? activity)
    {
        _callbacks.Activity(_account.Id, activity);
    }

    /// <summary>
    /// Queues folderPath to be brought up to date before anything still waiting.
    /// </summary>
    public void Request(string folderPath)
    {
        _requests.Writer.TryWrite(folderPath);
    }

    /// <summary>
    /// Asks it to check the account's folder list as well (new folders, renames), since those can only
    /// come from the server. Safe from any thread.
    /// </summary>
    public void RequestFolderList()
    {
        // The flag is set before the wake-up is written, so the worker that wakes already sees it.
        _folderListRequested = true;
        _requests.Writer.TryWrite(WakeRequest);
    }

    /// <summary>
    /// Wakes the worker, so a reconnect that is waiting out the backoff starts straight away; for when a
    /// password has just been changed. Safe from any thread.
    /// </summary>
    public void Retry()
    {
        _requests.Writer.TryWrite(WakeRequest);
    }

    /// <summary>
    /// True when a failed change should leave the queue: the server refused it, or it failed for reasons
    /// nobody could classify <see cref="ChangeTries"/> times in a row.
    /// </summary>
    internal static bool DropsQueuedChange(ChangeFailure failure, int failures) =>
        failure is ChangeFailure.Refused || (failure is ChangeFailure.Other && failures >= ChangeTries);

    /// <summary>
    /// The syncer's whole life: connect, then keep the account in sync until cancelled. A failed connection
    /// is reported (together with whether the server is unreachable). It is retried after a delay that
    /// doubles from ten seconds up to five minutes, or sooner when a request arrives.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        var retryDelay = MinRetryDelay;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                Doing("Connecting…");
                // A missing password counts as a failed connection and is retried with the same
                // backoff.
                var password = _credentials.GetPassword(_account.Id, CredentialKind.Imap)
                    ?? throw new InvalidOperationException("No password is saved for this account.");
                // Disposed when the connected phase ends, which it only does by throwing.
                using var client = await MailConnection.ConnectAsync(new ImapClient(), _account.Imap, _account.Username, password, ct);
                _callbacks.StatusChanged(_account.Id, null);
                _callbacks.Reachable(_account.Id, null);
                retryDelay = MinRetryDelay;
                // Previews are taken from the server only when it advertises PREVIEW.
                _folderSync.ServerPreviews = client.Capabilities.HasFlag(ImapCapabilities.Preview);
                _trashCreateTried = false;  // a fresh connection may see a Trash folder that came up since
                await ProcessQueueForeverAsync(client, ct);
                continue;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                PassInboxGate();  // never hold back other accounts' inboxes from one that is down
                Doing(null);
                _callbacks.StatusChanged(_account.Id, MailConnection.Problem(ex, _account.Imap));
                _callbacks.Reachable(_account.Id, MailConnection.IsUnreachable(ex) ? MailConnection.Unreachable(_account.Imap) : null);
                TakeRequests(); // going back to connecting anyway
                try
                {
                    await Task.WhenAny(Task.Delay(retryDelay, ct), _requests.Reader.WaitToReadAsync(ct).AsTask());
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                // A cancelled delay only completes its task inside WhenAny without throwing, so
                // cancellation during the backoff is noticed here.
                if (ct.IsCancellationRequested) return;
                // The delay doubles after every failed round, even one cut short by a request:
                // 10s, 20s, 40s, 80s, 160s, then held at 300s. A successful connection resets it
                // to 10s.
                retryDelay = TimeSpan.FromTicks(Math.Min(retryDelay.Ticks * 2, MaxRetryDelay.Ticks));
            }
        }
    }

    /// <summary>
    /// The connected phase: a full sync, and then a loop. Each round sends the queued changes, takes new
    /// requests and, when asked, refreshes the folder list. It then syncs the next queued folder. The inbox
    /// jumps the queue once a minute has passed since it was last synced. When nothing is queued, it idles
    /// on the inbox until work arrives, and it runs another full sync once the full-sync interval has
    /// passed. Only ends by throwing (a dropped connection or cancellation).
    /// </summary>
    private async Task ProcessQueueForeverAsync(ImapClient client, CancellationToken ct)
    {
        var sinceCheck = Stopwatch.StartNew();
        var sinceInboxCheck = Stopwatch.StartNew();
        await StartFullSyncAsync(client, ct);
        while (true)
        {
            await SendPendingChangesAsync(client, ct);
            TakeRequests();
            if (_folderListRequested)
            {
                _folderListRequested = false;
                // Taken before the refresh, so only folders that were not listed before are
                // appended below.
                var known = _folders.Keys.ToHashSet();
                await RefreshFolderListAsync(client, status: 0, ct);
                foreach (var path in _folders.Keys.Where(p => !known.Contains(p)))
                    _queue.AddLast(path);  // new folders sync last
            }
            if (_queue.Count == 0)
            {
                Doing(null);
                // The folders that changed while idling jump to the front of the queue.
                foreach (var path in await IdleUntilWorkAsync(client, _fullSyncInterval - sinceCheck.Elapsed, ct))
                    _queue.AddFirst(path);
                if (sinceCheck.Elapsed >= _fullSyncInterval)
                {
                    await StartFullSyncAsync(client, ct);
                    sinceCheck.Restart();
                }
                continue;
            }
            // If the inbox is not queued, MoveToFront adds it.
            if (sinceInboxCheck.Elapsed >= InboxCheckInterval)
            {
                var inboxPath = InboxPath();
                if (inboxPath is not null) MoveToFront(inboxPath);
            }
            var next = _queue.First!.Value;
            // Until every account has synced its inbox, other folders wait unless someone asked for them;
            // a request arriving meanwhile wakes the wait.
            if (!_inboxGate.IsOpen && next != InboxPath() && !_requested.Contains(next))
            {
                Doing("Waiting for the other accounts' inboxes…");
                await Task.WhenAny(_inboxGate.Open, _requests.Reader.WaitToReadAsync(ct).AsTask());
                continue;
            }
            _queue.RemoveFirst();
            // The one-minute interval for the inbox counts from when its sync starts.
            if (next == InboxPath()) sinceInboxCheck.Restart();
            // A folder other than the inbox pauses once the inbox is due again; an inbox sync
            // never pauses for this.
            Func<bool> during = () => next != InboxPath() && sinceInboxCheck.Elapsed >= InboxCheckInterval;
            var finished = await SyncFolderAsync(next, during, ct);
            if (finished)
            {
                // A folder stays requested, and so passes the inbox gate, until one of its syncs
                // has finished.
                _requested.Remove(next);
            }
            else
            {
                // An unfinished folder goes back to the front, so it resumes straight after
                // whatever made it pause.
                _queue.AddFirst(next);
            }
        }
    }

    /// <summary>
    /// Refreshes the folder list and checks the quota, syncs the inbox first if it hasn't passed the inbox
    /// gate yet, and then queues every folder that may have changed. With CONDSTORE, folders whose STATUS
    /// matches the cached sync state are left out. The inbox goes first, and the all-mail folder goes last.
    /// </summary>
    private async Task StartFullSyncAsync(ImapClient client, CancellationToken ct)
    {
        var condStore = client.Capabilities.HasFlag(ImapCapabilities.CondStore);
        var listStatus = condStore && client.Capabilities.HasFlag(ImapCapabilities.ListStatus);
        await RefreshFolderListAsync(client, listStatus ? FolderStatus : StatusItems.None, ct);
        await CheckQuotaAsync(client, ct);
        string? inboxDone = null;
        if (!_passedInboxGate)
        {
            var inbox = InboxPath();
            // The first inbox sync does not pause for the inbox check; it still pauses when a
            // request is waiting.
            if (inbox is not null && await SyncFolderAsync(inbox, () => false, ct))
                inboxDone = inbox;
            // The gate is passed even when the inbox paused, is missing, or failed to sync, so
            // other accounts never wait on this one.
            PassInboxGate();
        }
        var unchanged = condStore ? await FindUnchangedAsync(listStatus, ct) : new HashSet<string>();
        var order = _folders.Keys
            .Where(p => !unchanged.Contains(p) && p != inboxDone)
            .OrderBy(p => IsInbox(_folders[p].Mail) ? 0 : _folders[p].Mail.Attributes.HasFlag(FolderAttributes.All) ? 2 : 1);
        foreach (var path in order)
        {
            // A folder already waiting keeps its place instead of being queued twice.
            if (!_queue.Contains(path)) _queue.AddLast(path);
        }
    }

    /// <summary>
    /// The folders whose STATUS still matches the cached sync state, so they have nothing new. Open folders
    /// and folders with a sync still unfinished are never counted as unchanged. Unless the list already
    /// carried the status items, each folder is asked for its STATUS here; a folder that refuses is skipped.
    /// </summary>
    private async Task<HashSet<string>> FindUnchangedAsync(bool listed, CancellationToken ct)
    {
        Doing("Checking for new mail…");
        var unchanged = new HashSet<string>();
        foreach (var (path, (folder, id)) in _folders)
        {
            // Open folders and folders with an unfinished sync are always queued, so an unfinished
            // sync gets to resume.
            if (folder.IsOpen || _folderSync.HasUnfinished(id)) continue;
            if (!listed)
            {
                try
                {
                    await folder.StatusAsync(FolderStatus, ct);
                }
                catch (Exception ex) when (ex is ImapCommandException or FolderNotFoundException)
                {
                    continue;
                }
            }
            // Compared as a whole record, so any difference, including a missing UidNext, marks
            // the folder as changed.
            var state = new FolderSyncState(folder.UidValidity, folder.UidNext?.Id, folder.HighestModSeq, folder.Count);
            if (state == _cache.GetSyncState(id)) unchanged.Add(path);
        }
        return unchanged;
    }

    /// <summary>
    /// Lists the account's personal folders, asking for <paramref name="status"/> with the list, and gives
    /// them roles. Once per connection it creates a Trash folder when none exists. It then swaps the list
    /// into the cache and keeps each selectable folder with its cache id.
    /// </summary>
    private async Task RefreshFolderListAsync(ImapClient client, StatusItems status, CancellationToken ct)
    {
        Doing("Checking for new folders…");
        // Only the first personal namespace is listed, and all its folders, subscribed or not.
        IList<IMailFolder> folders = await client.GetFoldersAsync(
            client.PersonalNamespaces[0], status, false, ct);
        var serverFolders = folders.ToList();
        // An inbox missing from the namespace listing is added, so the inbox is always in the
        // list.
        if (!serverFolders.Any(IsInbox)) serverFolders.Add(client.Inbox);
        // The hidden settings-sync folder never reaches the app.
        serverFolders.RemoveAll(f => IsSettingsSyncFolder(f.Name));

        var remote = AssignRoles(serverFolders.Select(ToRemoteFolder).ToList());
        // A server without a Trash folder (Gmail aside) gets one created, once per connection.
        if (!_trashCreateTried && NeedsTrash(remote, client.Capabilities.HasFlag(ImapCapabilities.GMailExt1)))
        {
            // The flag is set before the attempt, so a failed create is not retried on this
            // connection and the refresh below cannot create again.
            _trashCreateTried = true;
            try
            {
                if (await client.GetFolder(client.PersonalNamespaces[0]).CreateAsync("Trash", true, ct) is not null)
                {
                    await RefreshFolderListAsync(client, status, ct);  // once, flag held
                    return;
                }
            }
            catch (Exception ex) when (ex is ImapCommandException or FolderNotFoundException)
            {
                // Not created; carry on without one.
            }
        }
        // ReplaceFolders must return an id for every listed full name, since each selectable
        // folder's id is looked up from it below.
        var ids = _cache.ReplaceFolders(_account.Id, remote);
        // the list changed, so whatever was broken may be a folder that no longer exists (or one that now
        // answers); give them all another chance
        _poison.Clear();
        // Folders that cannot be selected still reach the cache as not selectable, but they are
        // kept out of _folders, so they are never synced.
        _folders = serverFolders
            .Where(IsSelectable)
            .ToDictionary(f => f.FullName, f => (f, ids[f.FullName]));
        _callbacks.FoldersChanged();
    }

    /// <summary>
    /// Sends, in order, every change the UI queued (the shared pending queue). A change the server refuses,
    /// or one that failed for unknown reasons <see cref="ChangeTries"/> times in a row, is dropped. One that
    /// failed on the connection stays queued for the next connection. After a failure the cache forgets the
    /// folder's sync state. The folders that were touched are synced next. When anything was sent, the quota
    /// is checked again.
    /// </summary>
    private async Task SendPendingChangesAsync(ImapClient client, CancellationToken ct)
    {
        // Cheap check first, so the settle wait only happens when there is something to send.
        if (_cache.GetPendingOps(_account.Id).Count > 0)
        {
            Doing("Sending your changes…");
            // Held back until requests have settled, so changes made in quick succession go out together.
            await SettleAsync(ct);
            // Read again after settling, so changes queued during the wait go out in this round.
            var pending = _cache.GetPendingOps(_account.Id);
            var sentAny = false;
            foreach (var queued in pending)
            {
                // skips a change already being sent somewhere else
                if (!_cache.BeginSending(queued.Id)) continue;
                sentAny = true;
                try
                {
                    ChangeOutcome outcome;
                    try
                    {
                        outcome = await ApplyAsync(client, queued, ct);
                    }
                    catch (Exception ex)
                    {
                        var failure = Classify(ex);
                        // Only unclassified failures are counted; a refused or connection failure
                        // passes 0. With ChangeTries at 3, three unclassified failures of one
                        // change count 1, 2, 3, and the third drops it. The count is cleared only
                        // when Finish removes the change.
                        var failures = failure is ChangeFailure.Other ? _opFailures[queued.Id] = _opFailures.GetValueOrDefault(queued.Id) + 1 : 0;
                        // Rethrowing ends the connected phase with the change still queued; the
                        // finally below still ends its sending mark.
                        if (!DropsQueuedChange(failure, failures)) throw;
                        // A refused change is reported as Dropped; one given up after ChangeTries
                        // unclassified failures is reported through Done.
                        outcome = failure is ChangeFailure.Refused ? ChangeOutcome.Dropped(queued.Id) : ChangeOutcome.Done(queued.Id);
                        // The folder's cached state can't be trusted after a failed command; and with the
                        // connection gone there is nothing more to send on it.
                        _cache.InvalidateSyncState(queued.Op.FolderId);
                        // A dropped change is finished before rethrowing, so it leaves the queue
                        // even though nothing more can go out on this connection.
                        if (!client.IsConnected) { Finish(queued.Id, outcome); throw; }
                    }
                    // An outcome that isn't applied leaves the folder's cached state unknown, so
                    // the next sync does not rely on it.
                    if (!outcome.Applied) _cache.InvalidateSyncState(queued.Op.FolderId);
                    Finish(queued.Id, outcome);
                }
                finally
                {
                    _cache.EndSending(queued.Id);
                }
                // the folders it touched are synced next
                MoveToFront(queued.FolderPath);
                // Marked as requested so the touched folders get past the inbox gate.
                _requested.Add(queued.FolderPath);
                var target = queued.TargetPath;
                if (target is not null)
                {
                    MoveToFront(target);
                    _requested.Add(target);
                }
            }
            if (sentAny)
            {
                // Checked again because moves and deletes change how much storage is used.
                await CheckQuotaAsync(client, ct);
            }
        }
    }

    /// <summary>
    /// Reads the inbox's quota when the server supports QUOTA and reports it to the UI. It reports no quota
    /// when there is none or the server refuses.
    /// </summary>
    private async Task CheckQuotaAsync(ImapClient client, CancellationToken ct)
    {
        MailboxQuota? quota = null;
        if (client.Capabilities.HasFlag(ImapCapabilities.Quota))
        {
            try
            {
                var q = await client.Inbox.GetQuotaAsync(ct);
                // A reply without a quota root means the inbox has no quota.
                if (q.QuotaRoot is not null)
                    quota = ToQuota(q.CurrentStorageSize, q.StorageLimit, q.CurrentMessageCount, q.MessageLimit);
            }
            catch (ImapCommandException)
            {
                // no quota to report
            }
        }
        _callbacks.Quota(_account.Id, quota);
    }

    /// <summary>
    /// Turns IMAP's quota numbers (storage in kilobytes) into usage over a limit, storage first, then
    /// messages; nothing at all if neither has a limit.
    /// </summary>
    internal static MailboxQuota? ToQuota(ulong? storageKb, ulong? storageLimitKb, ulong? messages, ulong? messageLimit)
    {
        // Missing usage counts as 0. For example, 2048 KB used of a 1048576 KB limit becomes
        // 2097152 bytes of 1073741824.
        var storage = storageLimitKb is { } limit ? new QuotaUse((long)(storageKb ?? 0) * 1024, (long)limit * 1024) : null;
        var messageUse = messageLimit is { } messageMax ? new QuotaUse((long)(messages ?? 0), (long)messageMax) : null;
        return storage is not null || messageUse is not null ? new MailboxQuota(storage, messageUse) : null;
    }

    /// <summary>
    /// Waits until no request has arrived for <see cref="Settle"/>, taking the requests that came meanwhile.
    /// </summary>
    private async Task SettleAsync(CancellationToken ct)
    {
        while (true)
        {
            var next = _requests.Reader.WaitToReadAsync(ct).AsTask();
            // Each request that arrives restarts the two-second wait, so a steady stream of
            // requests keeps the changes waiting.
            if (await Task.WhenAny(next, Task.Delay(Settle, ct)) != next) return;
            TakeRequests();
        }
    }

    /// <summary>
    /// Removes the change from the queue and tells whoever queued it how it ended (and, for a move, where
    /// it landed).
    /// </summary>
    private void Finish(long opId, ChangeOutcome outcome)
    {
        _cache.RemovePendingOp(opId);
        _opFailures.Remove(opId);
        // Reported after the change has left the queue. A failing handler cannot make it be sent
        // again; only cancellation is let through.
        try { _callbacks.ChangeFinished(outcome); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    /// <summary>
    /// One queued change. It opens the change's folder read-write and checks that the cached UIDs still mean
    /// the same messages. It then sets or clears flags, moves the messages, or deletes and expunges them.
    /// </summary>
    private static async Task<ChangeOutcome> ApplyAsync(ImapClient client, QueuedOp queued, CancellationToken ct)
    {
        var op = queued.Op;
        var folder = await client.GetFolderAsync(queued.FolderPath, ct);
        // A folder the server opens only read-only cannot take the change, so the change is
        // dropped rather than retried.
        if (await folder.OpenAsync(FolderAccess.ReadWrite, ct) != FolderAccess.ReadWrite)
            return ChangeOutcome.Dropped(queued.Id);  // the folder can't be written to
        if (folder.UidValidity != op.UidValidity)
            return ChangeOutcome.Dropped(queued.Id);  // the cached UIDs point at other mail now.
        var uids = op.Uids.Select(uid => new UniqueId(folder.UidValidity, uid)).ToList();
        switch (op.Kind)
        {
            case PendingOpKind.SetFlags:
                if (op.AddFlags is not Core.Mail.MessageFlags.None)
                    await folder.AddFlagsAsync(uids, FolderSynchronizer.ToMailKit(op.AddFlags), silent: true, ct);
                if (op.RemoveFlags is not Core.Mail.MessageFlags.None)
                    await folder.RemoveFlagsAsync(uids, FolderSynchronizer.ToMailKit(op.RemoveFlags), silent: true, ct);
                break;
            case PendingOpKind.Move:
                {
                    var destination = await client.GetFolderAsync(queued.TargetPath, ct);
                    return Moved(queued.Id, await folder.MoveToAsync(uids, destination, ct));
                }
            case PendingOpKind.Delete:
                // Marked \Deleted and then expunged, so the messages are gone from the server.
                await folder.AddFlagsAsync(uids, MailKit.MessageFlags.Deleted, silent: true, ct);
                await folder.ExpungeAsync(uids, ct);
                break;
        }
        return ChangeOutcome.Done(queued.Id);
    }

    /// <summary>
    /// The outcome of a MOVE: applied, with the server's old-to-new UID pairs, when it gave a usable map
    /// (UIDPLUS); otherwise just done.
    /// </summary>
    internal static ChangeOutcome Moved(long opId, UniqueIdMap? map)
    {
        // No usable map: none given, empty, source and destination of different lengths, or a zero
        // UID validity. For example, three source UIDs with two destination UIDs give Done.
        if (map is null || map.Source.Count == 0 || map.Source.Count != map.Destination.Count
            || map.Destination[0].Validity == 0)
        {
            return ChangeOutcome.Done(opId);
        }
        var validity = map.Destination[0].Validity;
        // Pairs go by position: source UIDs 5 and 7 with destination UIDs 101 and 102 give (5,
        // 101) and (7, 102).
        return new ChangeOutcome(opId, true, validity, map.Source.Zip(map.Destination, (from, to) => (from.Id, to.Id)).ToList());
    }

    private void PassInboxGate()
    {
        // Arrives at the gate only once for the syncer's whole life, not once per connection.
        if (_passedInboxGate) return;
        _passedInboxGate = true;
        _inboxGate.Arrive();
    }

    private void MoveToFront(string path)
    {
        // Removing first keeps each path in the queue at most once; a path that isn't queued is
        // simply added.
        _queue.Remove(path);
        _queue.AddFirst(path);
    }

    private void TakeRequests()
    {
        while (_requests.Reader.TryRead(out var path))
        {
            // Empty: the kick behind Retry and RequestFolderList, nothing to bring up to date.
            if (path == WakeRequest) continue;
            MoveToFront(path);
            _requested.Add(path);
        }
    }

    private async Task<bool> SyncFolderAsync(string path, Func<bool> alsoPause, CancellationToken ct)
    {
        // Unknown and poisoned folders count as finished, so they simply leave the queue.
        if (!_folders.TryGetValue(path, out var entry) || _poison.Contains(path)) return true;
        try
        {
            return await _folderSync.SyncAsync(
                entry.Mail,
                entry.Id,
                () => _callbacks.MessagesChanged(entry.Id),
                IsInbox(entry.Mail)
                    ? (IReadOnlyList<NewMessage> messages) => _callbacks.NewMail(_account.Id, messages)
                    : null,
                IsInbox(entry.Mail),
                Doing,
                () => _requests.Reader.Count > 0 || alsoPause(),
                ct);
        }
        catch (Exception ex) when (ex is ImapCommandException or FolderNotFoundException)
        {
            return true; // the folder vanished between lists; the next one will leave it out
        }
        catch (ImapProtocolException)
        {
            // A reply the library can't parse: the folder is set aside until the folder list changes, and
            // the connection is dropped.
            _poison.Add(path);
            throw;
        }
    }

    /// <summary>
    /// Opens the inbox read-only and idles on it until a request arrives, the inbox changes, or the timeout
    /// passes. Without IDLE it just waits. Returns the folders that changed.
    /// </summary>
    private async Task<IReadOnlyCollection<string>> IdleUntilWorkAsync(ImapClient client, TimeSpan timeout, CancellationToken ct)
    {
        var paths = new HashSet<string>();
        var inbox = client.Inbox;
        await inbox.OpenAsync(FolderAccess.ReadOnly, ct);
        using var done = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A negative remainder, once the full-sync interval has already passed, becomes zero: the
        // wait is cancelled at once, and the full sync runs.
        done.CancelAfter(timeout > TimeSpan.Zero ? timeout : TimeSpan.Zero);
        void Arrived()
        {
            lock (paths) paths.Add(inbox.FullName);
            done.Cancel();
        }
        EventHandler<EventArgs> onCount = (_, _) => Arrived();
        EventHandler<MessageFlagsChangedEventArgs> onFlags = (_, _) => Arrived();
        EventHandler<MessageEventArgs> onExpunge = (_, _) => Arrived();  // deleted elsewhere while this connection was listening
        inbox.CountChanged += onCount;
        inbox.MessageFlagsChanged += onFlags;
        inbox.MessageExpunged += onExpunge;
        try
        {
            // Tied to the linked token, so this wait is cancelled along with the idle.
            var kick = _requests.Reader.WaitToReadAsync(done.Token).AsTask();
            var idle = client.Capabilities.HasFlag(ImapCapabilities.Idle)
                ? client.IdleAsync(done.Token, ct)
                : WaitUntilCancelled(done.Token);  // no push on this server: the timeout is what this waits for
            await Task.WhenAny(kick, idle);
            done.Cancel();  // a request arrived: wake the Idle now rather than when the server gets around to ending it
            // Awaited so the IDLE has ended before the connection is used for anything else.
            await idle;
            // The timeout and inbox events cancel only the linked source; only a cancellation of
            // ct itself throws here.
            ct.ThrowIfCancellationRequested();
        }
        finally
        {
            // Removed so later inbox events no longer cancel a source that has been disposed.
            inbox.CountChanged -= onCount;
            inbox.MessageFlagsChanged -= onFlags;
            inbox.MessageExpunged -= onExpunge;
        }
        return paths;
    }

    /// <summary>
    /// Completes when the token is cancelled, without throwing.
    /// </summary>
    private static async Task WaitUntilCancelled(CancellationToken token)
    {
        try { await Task.Delay(Timeout.Infinite, token); } catch (OperationCanceledException) { }
    }

    private string? InboxPath() => _folders.Keys.FirstOrDefault(p => IsInbox(_folders[p].Mail));

    /// <summary>
    /// The hidden folder that carries synced settings. It is kept out of the folder list, so it is never
    /// synced, shown, renamed or deleted. A user folder with the same leaf name is hidden too.
    /// </summary>
    internal static bool IsSettingsSyncFolder(string leafName) => leafName == "BrivoTor Mail Sync";

    /// <summary>
    /// IMAP treats the name INBOX case-insensitively, so "Inbox" and "inbox" match too.
    /// </summary>
    private static bool IsInbox(IMailFolder f) => f.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase);

    private static bool IsSelectable(IMailFolder f) => f.Exists && !f.Attributes.HasFlag(FolderAttributes.NoSelect);

    private static RemoteFolder ToRemoteFolder(IMailFolder f)
    {
        // A parent with an empty full name (the namespace root) means the folder is top-level.
        var parent = f.ParentFolder is { FullName.Length: > 0 } p ? p.FullName : null;
        var name = IsInbox(f) ? "Inbox" : f.Name;
        return new RemoteFolder(f.FullName, name, parent, RoleOf(f), IsSelectable(f));
    }

    /// <summary>
    /// The role the server gives the folder through its special-use attributes, if any.
    /// </summary>
    private static FolderRole? RoleOf(IMailFolder f)
    {
        // The first matching attribute wins, so a folder flagged both Sent and Trash gets Sent.
        if (IsInbox(f)) return FolderRole.Inbox;
        if (f.Attributes.HasFlag(FolderAttributes.Drafts)) return FolderRole.Drafts;
        if (f.Attributes.HasFlag(FolderAttributes.Sent)) return FolderRole.Sent;
        if (f.Attributes.HasFlag(FolderAttributes.Archive)) return FolderRole.Archive;
        if (f.Attributes.HasFlag(FolderAttributes.Junk)) return FolderRole.Junk;
        if (f.Attributes.HasFlag(FolderAttributes.Trash)) return FolderRole.Trash;
        if (f.Attributes.HasFlag(FolderAttributes.All)) return FolderRole.AllMail;
        return null;
    }

    /// <summary>
    /// Why a queued change failed. Refused: the server answered NO or BAD about this change, or the folder
    /// can't be used, which a retry won't change. Connection: the connection was lost or unusable. Other:
    /// anything else, dropped only after <see cref="ChangeTries"/> failures in a row (see DropsQueuedChange).
    /// </summary>
    internal enum ChangeFailure { Refused, Connection, Other }

    internal static ChangeFailure Classify(Exception ex) => ex switch
    {
        ImapCommandException or FolderNotFoundException or ArgumentException => ChangeFailure.Refused,
        OperationCanceledException or ServiceNotConnectedException or ServiceNotAuthenticatedException => ChangeFailure.Connection,
        _ when MailConnection.IsUnreachable(ex) => ChangeFailure.Connection,
        _ => ChangeFailure.Other,
    };

    /// <summary>
    /// The role a folder's name usually means, by <see cref="UsualNames"/> (case-insensitively), or null.
    /// </summary>
    internal static FolderRole? RoleByName(string name)
    {
        // The entries in UsualNames must stay lower-case for this match to work.
        var lower = name.ToLowerInvariant();
        foreach (var (role, names) in UsualNames)
        {
            if (names.Contains(lower)) return role;
        }
        return null;
    }

    /// <summary>
    /// Handles each role that no folder has yet. It gives the role to the first selectable folder without a
    /// role whose name is one of that role's usual names. Names are tried in <see cref="UsualNames"/>'s order.
    /// </summary>
    internal static List<RemoteFolder> AssignRoles(IReadOnlyList<RemoteFolder> folders)
    {
        var result = folders.ToList();
        foreach (var (role, names) in UsualNames)
        {
            // A role the server already gave is never moved to another folder by name.
            if (result.Any(f => f.Role == role)) continue;
            // Names, not folders, set the order. With unassigned folders "Sent Mail" and "Sent",
            // "Sent" wins because "sent" comes first, even if "Sent Mail" is listed earlier.
            var index = names.Select(n => result.FindIndex(f => f.Role is null && f.Selectable && f.Name.Equals(n, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(i => i >= 0, -1);
            if (index >= 0) result[index] = result[index] with { Role = role };
        }
        return result;
    }

    /// <summary>
    /// Whether a Trash folder should be created: no folder has the role, and the server isn't Gmail.
    /// </summary>
    internal static bool NeedsTrash(IReadOnlyList<RemoteFolder> folders, bool gmail) =>
        !gmail && !folders.Any(static f => f.Role == FolderRole.Trash);
}
