using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// What the user does to messages: shown in the cache at once, queued for the server, and sent by the
/// account's sync whenever it can get there (so it works offline too). Never talks IMAP itself. The
/// last move or delete can be undone: taken back from the queue when it hasn't gone yet, moved back
/// on the server when it has.
/// </summary>
public sealed class MailActions : IMailActions
{
    private readonly IMailCache _mail;
    private readonly ISyncCache _cache;
    private readonly ISyncEngine _sync;

    private readonly Lock _gate = new();

    // The queued changes not finished yet, with the folder each was queued for.
    private readonly Dictionary<long, long> _queued = [];

    // The last action that can be undone, and how its changes turned out on the server so far.
    private Undoable? _last;
    private readonly Dictionary<long, ChangeOutcome> _outcomes = [];

    /// <summary>One folder's messages moved by one queued change.</summary>
    private sealed record Step(long OpId, MailFolder Source, MailFolder Target, IReadOnlyList<MessageSummary> Messages);

    private sealed record Undoable(string Description, IReadOnlyList<Step> Steps);

    public MailActions(IMailCache mail, ISyncCache cache, ISyncEngine sync)
    {
        _mail = mail;
        _cache = cache;
        _sync = sync;
        _sync.ChangeFinished += OnChangeFinished;
    }

    public event Action<long>? MessagesChanged;
    public event Action? UndoChanged;

    public bool CanUndo => _last is not null;
    public string? UndoDescription => _last?.Description;

    public void SetRead(IReadOnlyList<MessageSummary> messages, bool read) =>
        SetFlag(messages, MessageFlags.Seen, read);

    public void SetFlagged(IReadOnlyList<MessageSummary> messages, bool flagged) =>
        SetFlag(messages, MessageFlags.Flagged, flagged);

    public void SetAnswered(IReadOnlyList<MessageSummary> messages) =>
        SetFlag(messages, MessageFlags.Answered, true);

    public void Move(IReadOnlyList<MessageSummary> messages, MailFolder target)
    {
        if (target.IsVirtual || !target.Selectable)
        {
            throw new MailException("Messages can't be moved there.");
        }

        // Messages already in the target are skipped. If every message is, there are no groups and
        // Act does nothing.
        var groups = Groups(messages.Where(m => m.FolderId != target.Id));
        if (groups.Any(g => g.Folder.AccountId != target.AccountId))
        {
            throw new MailException("Messages can only be moved within their own account.");
        }

        Act($"Undo move to {target.Name}", [.. groups.Select(g => (g.Folder, g.Messages, (MailFolder?)target))]);
    }

    /// <summary>
    /// True when a message already sits in its account's Trash, or its account has no Trash to put it in.
    /// </summary>
    public bool DeletesPermanently(IReadOnlyList<MessageSummary> messages) =>
        messages.Where(m => !LocalMail.IsLocal(m.Id)).Select(m => m.FolderId).Distinct()
            .Select(_mail.GetFolder)
            .Any(f => f is not null && (f.Role == FolderRole.Trash || TrashOf(f.AccountId) is null));

    /// <summary>Into the account's Trash; for good when already there, or when the account has none.</summary>
    public void Delete(IReadOnlyList<MessageSummary> messages)
    {
        var groups = Groups(messages);
        // Messages already in Trash, or in an account without one, get a null target, which means
        // deleted for good.
        Act("Undo delete", [.. groups.Select(g =>
            (g.Folder, g.Messages, g.Folder.Role == FolderRole.Trash ? null : TrashOf(g.Folder.AccountId)))]);
    }

    public Task<UndoResult?> UndoAsync() => Task.Run(Undo);

    /// <summary>
    /// Null while a change is on its way to the server: it can be neither taken back nor reversed
    /// until the server has answered.
    /// </summary>
    private UndoResult? Undo()
    {
        Undoable? last;
        var back = new List<MessageSummary>();
        var waiting = new List<Step>();
        var notFound = 0;
        lock (_gate)
        {
            last = _last;
            if (last is null) return null;
            foreach (var step in last.Steps)
            {
                // A pending op that could still be cancelled never reached the server, so the
                // messages never moved.
                if (_cache.CancelPendingOp(step.OpId))
                {
                    // Not sent yet, so the messages never left: the cache shows them again.
                    _queued.Remove(step.OpId);
                    _cache.AddMessages(step.Source.Id, [.. step.Messages.Select(ToNewMessage)]);
                }
                else if (_outcomes.TryGetValue(step.OpId, out var outcome))
                {
                    // A change the server refused left the messages where they were; the sync brings them back.
                    if (outcome.Applied) notFound += MoveBack(step, outcome);
                }
                else
                {
                    // Neither cancellable nor answered, so it is on its way. It stays undoable for
                    // a later call and is not counted as back.
                    waiting.Add(step);
                    continue;
                }
                back.AddRange(step.Messages);
            }
            // Steps handled here are dropped from _last, so a second undo never repeats them.
            _last = waiting.Count > 0 ? last with { Steps = waiting } : null;
        }

        Changed(last.Steps.SelectMany(s => new[] { s.Source, s.Target }));
        UndoChanged?.Invoke();
        // Null whenever any step is still waiting, even if other steps were taken back in this
        // same call.
        return waiting.Count > 0 ? null : new UndoResult(back, notFound);
    }

    /// <summary>
    /// Queues the move back of messages the server has moved: found by the UIDs it said they got, else by
    /// Message-ID among what the target's sync has brought in. Returns how many weren't found.
    /// </summary>
    private int MoveBack(Step step, ChangeOutcome outcome)
    {
        List<uint> uids;
        uint? uidValidity;
        if (outcome.HasMap)
        {
            // Maps each message's old UID to the UID the server gave it in the target. Messages
            // missing from the map count as not found.
            var map = outcome.Moved.ToDictionary(p => p.OldUid, p => p.NewUid);
            uids = [.. step.Messages.Where(m => map.ContainsKey(m.Uid)).Select(m => map[m.Uid])];
            uidValidity = outcome.TargetUidValidity;
        }
        else
        {
            var ids = step.Messages.Where(m => m.MessageId is not null).Select(m => m.MessageId!).ToList();
            // One UID per Message-ID, even if the target holds several copies.
            uids = [.. _mail.GetByMessageIds(step.Target.Id, ids).DistinctBy(m => m.MessageId).Select(m => m.Uid)];
            uidValidity = _mail.GetFolder(step.Target.Id)?.UidValidity;
        }
        // With nothing found, or the target's UIDVALIDITY unknown, nothing is queued and every
        // message counts as not found.
        if (uids.Count == 0 || uidValidity is null) return step.Messages.Count;

        // Runs under the gate taken in Undo, as Queue requires. Only the target's rows are removed
        // here; the source regains them through its sync.
        Queue(new PendingOp(step.Target.Id, uidValidity.Value, uids, PendingOpKind.Move, TargetFolderId: step.Source.Id));
        _cache.RemoveMessages(step.Target.Id, uids);
        // For example, 5 messages with 3 UIDs found leaves 2 not found.
        return step.Messages.Count - uids.Count;
    }

    private void SetFlag(IReadOnlyList<MessageSummary> messages, MessageFlags flag, bool on)
    {
        var groups = Groups(messages);
        lock (_gate)
        {
            foreach (var (folder, group) in groups)
            {
                var uids = group.Select(m => m.Uid).ToList();
                // Groups has already rejected folders without UidValidity.
                Queue(new PendingOp(folder.Id, folder.UidValidity!.Value, uids, PendingOpKind.SetFlags,
                    AddFlags: on ? flag : MessageFlags.None, RemoveFlags: on ? MessageFlags.None : flag));
                // From the cached flags rather than the caller's copy, which may be older.
                _cache.UpdateFlags(folder.Id, [.. _mail.GetByUids(folder.Id, uids)
                    .Select(m => (m.Uid, on ? m.Flags | flag : m.Flags & ~flag))]);
            }
        }
        Changed(groups.Select(g => g.Folder));
    }

    /// <summary>
    /// Moves each folder's messages to its target, or deletes them for good where the target is null. The
    /// moves become what Undo takes back; a permanent delete leaves nothing to undo.
    /// </summary>
    private void Act(string description, IReadOnlyList<(MailFolder Source, List<MessageSummary> Messages, MailFolder? Target)> changes)
    {
        if (changes.Count == 0) return;
        var steps = new List<Step>();
        lock (_gate)
        {
            foreach (var (source, group, target) in changes)
            {
                var uids = group.Select(m => m.Uid).ToList();
                // Queued before the rows go, so a sync in between doesn't fetch them back.
                var opId = Queue(new PendingOp(source.Id, source.UidValidity!.Value, uids,
                    target is null ? PendingOpKind.Delete : PendingOpKind.Move, TargetFolderId: target?.Id));
                _cache.RemoveMessages(source.Id, uids);
                if (target is not null) steps.Add(new Step(opId, source, target, group));
            }
            // Any new move or delete replaces the previous undo, and a permanent delete leaves
            // none. Outcomes belonged to the replaced steps, so they are cleared.
            _last = steps.Count > 0 ? new Undoable(description, steps) : null;
            _outcomes.Clear();
        }

        Changed(changes.SelectMany(c => c.Target is null ? [c.Source] : new[] { c.Source, c.Target }));
        UndoChanged?.Invoke();
    }

    /// <summary>Call holding the gate.</summary>
    private long Queue(PendingOp op)
    {
        var id = _cache.AddPendingOp(op);
        // Remembered so OnChangeFinished can name the folder to refresh.
        _queued[id] = op.FolderId;
        return id;
    }

    /// <summary>
    /// Tells the lists, and wakes the accounts' sync, which sends the queued changes before anything else.
    /// </summary>
    private void Changed(IEnumerable<MailFolder> folders)
    {
        foreach (var folder in folders.DistinctBy(f => f.Id))
        {
            MessagesChanged?.Invoke(folder.Id);
            _sync.RequestSync(folder);
        }
    }

    /// <summary>
    /// Keeps where the last action's moves landed, for Undo. A change the server refused leaves the cache
    /// wrong until the folder's next sync (which the syncer has already asked for): the lists are told.
    /// </summary>
    private void OnChangeFinished(ChangeOutcome outcome)
    {
        long folderId;
        lock (_gate)
        {
            // Outcomes for ops not queued here, or already taken back by Undo, are ignored.
            if (!_queued.Remove(outcome.OpId, out folderId)) return;
            // Outcomes are kept only for steps of the current undoable action.
            if (_last is { } last && last.Steps.Any(s => s.OpId == outcome.OpId)) _outcomes[outcome.OpId] = outcome;
        }
        // Raised outside the gate.
        if (!outcome.Applied) MessagesChanged?.Invoke(folderId);
    }

    /// <summary>The messages by folder, local rows left out. Every folder must have synced.</summary>
    private List<(MailFolder Folder, List<MessageSummary> Messages)> Groups(IEnumerable<MessageSummary> messages) =>
        [.. messages.Where(m => !LocalMail.IsLocal(m.Id)).GroupBy(m => m.FolderId).Select(g =>
            (_mail.GetFolder(g.Key) is { UidValidity: not null } folder
                ? folder
                : throw new MailException("That folder hasn't been synced yet. Try again in a moment."),
             g.ToList()))];

    /// <summary>The account's Trash: the busiest selectable folder with that role.</summary>
    private MailFolder? TrashOf(string accountId) =>
        _mail.GetFolders().Where(f => f.AccountId == accountId && f.Role == FolderRole.Trash && f.Selectable)
            .OrderByDescending(f => f.MessageCount).FirstOrDefault();

    private static NewMessage ToNewMessage(MessageSummary m) =>
        new(m.Uid, m.MessageId, m.Subject ?? "", m.FromName, m.FromAddress, m.ToDisplay, m.Date, m.Size,
            m.Flags, m.HasAttachments, m.Preview, m.Category);
}
