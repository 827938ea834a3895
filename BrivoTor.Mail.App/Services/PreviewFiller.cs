using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Computes list previews for messages the cache doesn't have one for yet, in the background, a
/// batch at a time, and hands them back to the window to put in place.
/// </summary>
public sealed class PreviewFiller
{
    private readonly IMessageReader _reader;
    private readonly HashSet<long> _tried = [];

    /// <summary>What's waiting to be fetched, if anything - a batch at a time, like the rest.</summary>
    private IReadOnlyList<MessageSummary>? _waiting;
    private bool _running;

    public PreviewFiller(IMessageReader reader)
    {
        _reader = reader;
    }

    /// <summary>
    /// Each batch of previews found - to be put in place either way, since a run can have been
    /// superseded (a newer batch arrived to start a new one) while its own fetch was still in flight.
    /// </summary>
    public event Action<IReadOnlyDictionary<long, string>>? Filled;

    public void Request(IEnumerable<MessageSummary> messages)
    {
        var waiting = messages.Where(m => m.Preview is null && !_tried.Contains(m.Id)).ToList();
        // The newest request replaces any batch still waiting rather than adding to it; replaced
        // messages aren't marked tried, so a later request can pick them up.
        _waiting = waiting.Count > 0 ? waiting : null;
        if (_waiting is not null && !_running)
        {
            Tasks.LogFaults(RunAsync(), "Filling preview text failed");
        }
    }

    private async Task RunAsync()
    {
        _running = true;
        try
        {
            while (_waiting is { } batch)
            {
                // Cleared before the await, so a Request made during the fetch leaves a new batch
                // for the next pass of this loop.
                _waiting = null;
                // Marked before the fetch, so a batch that fails isn't asked for again.
                _tried.UnionWith(batch.Select(m => m.Id));
                try
                {
                    var found = await _reader.FetchPreviewsAsync(batch, CancellationToken.None);
                    if (found.Count > 0)
                    {
                        Filled?.Invoke(found);
                    }
                }
                catch (Exception exception) when (exception is MailException or IOException)
                {
                    // This batch's previews are lost, not the rest of the list's.
                }
            }
        }
        finally
        {
            _running = false;
        }
    }
}
