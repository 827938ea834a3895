using System.Collections.Concurrent;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;
using MailKit;
using MailKit.Net.Imap;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// Keeps IMAP connections per account between calls, so consecutive requests reuse a
/// logged-in connection instead of dialing again.
///
/// A lent connection serves one caller at a time, and a session lends out at most
/// <see cref="MaxConnections"/> at once. The caller selects whichever folder it needs,
/// and on any fault the connection is thrown away rather than reused mid-conversation.
/// </summary>
public sealed class ImapSessions : IAsyncDisposable
{
    /// <summary>How long parked connections may stay unused before they are logged out.</summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(2);

    /// <summary>Connections one account may hold open at once.</summary>
    private const int MaxConnections = 3;

    /// <summary>A session is just parked connections and the slots.</summary>
    private sealed class Session
    {
        /// <summary>Parked connections, the most recently returned first.</summary>
        private readonly Stack<ImapClient> _idle = new();

        // Counts *connections*, not command locks — the thing that's actually scarce.
        private readonly SemaphoreSlim _slots = new(MaxConnections, MaxConnections);

        /// <summary>
        /// Reuse a parked, still-connected client, or dial afresh. Does not select a folder:
        /// the caller does.
        /// </summary>
        public async Task<ImapClient> BorrowAsync(
            Account account, ICredentialStore credentials, CancellationToken ct)
        {
            // Taken before the try: if this wait is cancelled, no slot was taken, so the catch
            // below must not release one.
            await _slots.WaitAsync(ct);
            try
            {
                lock (_idle)
                {
                    // Parked clients that dropped or lost their login are disposed and the next
                    // one is tried. An empty stack falls through to a fresh dial.
                    while (_idle.TryPop(out var parked))
                    {
                        if (parked is not null && parked.IsConnected && parked.IsAuthenticated)
                        {
                            return parked;
                        }
                        parked?.Dispose();
                    }
                }

                // The password is read only when dialing, never for a reused client. A missing one
                // throws inside the try, so the slot is still given back.
                var password = credentials.GetPassword(account.Id, CredentialKind.Imap)
                    ?? throw new MailException("No password is saved for this account.", null);
                return await MailConnection.ConnectAsync(
                    new ImapClient(), account.Imap, account.Username, password, ct);
            }
            catch
            {
                // Every successful borrow holds its slot until Return, so lent plus dialing
                // connections never exceed MaxConnections.
                _slots.Release(); // only when the borrow itself fails; otherwise Return gives it back
                throw;
            }
        }

        /// <summary>Parks a still-connected client for reuse or disposes it, and restarts the idle timer.</summary>
        public void Return(ImapClient client, bool keep)
        {
            lock (_idle)
            {
                if (keep && client.IsConnected)
                {
                    _idle.Push(client);
                }
                else
                {
                    client.Dispose();
                }

                // A single timer per session, restarted by every return, so parked clients go
                // IdleTimeout after the latest return. Returns at 0:00 and 1:30 mean a close at
                // 3:30, and that close takes every parked client.
                _idleTimer?.Dispose();
                _idleTimer = new Timer(
                    _ => _ = CloseIdleAsync(),
                    null, IdleTimeout, Timeout.InfiniteTimeSpan);
            }
            // Released outside the lock, exactly once per successful BorrowAsync.
            _slots.Release();
        }

        private Timer? _idleTimer;

        /// <summary>
        /// Let quiet connections go. LOGOUT is best-effort: a half-dead socket is the reason
        /// we are here, and the server will notice the drop regardless.
        /// </summary>
        public async Task CloseIdleAsync()
        {
            ImapClient[] parked;
            // The stack is emptied under the lock, but LOGOUT runs outside it, so borrows and
            // returns don't wait on the network. Clients that are lent out are not in the stack
            // and are left alone.
            lock (_idle)
            {
                parked = _idle.ToArray();
                _idle.Clear();
            }
            foreach (var client in parked)
            {
                try { await client.DisconnectAsync(true); }
                catch (Exception) { /* gone already — that is the reason we are here */ }
                client.Dispose();
            }
        }
    }

    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    public ImapSessions(
        IAccountStore accounts, ICredentialStore credentials,
        IReachability reachability, ISyncEngine sync)
    {
        _accounts = accounts;
        _credentials = credentials;
        _reachability = reachability;
        _sync = sync;
    }

    /// <summary>The account with the given id, or a failure if it has been removed.</summary>
    public Account Account(string accountId) =>
        _accounts.GetAll().FirstOrDefault(a => a.Id == accountId)
        ?? throw new MailException("This account has been removed.", null);

    /// <summary>
    /// As `WithClientAsync`, but with the folder at <paramref name="folderPath"/> opened with
    /// at least the requested access.
    /// </summary>
    public Task<T> WithFolderAsync<T>(
        string accountId, string folderPath, FolderAccess access,
        Func<IMailFolder, Task<T>> action, CancellationToken ct) =>
        WithClientAsync(accountId, async client =>
        {
            var folder = await client.GetFolderAsync(folderPath, ct);
            // FolderAccess ranks ReadWrite above ReadOnly, so a folder already open read-write
            // also serves a read-only request without reopening.
            if (!folder.IsOpen || folder.Access < access)
            {
                await folder.OpenAsync(access, ct);
            }
            return await action(folder);
        }, ct);

    public async Task<T> WithClientAsync<T>(
        string accountId, Func<ImapClient, Task<T>> action, CancellationToken ct)
    {
        var account = Account(accountId);
        var unreachable = _reachability.Problem(account.Id);
        // An unreachable account fails before a slot is taken or a socket dialed.
        if (unreachable is not null)
        {
            _sync.Retry(account.Id); // ask the sync engine to try again
            throw new MailException(unreachable, null);
        }

        // Concurrent first calls may each build a Session, but GetOrAdd keeps only one.
        var session = _sessions.GetOrAdd(account.Id, static _ => new Session());
        ImapClient? client = null;

        var keep = false;
        try
        {
            client = await session.BorrowAsync(account, _credentials, ct);
            var result = await action(client);
            // Set only once the action has finished, so a cancelled or failed command leaves the
            // client disposed, not parked mid-conversation.
            keep = true;
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not MailException)
        {
            // Cancellation and MailException pass through as they are. Any other fault is reworded
            // using the account's IMAP settings.
            throw new MailException(MailConnection.Describe(ex, account.Imap), ex);
        }
        finally
        {
            // Healthy clients are parked for reuse, faulted ones disposed.
            if (client is not null) session.Return(client, keep);
        }
    }

    private readonly IAccountStore _accounts;
    private readonly ICredentialStore _credentials;
    private readonly IReachability _reachability;
    private readonly ISyncEngine _sync;

    public async ValueTask DisposeAsync()
    {
        // Only parked connections are closed here. Ones lent out at this moment are handled when
        // they come back.
        foreach (var session in _sessions.Values)
        {
            await session.CloseIdleAsync();
        }
    }
}
