namespace BrivoTor.Mail.Imap;

/// <summary>
/// Holds every account's first inbox sync until all accounts have arrived — or the wait
/// runs out.
/// </summary>
internal sealed class InboxGate
{
    /// <summary>
    /// How long accounts may be held at the gate. The gate must never block indefinitely:
    /// a dead account must not hold every other account's inbox hostage.
    /// </summary>
    public static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(60);

    private readonly CancellationTokenSource _timeout;
    private int _waitingFor;

    // Completes once every account has arrived or the wait has run out.
    // `maxWait` overrides MaxWait (tests).
    private readonly TaskCompletionSource _open =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public InboxGate(int accounts, TimeSpan? maxWait = null)
    {
        _waitingFor = accounts;
        _timeout = new CancellationTokenSource(maxWait ?? MaxWait);
        // When the wait runs out the gate opens whatever the count; TrySetResult makes a later
        // open by Arrive harmless.
        _timeout.Token.Register(() => _open.TrySetResult());
        // With no accounts nobody will arrive, so open at once rather than waiting out the timer.
        if (accounts <= 0)
        {
            _open.TrySetResult();
        }

        // The timer is no longer needed once the gate is open.
        _open.Task.ContinueWith(_ => _timeout.Dispose(), TaskScheduler.Default);
    }

    public bool IsOpen => _open.Task.IsCompleted;

    public Task Open => _open.Task;

    /// <summary>An account's first pass is done, successful or not.</summary>
    public void Arrive()
    {
        // Extra calls past zero only retry an open that already completed.
        if (Interlocked.Decrement(ref _waitingFor) <= 0)
        {
            _open.TrySetResult();
        }
    }
}
