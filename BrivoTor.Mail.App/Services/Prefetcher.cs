using System.Windows;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Downloads messages in advance, one at a time, so that they're already there when read.
/// </summary>
public sealed class Prefetcher
{
    /// <summary>
    /// Messages bigger than this aren't worth fetching just to be ready a few seconds sooner:
    /// they're the ones that take the longest to download.
    /// </summary>
    private const long MaxSize = 1_000_000;

    private const int MaxUrgent = 10;

    private readonly IMessageReader _reader;
    private readonly ISyncEngine _sync;
    private readonly IMailCache _cache;

    /// <summary>
    /// What to fetch first: a selected message and its neighbours. A stack rather than a queue, so
    /// that what's selected *now* is fetched before what was selected a moment ago.
    /// </summary>
    private readonly LinkedList<MessageSummary> _urgent = new();

    /// <summary>What arrived in an inbox - it's small, and always of interest.</summary>
    private readonly Queue<MessageSummary> _arrivals = new();

    /// <summary>Everything already fetched or tried, so that one failure isn't retried for ever.</summary>
    private readonly HashSet<long> _tried = [];

    private bool _running;

    public Prefetcher(IMessageReader reader, ISyncEngine sync, IMailCache cache)
    {
        _reader = reader;
        _sync = sync;
        _cache = cache;
    }

    /// <summary>
    /// Watches for new mail arriving in an inbox, to fetch it too.
    /// </summary>
    public void Start()
    {
        // Posts to the dispatcher so that Arrived runs on the UI thread whatever thread raises the
        // event; the lists, set and flag here have no locking.
        _sync.InboxMailArrived += (accountId, messages) => Application.Current.Dispatcher.BeginInvoke(() => Arrived(accountId, messages));
    }

    /// <summary>
    /// Asks first for what a selection or a move landed on - a download the user's waiting on.
    /// </summary>
    public void Request(IEnumerable<MessageSummary> messages)
    {
        // Walking backwards and pushing each to the front leaves the list in its given order at
        // the top: [a, b, c] ends up as a, b, c, then older entries.
        foreach (var message in messages.Reverse())
        {
            if (!Wanted(message))
            {
                continue;
            }

            // A message asked for again is moved to the front rather than held twice.
            var existing = _urgent.FirstOrDefault(m => m.Id == message.Id);
            if (existing is not null)
            {
                _urgent.Remove(existing);
            }
            _urgent.AddFirst(message);
        }

        // Drops from the back, i.e. the oldest requests: past ten, they're no longer what the user
        // is looking at.
        while (_urgent.Count > MaxUrgent)
        {
            _urgent.RemoveLast();
        }

        Run();
    }

    private void Arrived(string accountId, IReadOnlyList<NewMessage> messages)
    {
        var inbox = _cache.GetFolders().FirstOrDefault(f => f.AccountId == accountId && f.Role == FolderRole.Inbox);
        if (inbox is null)
        {
            return;
        }

        foreach (var summary in _cache.GetByUids(inbox.Id, messages.Select(m => m.Uid).ToList()))
        {
            if (Wanted(summary))
            {
                _arrivals.Enqueue(summary);
            }
        }

        Run();
    }

    /// <summary>A message is fetched only if it's small and hasn't been asked for already.</summary>
    private bool Wanted(MessageSummary message)
    {
        return message.Size <= MaxSize && !_tried.Contains(message.Id);
    }

    /// <summary>Starts the drain if it isn't already running; it picks up whatever was queued since.</summary>
    private void Run()
    {
        if (!_running)
        {
            // RunAsync sets _running before its first await, so a second call arriving before the
            // drain yields doesn't start another one.
            Tasks.LogFaults(RunAsync(), "Prefetching failed");
        }
    }

    private MessageSummary? Next()
    {
        if (_urgent.First is { } first)
        {
            _urgent.RemoveFirst();
            return first.Value;
        }
        // An arrival can have been fetched as urgent since it was queued, so those are skipped.
        while (_arrivals.TryDequeue(out var arrival))
        {
            if (!_tried.Contains(arrival.Id))
            {
                return arrival;
            }
        }
        return null;
    }

    /// <summary>
    /// Fetches until there's nothing left, a message at a time: a selection can get in between
    /// them - which then reorders what's next.
    /// </summary>
    private async Task RunAsync()
    {
        _running = true;
        try
        {
            while (Next() is { } message)
            {
                // Marked before the download, so a failure isn't retried and a request made during
                // the await doesn't queue it again.
                _tried.Add(message.Id);
                try
                {
                    await _reader.PrefetchAsync(message, CancellationToken.None);
                }
                catch (Exception exception) when (exception is MailException or IOException)
                {
                    // This one's lost, not the batch: one unreadable message doesn't hold up the rest.
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    Log.Error("Prefetching a message failed", exception);
                }
            }
        }
        finally
        {
            // Reset even when the drain ends by an exception, or Run would never start another.
            _running = false;
        }
    }
}
