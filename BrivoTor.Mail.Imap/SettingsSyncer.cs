using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.SettingsSync;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using MessageFlags = MailKit.MessageFlags;

namespace BrivoTor.Mail.Imap;

/// <summary>What the syncer found and did — for the settings page and support.</summary>
public sealed record SettingsSyncStatus(
    DateTimeOffset? LastSync,
    string? Error,
    Exception? Exception,
    IReadOnlyList<string> NewerMachines);

/// <summary>
/// Keeps the synced settings in a folder of the account's own IMAP mailbox and reconciles them
/// with what this machine has.
///
/// It borrows the account's existing session, holds no connection of its own, and stops following the
/// account when told to.
/// </summary>
public sealed class SettingsSyncer : IDisposable
{
    /// <summary>How often the mailbox is checked for changes made elsewhere while this app is running.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(15);

    /// <summary>How long a change may sit before it's written, so a burst of changes is one write.</summary>
    public static readonly TimeSpan WriteDebounce = TimeSpan.FromSeconds(30);

    /// <summary>How old another machine's copy may get before it's removed.</summary>
    public static readonly TimeSpan PruneAfter = TimeSpan.FromDays(180);

    /// <summary>
    /// Together these three say whether anything was appended or expunged since the last check.
    /// </summary>
    private const StatusItems FolderStatus = StatusItems.UidValidity | StatusItems.UidNext | StatusItems.Count;

    private readonly ImapSessions _sessions;
    private readonly IUserDataSync _data;
    private readonly IUserDataChanges _changes;
    private readonly IAccountStore _accounts;
    private readonly IReachability _reachability;
    private readonly TimeProvider _clock;
    private readonly string? _providerDomain;
    private readonly string _machine;
    private readonly string _productName;

    // _lock is never held across an await; _gate serialises checks and writes, so a write coming in
    // mid-check waits its turn.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Lock _lock = new();

    private string? _accountId;
    private CancellationTokenSource? _stop;
    private Timer? _poll;
    private Timer? _write;

    // What was seen last, and what was parsed so far. A folder whose status triple matches needs
    // nothing fetched, so the periodic check is one STATUS.
    private bool _dirty;
    private int _changeCount;                                   // local changes so far, so a write knows whether one came in meanwhile
    private bool _rerun;
    private DateTimeOffset? _lastSync;
    private string? _cacheAccount;
    private (uint UidValidity, uint? UidNext, int Count)? _lastStatus;
    private FolderScan? _lastScan;
    private readonly Dictionary<UniqueId, SyncDocument?> _parsed = [];
    private DateTimeOffset? _lastWritten;

    public SettingsSyncer(
        ImapSessions sessions, IUserDataSync data, IUserDataChanges changes, IAccountStore accounts,
        IReachability reachability, TimeProvider clock, string? providerDomain, string machine, string productName)
    {
        _sessions = sessions;
        _data = data;
        _changes = changes;
        _accounts = accounts;
        _reachability = reachability;
        _clock = clock;
        _providerDomain = providerDomain;
        _machine = machine;
        _productName = productName;

        // Both handlers are removed again in Dispose.
        changes.Changed += OnDataChanged;
        reachability.Changed += OnReachabilityChanged;
    }

    /// <summary>Fires after every check, with what it found or why it failed.</summary>
    public event Action<SettingsSyncStatus>? StatusChanged;

    /// <summary>Fires while a check or a write is going; the settings page shows it.</summary>
    public event Action<bool>? BusyChanged;

    /// <summary>True while an account's mailbox is being followed.</summary>
    public bool IsRunning => _accountId is not null;

    /// <summary>
    /// Follows this account, checking now and then until stopped.
    ///
    /// A no-op when it's already following it.
    /// </summary>
    public void Start(string accountId)
    {
        lock (_lock)
        {
            // Following a different account first stops the old one, its timers and any run's
            // token.
            if (_accountId == accountId) return;
            StopInsideLock();

            _accountId = accountId;
            _stop = new CancellationTokenSource();
            // Dirty from the start, so the first run writes this machine's copy.
            _dirty = true;
            _poll = new Timer(_ => Trigger(force: false, upload: false), null, PollInterval, PollInterval);
            // Starts disarmed. Only a local change arms it.
            _write = new Timer(_ => Trigger(force: false, upload: true), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        // Outside the lock: the first check is forced and always uploads.
        Trigger(force: true, upload: true);
    }

    /// <summary>
    /// Stops following this account. Waits out a check already in flight, so the account's last contact
    /// is over when this returns.
    /// </summary>
    public async Task StopAsync()
    {
        lock (_lock) StopInsideLock();
        // Taking and releasing the gate waits out a run in flight. A run triggered afterwards
        // finds no account and returns.
        await _gate.WaitAsync();
        _gate.Release();
    }

    /// <summary>
    /// Checks now, and writes this machine's settings too.
    ///
    /// For the settings page's button — behind the same reachability and the same gate as every other
    /// check. Throws when the account can't be reached; other failures are reported through
    /// <see cref="StatusChanged"/>.
    /// </summary>
    public async Task SyncNowAsync(CancellationToken ct = default)
    {
        // Read once, so a Stop in the middle cannot turn the id null between the check and its
        // use.
        var id = _accountId;
        if (id is null) return;

        var problem = _reachability.Problem(id);
        if (problem is not null) throw new MailException(problem);

        await _gate.WaitAsync(ct);
        try
        {
            await RunAsync(force: true, upload: true, ct);
        }
        finally
        {
            _gate.Release();
        }

        // A trigger that arrived while this held the gate only set _rerun, so the check is
        // repeated here.
        if (_rerun) Trigger(force: true, upload: true);
    }

    /// <summary>
    /// Writes a pending change of this machine's out right away, e.g. on the way to shutting down.
    ///
    /// A no-op when there's nothing to write, nothing is followed, or a check is already running.
    /// </summary>
    public async Task FlushAsync(CancellationToken ct)
    {
        // Never waits: with a check already running, the flush is skipped.
        if (!_dirty || _accountId is null || !await _gate.WaitAsync(0, ct)) return;
        try
        {
            await RunAsync(force: false, upload: true, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void StopInsideLock()
    {
        // Cancelled before being disposed, so a run in flight sees its linked token cancelled.
        _stop?.Cancel();
        _stop?.Dispose();
        _stop = null;
        _poll?.Dispose();
        _write?.Dispose();
        _poll = _write = null;
        _accountId = null;
    }

    /// <summary>Schedules a delayed write when this machine's settings change.</summary>
    private void OnDataChanged(UserDataChange change)
    {
        // Only local changes schedule a write. Changes from anywhere else are not this machine's
        // to upload.
        if (change.Origin != ChangeOrigin.Local ||
            change.Kinds == UserDataKinds.None)
            return;

        lock (_lock)
        {
            if (_accountId is null) return;
            _dirty = true;
            _changeCount++;
            // Each change restarts the wait. Changes at 0 s and 20 s are written once, at 50 s.
            _write?.Change(WriteDebounce, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Checks again once the followed account can be reached.</summary>
    private void OnReachabilityChanged()
    {
        var id = _accountId;
        if (id is not null && _reachability.IsReachable(id))
            Trigger(force: false, upload: false);
    }

    private void Trigger(bool force, bool upload) => _ = RunGuardedAsync(force, upload);

    /// <summary>
    /// Runs a check, queueing one more if something asked for a check while it was going.
    /// </summary>
    private async Task RunGuardedAsync(bool force, bool upload)
    {
        // A busy gate means a check is running. It is asked to go again instead of a second one
        // waiting.
        if (!await _gate.WaitAsync(0))
        {
            _rerun = true;
            return;
        }

        try
        {
            do
            {
                _rerun = false;
                await RunAsync(force, upload, CancellationToken.None);
                force = upload = true;                  // whatever asked for the re-run was a write or "please"
            } while (_rerun && _accountId is not null);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task RunAsync(bool force, bool upload, CancellationToken ct)
    {
        CancellationToken token;
        string accountId;

        lock (_lock)
        {
            // Stopped between the trigger and this run.
            if (_accountId is null || _stop is null) return;
            accountId = _accountId;
            token = _stop.Token;
        }

        // Either Stop or the caller's token ends the run.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, ct);
        token = linked.Token;

        if (_cacheAccount != accountId)                 // a different mailbox, a different cache
        {
            _parsed.Clear();
            _lastStatus = null;
            _lastScan = null;
            _cacheAccount = accountId;
        }

        BusyChanged?.Invoke(true);
        try
        {
            var problem = _reachability.Problem(accountId);
            // An unreachable account is reported without opening a connection.
            if (problem is not null) { Report(problem, null); return; }

            var account = _sessions.Account(accountId);
            var map = new AccountKeyMap(_accounts.GetAll(), _providerDomain);

            var (scan, documents) = await _sessions.WithClientAsync(accountId,
                client => ReadAsync(client, force, token), token);

            var now = _clock.GetUtcNow();
            var local = _data.Export(_machine, now);
            var merge = SyncMerge.Merge(local, documents
                .Select(d => SyncDocumentCheck.Orderable(SyncTranslation.ToLocal(d, map), now))
                .ToList());

            if (_data.Import(merge.ToApply) != 0) _dirty = true;      // applying changed something here — write the merged result too

            // A write is also needed when this machine has no copy in the folder, or has old
            // copies of its own or copies to prune.
            var write = upload || _dirty || scan.OwnKeep is null || scan.OwnStale.Count > 0 || scan.Prune.Count > 0;
            if (write)
            {
                var written = _clock.GetUtcNow();
                int changeCount;
                // Taken before exporting, so a change made during the upload keeps _dirty set for
                // the next write.
                lock (_lock) changeCount = _changeCount;
                var wire = SyncTranslation.ToWire(_data.Export(_machine, written), map);
                var message = SyncMessage.Build(_productName, account.EmailAddress, wire);

                await _sessions.WithClientAsync(accountId,
                    client => WriteAsync(client, message, scan, token), token);

                // Lets the next read skip fetching the copy this machine just wrote.
                _lastWritten = written;
                lock (_lock) if (_changeCount == changeCount) _dirty = false;   // a change made during the upload is still owed
            }

            _lastSync = _clock.GetUtcNow();
            Report(null, null, merge.NewerMachines);
        }
        catch (OperationCanceledException) { }
        catch (MailException e) { Report(e.Message, null); }                    // already a friendly sentence
        catch (Exception e) { Report(e.Message, e); }
        finally { BusyChanged?.Invoke(false); }
    }

    /// <summary>Reads the headers of the whole folder, sorts them into a scan, and fetches the bodies of
    /// the copies not parsed yet.</summary>
    private async Task<(FolderScan Scan, List<SyncDocument> Documents)> ReadAsync(
        ImapClient client, bool force, CancellationToken ct)
    {
        var folder = await FolderAsync(client, ct);
        // A pooled connection may still have it selected from the last check, and STATUS then answers that stale view.
        if (folder.IsOpen) await folder.CloseAsync(expunge: false, ct);
        // STATUS fills UIDVALIDITY, UIDNEXT and the message count without selecting the folder.
        await folder.StatusAsync(FolderStatus, ct);

        var status = (folder.UidValidity, folder.UidNext?.Id, folder.Count);

        // The whole check, for the periodic one: nothing was appended and nothing was expunged, so this
        // folder says exactly what it said before, and there's nothing to fetch.
        if (!force && _lastStatus is var last && last is not null && last.Value == status && _lastScan is not null)
            return (_lastScan, Documents(_lastScan));

        if (_lastStatus is { } previous && previous.UidValidity != folder.UidValidity)
            _parsed.Clear();                                    // renumbered: none of the old UIDs mean these messages

        // The same check reopens it read-write when a pooled connection left it selected
        // read-only.
        if (!folder.IsOpen || folder.Access != FolderAccess.ReadWrite)
            await folder.OpenAsync(FolderAccess.ReadWrite, ct);

        // An empty folder is not fetched at all.
        var headers = folder.Count == 0
            ? (IList<IMessageSummary>)[]
            : await folder.FetchAsync(0, -1, new FetchRequest(
                MessageSummaryItems.UniqueId | MessageSummaryItems.Size)
            {
                Headers = new HeaderSet(SyncMessage.Headers),
            }, ct);

        // These are classified from their headers but their bodies are never downloaded.
        var tooBig = headers.Where(h => h.Size > SyncMessage.MaxMessageBytes).Select(h => h.UniqueId).ToHashSet();

        async Task<SyncDocument?> FetchDocument(UniqueId uid)
        {
            if (tooBig.Contains(uid)) return null;              // too big — not worth the bandwidth
            return SyncMessage.ReadDocument(await folder.GetMessageAsync(uid, ct));
        }

        var scan = SyncFolderScan.Classify(
            headers.Select(h => new ScanEntry(h.UniqueId, h.Headers is { } header ? SyncMessage.ReadEnvelope(header) : null)),
            _data.DeviceId, _clock.GetUtcNow(), SyncDocument.CurrentFormat, PruneAfter);

        foreach (var uid in _parsed.Keys.Where(uid => headers.All(h => h.UniqueId != uid)).ToList())
            _parsed.Remove(uid);                                // renumbered or expunged

        // Null results are cached too, so a copy that is too big or unreadable is not fetched
        // again on every check.
        foreach (var (uid, _) in scan.Remote)                   // remote copies are immutable, so never re-read
            if (!_parsed.ContainsKey(uid)) _parsed[uid] = await FetchDocument(uid);

        // This machine's own copy is read unless it is the one this machine last wrote.
        if (scan.OwnKeep is var (ownUid, env)
            && env.Format <= SyncDocument.CurrentFormat
            && env.Written != _lastWritten
            && !_parsed.ContainsKey(ownUid))
            _parsed[ownUid] = await FetchDocument(ownUid);

        _lastStatus = status;
        _lastScan = scan;
        return (scan, Documents(scan));
    }

    /// <summary>Remote copies first, then this machine's own — those that could be parsed.</summary>
    private List<SyncDocument> Documents(FolderScan scan) =>
        scan.Remote.Select(r => r.Uid).Concat(scan.OwnKeep is { } own ? [own.Uid] : [])
            .Select(uid => _parsed.GetValueOrDefault(uid))
            .OfType<SyncDocument>().ToList();

    /// <summary>Appends this machine's copy, then removes the one it replaces and any it supersedes — in
    /// that order, so there is never a moment with nothing in the folder.</summary>
    private async Task<bool> WriteAsync(ImapClient client, MimeMessage message, FolderScan scan, CancellationToken ct)
    {
        var folder = await FolderAsync(client, ct);

        if (!folder.IsOpen || folder.Access != FolderAccess.ReadWrite)
            await folder.OpenAsync(FolderAccess.ReadWrite, ct);

        // The new copy goes in first. The old ones are removed only after it is there.
        await folder.AppendAsync(new AppendRequest(message, MessageFlags.Seen), ct);

        var stale = scan.OwnStale.Concat(scan.Prune).ToList();
        // This machine's previous copy is removed along with the rest.
        if (scan.OwnKeep is var (uploadedUid, _)) stale.Add(uploadedUid);
        // Only while UIDVALIDITY is unchanged since the scan. Otherwise the stored UIDs may name
        // other messages.
        if (stale.Count > 0 && _lastStatus is { } previous && previous.UidValidity == folder.UidValidity)
        {
            await folder.AddFlagsAsync(stale, MessageFlags.Deleted, silent: true, ct);
            await folder.ExpungeAsync(stale, ct);
        }

        // The next check cannot take the short cut and reads the folder again.
        _lastStatus = null;                                     // the UID next just moved, by this machine
        _lastScan = null;
        return true;
    }

    /// <summary>
    /// The folder this app files settings in — created the first time it's needed.
    /// </summary>
    private static async Task<IMailFolder> FolderAsync(ImapClient client, CancellationToken ct)
    {
        // The folder is looked up by exact name directly under the first personal namespace.
        var root = client.GetFolder(client.PersonalNamespaces[0]);
        var folder = (await root.GetSubfoldersAsync(subscribedOnly: false, ct))
            .FirstOrDefault(f => f.Name == "BrivoTor Mail Sync");

        // A create that returns no folder fails with a readable message.
        return folder ?? await root.CreateAsync("BrivoTor Mail Sync", isMessageFolder: true, ct)
            ?? throw new MailException("The \"BrivoTor Mail Sync\" folder couldn't be created.");
    }

    private void Report(string? error, Exception? exception, IReadOnlyList<string>? newerMachines = null)
        => StatusChanged?.Invoke(new SettingsSyncStatus(_lastSync, error, exception, newerMachines ?? []));

    public void Dispose()
    {
        _changes.Changed -= OnDataChanged;
        _reachability.Changed -= OnReachabilityChanged;
        lock (_lock) StopInsideLock();
        // Disposed only when no check holds it.
        if (_gate.Wait(0)) _gate.Dispose();                     // a check still running releases it when it ends
    }
}
