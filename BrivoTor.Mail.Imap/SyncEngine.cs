using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;
using System.Net.NetworkInformation;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// Keeps a local copy of every account on this machine. One task per account, running for as
/// long as the app runs.
/// </summary>
public sealed class SyncEngine : ISyncEngine, IAsyncDisposable
{
    private readonly IAccountStore _accounts;
    private readonly ICredentialStore _credentials;
    private readonly ISyncCache _cache;
    private readonly Reachability _reachability;

    public SyncEngine(IAccountStore accounts, ICredentialStore credentials, ISyncCache cache, Reachability reachability)
    {
        _accounts = accounts;
        _credentials = credentials;
        _cache = cache;
        _reachability = reachability;

        // Once, however many syncers: the network coming back is every account's cue.
        reachability.SetNetwork(NetworkInterface.GetIsNetworkAvailable());
        // This reads _syncers when the network returns, so it reaches the syncers of the latest
        // restart, not those that existed when it was subscribed.
        NetworkChange.NetworkAvailabilityChanged += (_, e) =>
        {
            _reachability.SetNetwork(e.IsAvailable);
            if (e.IsAvailable)
                foreach (var syncer in _syncers.Values) syncer.Retry();
        };
    }

    // ---- events the UI listens to --------------------------------------------------------

    public event Action? FoldersChanged;
    public event Action<long>? MessagesChanged;
    public event Action<string, AccountProblem?>? AccountStatusChanged;
    public event Action<string, string?>? ActivityChanged;
    public event Action<string, MailboxQuota?>? QuotaChanged;
    public event Action<string, IReadOnlyList<NewMessage>>? InboxMailArrived;
    public event Action<ChangeOutcome>? ChangeFinished;

    // ---- lifecycle -----------------------------------------------------------------------

    private CancellationTokenSource _stop = new();
    private Task _running = Task.CompletedTask;
    private IReadOnlyDictionary<string, AccountSyncer> _syncers = new Dictionary<string, AccountSyncer>();

    /// <summary>
    /// Call this after accounts are added, removed, or edited.
    /// </summary>
    public async Task RestartAsync()
    {
        await StopAsync();
        _reachability.Clear(); // fresh slates for the freshly-started workers

        var all = _accounts.GetAll();

        // Prune BEFORE the syncers exist: with none of them running, nothing can be syncing
        // an account while it is removed.
        await Task.Run(() => _cache.RemoveAccountsExcept(all.Select(a => a.Id).ToList()));

        // Each callback looks up the event when it fires, so handlers subscribed after this
        // restart still hear it.
        var callbacks = new SyncCallbacks(
            FoldersChanged: () => FoldersChanged?.Invoke(),
            MessagesChanged: id => MessagesChanged?.Invoke(id),
            StatusChanged: (id, problem) => AccountStatusChanged?.Invoke(id, problem),
            Activity: (id, activity) => ActivityChanged?.Invoke(id, activity),
            Reachable: (id, problem) => _reachability.Report(id, problem),
            Quota: (id, quota) => QuotaChanged?.Invoke(id, quota),
            NewMail: (id, ids) => InboxMailArrived?.Invoke(id, ids),
            ChangeFinished: outcome => ChangeFinished?.Invoke(outcome));

        // Disposed only after StopAsync has waited out every syncer, so no running worker still
        // holds this token.
        _stop.Dispose();
        _stop = new CancellationTokenSource();

        // One gate for the lot, shared by every account's syncer.
        var inboxGate = new InboxGate(all.Count);

        // ToDictionary throws on two accounts with the same Id, and then no syncer is started.
        _syncers = all.ToDictionary(a => a.Id, a => new AccountSyncer(a, _credentials, _cache, callbacks, inboxGate));
        var token = _stop.Token;
        // One Task.Run per syncer, so one syncer's synchronous start does not hold up the rest. If
        // any syncer faults, the next StopAsync rethrows that exception when it awaits this.
        _running = Task.WhenAll(_syncers.Values.Select(s => Task.Run(() => s.RunAsync(token))));

        // Announced even with no accounts, so the folder list is rebuilt from the new set.
        FoldersChanged?.Invoke();
    }

    /// <summary>
    /// Forget an account's downloaded mail and start fetching it again.
    /// </summary>
    public async Task ClearCacheAsync(string accountId)
    {
        // Stopped first, so no syncer writes into the account while its cache is cleared.
        // RestartAsync stops again, which finds the source already cancelled and _running already
        // done.
        await StopAsync();
        var cleared = await Task.Run(() => _cache.ClearAccount(accountId));
        await RestartAsync();

        // The folders did not change, but the mail in them did -- tell whatever is open.
        foreach (var folder in cleared) MessagesChanged?.Invoke(folder);
    }

    /// <summary>
    /// Stop all syncers and wait for them to finish.
    /// </summary>
    private async Task StopAsync()
    {
        await _stop.CancelAsync();
        // Returns only once every syncer has seen the token and exited. Before the first
        // RestartAsync this is a completed task.
        await _running;
    }

    // ---- control the UI asks for ---------------------------------------------------------

    public void RequestSync(MailFolder folder)
    {
        // An account with no syncer, because it was removed or nothing has been started yet, is
        // ignored.
        if (_syncers.TryGetValue(folder.AccountId, out var syncer))
            syncer.Request(folder.Path);
    }

    /// <summary>
    /// Look for new folders on this account, now, instead of at the next top-up.
    /// </summary>
    public void RefreshFolders(string accountId)
    {
        if (_syncers.TryGetValue(accountId, out var syncer))
            syncer.RequestFolderList();
    }

    /// <summary>
    /// "Try now": skip the backoff and go again.
    /// </summary>
    public void Retry(string accountId)
    {
        if (_syncers.TryGetValue(accountId, out var syncer))
            syncer.Retry();
    }

    // ---- teardown ------------------------------------------------------------------------

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _stop.Dispose();
    }
}
