using System.Collections.Concurrent;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// Whether each account can reach its servers: the machine's network, and a problem reported per account.
/// </summary>
public sealed class Reachability : IReachability
{
    /// <summary>The problem every account has while the machine has no network.</summary>
    public const string NoNetwork = "You're offline: no network connection. Try again when you're connected.";

    private readonly ConcurrentDictionary<string, string> _problems = new();
    /// <summary>
    /// Volatile because the flag is read and written across threads without a lock.
    /// </summary>
    private volatile bool _network = true;

    public event Action? Changed;

    public bool IsReachable(string accountId) => _network && !_problems.ContainsKey(accountId);

    // When there is no network, every account's problem is the network's, whatever it last recorded.
    public string? Problem(string accountId) => _network ? _problems.GetValueOrDefault(accountId) : NoNetwork;

    /// <summary>
    /// A null problem clears the account's entry. Changed fires only when an entry is removed or
    /// its text differs.
    /// </summary>
    public void Report(string accountId, string? problem)
    {
        // Only a change is news.
        bool changed = problem == null ? _problems.TryRemove(accountId, out _) : _problems.GetValueOrDefault(accountId) != problem;
        if (problem != null) _problems[accountId] = problem;
        if (changed) Changed?.Invoke();
    }

    public void SetNetwork(bool available)
    {
        // Setting the same state again raises no event.
        if (_network == available) return;
        _network = available;
        Changed?.Invoke();
    }

    /// <summary>Forgets every account's problem.</summary>
    public void Clear()
    {
        // Only reported problems are dropped; the network flag stays as it is.
        if (_problems.IsEmpty) return;
        _problems.Clear();
        Changed?.Invoke();
    }
}
