namespace BrivoTor.Mail.Imap;

/// <summary>
/// Runs at most one <paramref name="start"/> per key at a time; concurrent callers with a
/// live start of their own *await it* instead of starting their own.
///
/// Cancelling a waiter cancels only that waiter — never the shared start, which other
/// callers still depend on. A waiter whose shared start was cancelled by another caller's
/// token retries rather than inheriting a cancellation that wasn't its own.
/// </summary>
internal sealed class InFlight<TKey, T> where TKey : notnull
{
    public async Task<T> GetAsync(
        TKey key, Func<CancellationToken, Task<T>> start, CancellationToken ct)
    {
        // Loops only when a shared start we awaited was cancelled by another caller; we then look
        // again and may become the owner.
        while (true)
        {
            TaskCompletionSource<T>? mine = null;
            Task<T> running;
            lock (_running)
            {
                if (!_running.TryGetValue(key, out running!))
                {
                    // Asynchronous continuations keep waiters from running inline inside the
                    // owner's SetResult or SetException call.
                    mine = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _running[key] = running = mine.Task;
                }
            }

            if (mine is null)
            {
                try
                {
                    return await running.WaitAsync(ct);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    continue; // someone else's start was cancelled; run our own
                }
            }

            try
            {
                var value = await start(ct);
                // Remove the entry before completing, so a caller arriving afterwards starts a
                // fresh run instead of reusing this result.
                Forget(key);
                mine.SetResult(value);
                return value;
            }
            catch (Exception ex)
            {
                Forget(key);
                mine.SetException(ex);
                _ = mine.Task.Exception; // observe: may have no waiters
                throw;
            }
        }
    }

    private void Forget(TKey key) { lock (_running) _running.Remove(key); }

    private readonly Dictionary<TKey, Task<T>> _running = new();
}
