using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;
using MimeKit;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// Keeps what was written offline. Sends the outbox when reachability says the account is—at start, when a network or a
/// port comes back, and every couple of minutes after a failure—and saves drafts once their account is logged in again.
/// </summary>
public sealed class OutboxSender : IOutboxSender, IDisposable
{
    /// <summary>
    /// Time to the timer's first tick and between ticks. The run at start is separate.
    /// </summary>
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(2);

    private ILocalMail _localMail;
    private IReachability _reachability;
    private MailSender _sender;
    private ImapSessions _sessions;
    private readonly SemaphoreSlim _running = new(1, 1);

    // How long disposing waits for a run in progress; a row it does not finish stays queued for the next start.
    private static readonly TimeSpan ExitGrace = TimeSpan.FromSeconds(5);

    private ISyncEngine _sync;
    private Timer? _timer;
    private Action? _onReachability;

    /// <summary>A queued message was not accepted for sending; the row keeps it with the error.</summary>
    public event Action<string, string>? Refused;
    /// <summary>A batch could not be tried at all—usually a row's MIME file gone missing. The caller's log.</summary>
    public event Action<Exception>? Failed;
    /// <summary>A round of sending is starting—or has finished, when the text is null—so the account's pane can say what is
    /// moving offline mail.</summary>
    public event Action<string, string?>? ActivityChanged;

    public OutboxSender(ILocalMail localMail, IReachability reachability, MailSender sender, ImapSessions sessions, ISyncEngine sync)
    {
        _localMail = localMail;
        _reachability = reachability;
        _sender = sender;
        _sessions = sessions;
        _sync = sync;
    }

    public void Start()
    {
        // A reachability change retries refused rows too. The timer only retries rows that never
        // failed, plus filing rows.
        _onReachability = () => _ = FlushAsync(refusedToo: true);
        _reachability.Changed += _onReachability;
        _timer = new Timer(_ => _ = FlushAsync(refusedToo: false), null, RetryInterval, RetryInterval);
        _ = FlushAsync(refusedToo: true);
    }

    /// <summary>Sends an account's queued mail now, without waiting for its reachability or its turn to repeat.</summary>
    public void Send(string accountId) => _ = FlushAsync(refusedToo: false, only: accountId, wait: true);

    /// <summary>
    /// A send the writer is watching: throws when the account cannot be reached, and otherwise sends the account's whole
    /// queue, rows that failed before included, after any run already in progress.
    /// </summary>
    /// <param name="ct">Ends the wait for a run already in progress.</param>
    public Task SendNowAsync(string accountId, CancellationToken ct)
    {
        // A send-now with no network would wait out a socket timeout behind a row that cannot be sent.
        if (_reachability.Problem(accountId) is { } problem)
        {
            // Sync is asked to retry the account before the send-now fails, so the account can
            // come back without another attempt from the writer.
            _sync.Retry(accountId);
            throw new MailException(problem, null);
        }

        return FlushAsync(refusedToo: true, only: accountId, wait: true, ct);
    }

    public void Dispose()
    {
        _reachability.Changed -= _onReachability;
        _timer?.Dispose();
        // Waits at most ExitGrace for a run in progress. Once this takes the semaphore, a
        // non-waiting run started later returns without sending.
        _running.Wait(ExitGrace);
    }

    /// <summary>
    /// A row that failed before is tried again only when refused rows are included; a filing row, whose message already
    /// went out, is tried every time.
    /// </summary>
    internal static bool TriedNow(LocalMailKind kind, string? lastError, bool refusedToo) =>
        refusedToo || lastError == null || kind == LocalMailKind.Sent;

    /// <summary>
    /// Without wait, a run already in progress makes this one return at once. With wait, it queues
    /// behind that run.
    /// </summary>
    private async Task FlushAsync(bool refusedToo, string? only = null, bool wait = false, CancellationToken ct = default)
    {
        if (wait) await _running.WaitAsync(ct);
        else if (!await _running.WaitAsync(0, ct)) return;
        try
        {
            // Sorted oldest first across all three kinds. GroupBy keeps that order inside each
            // account, so rows go out in the order they were written.
            var batch = _localMail.List(LocalMailKind.Outbox)
                .Concat(_localMail.List(LocalMailKind.Draft))
                .Concat(_localMail.List(LocalMailKind.Sent))
                .Where(r => (only == null || r.AccountId == only) && TriedNow(r.Kind, r.LastError, refusedToo))
                .OrderBy(r => r.Created)
                .ToList();

            foreach (var group in batch.GroupBy(r => r.AccountId))
            {
                // Rows of an unreachable account stay queued for the next run.
                if (_reachability.IsReachable(group.Key))
                    await FlushAccountAsync(group.Key, group.ToList(), ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Everything that could fail is per-message (and per-account), but a row's MIME file going away—moved, edited,
            // disk trouble—fails this read. Reported, and retried with the next run.
            Failed?.Invoke(ex);
        }
        finally { _running.Release(); }
    }

    private async Task FlushAccountAsync(string accountId, IReadOnlyList<LocalMessage> rows, CancellationToken ct)
    {
        // Counted when the run starts: a row may leave the list mid-run, and the pane then shows the last count
        // until the run's own end clears it.
        var unsent = rows.Count(r => r.Kind == LocalMailKind.Outbox);
        var drafts = rows.Count(r => r.Kind == LocalMailKind.Draft);
        var filing = rows.Count(r => r.Kind == LocalMailKind.Sent);
        // For example, 2 outbox rows and 1 draft give "Sending 2 messages…, Saving 1 draft…". Only
        // non-empty kinds are listed.
        ActivityChanged?.Invoke(accountId, string.Join(", ", new[]
        {
            unsent > 0 ? $"Sending {unsent} {(unsent == 1 ? "message" : "messages")}…" : null,
            drafts > 0 ? $"Saving {drafts} {(drafts == 1 ? "draft" : "drafts")}…" : null,
            filing > 0 ? $"Filing {filing} sent {(filing == 1 ? "message" : "messages")}…" : null,
        }.Where(s => s != null)));
        try
        {
            foreach (var row in rows)
            {
                var mime = _localMail.GetMime(row.Id);
                // A row whose MIME is gone is skipped and stays in the list.
                if (mime == null)
                    continue;

                // Set once SMTP has accepted the message, so a later filing failure is not reported as a refused send.
                bool accepted = false;

                try
                {
                    // A failure here that is not a MailException leaves the loop. It ends the
                    // whole run through Failed, and later accounts wait for the next run.
                    var message = await MimeMessage.LoadAsync(new MemoryStream(mime), ct);
                    var replaces = row.ReplacesDraft;
                    // Whether one copy of this is all there is to keep is decided once, up front: both the send that defers filing
                    // and the record of it must know.
                    bool keepRecord = MailSender.TakeKeepRecord(message);

                    switch (row.Kind)
                    {
                        case LocalMailKind.Outbox:
                            await _sender.SmtpSendBuiltAsync(_sessions.Account(accountId), message, ct);
                            // A reply is noted only when both the answered folder and the UID are
                            // set.
                            var answersTo = row is { AnswersFolderId: { } f, AnswersUid: { } u } ? (f, u) : ((long, uint)?)null;
                            // No record to keep and no server draft to replace: the row is done once SMTP has it.
                            if (!keepRecord && replaces.ServerUid == null)
                            {
                                _localMail.Remove(row.Id);
                                _sender.NoteSent(message, answersTo, keepRecord);
                                continue;
                            }
                            // Marked before filing, so a filing failure leaves a row whose message
                            // already went out, and it is not sent again.
                            _localMail.MarkSent(row.Id);
                            accepted = true;
                            _sender.NoteSent(message, answersTo, keepRecord);
                            await _sender.FileAfterSendAsync(accountId, message, replaces, keepRecord, ct);
                            break;
                        case LocalMailKind.Draft:
                            await _sender.AppendDraftAsync(accountId, message, replaces, ct);
                            break;
                        case LocalMailKind.Sent:
                            await _sender.FileAfterSendAsync(accountId, message, replaces, keepRecord, ct);
                            break;
                    }
                    // Each kind that got this far is done, and its row is removed.
                    _localMail.Remove(row.Id);
                }
                catch (MailException ex) when (
                    (ex.InnerException != null ? MailConnection.IsUnreachable(ex.InnerException)
                                               : !_reachability.IsReachable(accountId)))
                {
                    // The account went away mid-flight; the rest wait for the next run.
                    return;
                }
                catch (MailException ex)
                {
                    // The row keeps the error. It is tried again only when refused rows are
                    // included, unless it is a filing row.
                    _localMail.RecordFailure(row.Id, ex.Message);
                    // Refused fires only for a send SMTP did not accept. A filing or draft failure
                    // is recorded silently.
                    if (row.Kind == LocalMailKind.Outbox && !accepted)
                        Refused?.Invoke(row.Subject, ex.Message);
                }
            }
        }
        finally { ActivityChanged?.Invoke(accountId, null); }
    }

}
