/*
 * Stores and retrieves a user's local messages (outbox, drafts and sent mail) in one SQLite table,
 * with each public method opening its own short-lived connection from the injected database.
 * Writes stamp times from the injected clock as round-trip ("O") strings and raise Changed so
 * listeners can refresh. Reads select display columns plus the blob's byte length, leaving the
 * MIME itself to GetMime, and map rows through the private Row type. Message kinds travel as
 * lowercase strings that Name and Kind translate in both directions. Outbox handling runs Add,
 * then TakeOutbox or MarkSent, with RecordFailure for failed attempts.
 */
using System.Data;
using Dapper;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Data;

/// <summary>
/// SQLite-backed persistence for <see cref="ILocalMail"/>: the outbox plus local
/// drafts and sent mail. The raw MIME blob is stored alongside display-ready
/// columns so a local message is readable and replayable with no round trip.
/// </summary>
public sealed class LocalMailStore : ILocalMail
{
    /// <summary>
    /// Raised after each write in this class; Remove, MarkSent and RemoveAccount raise it only when
    /// a row was affected, while Add and RecordFailure always raise it.
    /// </summary>
    public event Action? Changed;

    // The store is the per-user database: which user we are is a composition
    // concern, configured when the store is constructed rather than on every call.
    private readonly UserDatabase _db;
    /// <summary>
    /// Supplies every created and updated timestamp, so tests can pin the time.
    /// </summary>
    private readonly TimeProvider _clock;

    public LocalMailStore(UserDatabase db, TimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>
    /// Rows come back in ascending id order for the given kind; an empty list means none of that
    /// kind exist.
    /// </summary>
    public IReadOnlyList<LocalMessage> List(LocalMailKind kind)
    {
        using var db = _db.Open();
        return db.Query<Row>(
                $"SELECT {Columns} FROM local_mail WHERE kind = @kind ORDER BY id", new { kind = Name(kind) })
            .Select(r => r.ToMessage())
            .ToList();
    }

    public LocalMessage? Get(long id)
    {
        using var db = _db.Open();
        // Returns null when no row has this id.
        return db.QuerySingleOrDefault<Row>($"SELECT {Columns} FROM local_mail WHERE id = @id", new { id })?.ToMessage();
    }

    public byte[]? GetMime(long id)
    {
        using var db = _db.Open();
        // The blob is read only here, so listing many messages never loads full MIME content.
        return db.QuerySingleOrDefault<byte[]>("SELECT mime FROM local_mail WHERE id = @id", new { id });
    }

    public long Add(NewLocalMessage m)
    {
        // One instant is written to both created_utc and updated_utc, so a new row starts with
        // equal values.
        var now = _clock.GetUtcNow().ToString("O");
        using var db = _db.Open();
        // RETURNING id hands back the new row's key; the uint UID fields are widened to nullable
        // long before binding, and a null ReplacesDraft leaves all three draft columns null.
        var id = db.ExecuteScalar<long>(
            """
            INSERT INTO local_mail (account_id, kind, mime, subject, to_display, preview, has_attachments,
                                    replaces_draft_folder_id, replaces_draft_uidvalidity, replaces_draft_uid,
                                    answers_folder_id, answers_uid, created_utc, updated_utc, device_id)
            VALUES (@AccountId, @kind, @Mime, @Subject, @ToDisplay, @Preview, @HasAttachments,
                    @ReplacesDraftFolderId, @ReplacesDraftUidValidity, @ReplacesDraftUid,
                    @AnswersFolderId, @AnswersUid, @now, @now, @DeviceId)
            RETURNING id
            """,
            new
            {
                m.AccountId,
                kind = Name(m.Kind),
                m.Mime,
                m.Subject,
                m.ToDisplay,
                m.Preview,
                m.HasAttachments,
                ReplacesDraftFolderId = m.ReplacesDraft?.FolderId,
                ReplacesDraftUidValidity = (long?)m.ReplacesDraft?.UidValidity,
                ReplacesDraftUid = (long?)m.ReplacesDraft?.ServerUid,
                m.AnswersFolderId,
                AnswersUid = (long?)m.AnswersUid,
                now,
                _db.DeviceId,
            });
        Changed?.Invoke();
        return id;
    }

    public void Remove(long id)
    {
        using var db = _db.Open();
        if (db.Execute("DELETE FROM local_mail WHERE id = @id", new { id }) > 0)
            Changed?.Invoke();
    }

    /// <summary>
    /// Deletes only an outbox row and reports whether one was deleted; false means the id is
    /// missing or the row is a draft or sent. Because the delete either removes the row or not, two
    /// callers taking the same id get true at most once.
    /// </summary>
    public bool TakeOutbox(long id)
    {
        using var db = _db.Open();
        if (db.Execute("DELETE FROM local_mail WHERE id = @id AND kind = 'outbox'", new { id }) == 0)
            return false;
        Changed?.Invoke();
        return true;
    }

    public void MarkSent(long id)
    {
        using var db = _db.Open();
        // The kind filter lets only outbox rows become sent; last_error is cleared so a message
        // that failed earlier shows no stale error.
        if (db.Execute(
                "UPDATE local_mail SET kind = 'sent', last_error = NULL, updated_utc = @now WHERE id = @id AND kind = 'outbox'",
                new { id, now = _clock.GetUtcNow().ToString("O") }) > 0)
            Changed?.Invoke();
    }

    /// <summary>
    /// Increments attempts whatever the kind, and raises Changed even when no row matched the id.
    /// </summary>
    public void RecordFailure(long id, string error)
    {
        using var db = _db.Open();
        db.Execute(
            "UPDATE local_mail SET attempts = attempts + 1, last_error = @error, updated_utc = @now WHERE id = @id",
            new { id, error, now = _clock.GetUtcNow().ToString("O") });
        Changed?.Invoke();
    }

    public void RemoveAccount(string accountId)
    {
        using var db = _db.Open();
        if (db.Execute("DELETE FROM local_mail WHERE account_id = @accountId", new { accountId }) > 0)
            Changed?.Invoke();
    }

    /// <summary>
    /// Any kind other than Outbox or Draft is stored as "sent", mirroring Kind below, which reads
    /// any unrecognised string as Sent.
    /// </summary>
    private static string Name(LocalMailKind kind) => kind switch
    {
        LocalMailKind.Outbox => "outbox",
        LocalMailKind.Draft => "draft",
        _ => "sent",
    };

    private static LocalMailKind Kind(string name) => name switch
    {
        "outbox" => LocalMailKind.Outbox,
        "draft" => LocalMailKind.Draft,
        _ => LocalMailKind.Sent,
    };

    /// <summary>
    /// length(mime) on the blob yields its byte count, filling Size without transferring the
    /// content.
    /// </summary>
    private const string Columns =
        "id, account_id, kind, subject, to_display, preview, has_attachments, length(mime) AS size, " +
        "replaces_draft_folder_id, replaces_draft_uidvalidity, replaces_draft_uid, " +
        "answers_folder_id, answers_uid, attempts, last_error, created_utc";

    /// <summary>
    /// Integer columns arrive as long, so flags and UIDs are held wide here and narrowed in
    /// ToMessage.
    /// </summary>
    private sealed class Row
    {
        public long Id { get; init; }
        public string AccountId { get; init; } = "";
        public string Kind { get; init; } = "";
        public string Subject { get; init; } = "";
        public string ToDisplay { get; init; } = "";
        public string Preview { get; init; } = "";
        public long HasAttachments { get; init; }
        public long Size { get; init; }
        public long? ReplacesDraftFolderId { get; init; }
        public long? ReplacesDraftUidvalidity { get; init; }
        public long? ReplacesDraftUid { get; init; }
        public long? AnswersFolderId { get; init; }
        public long? AnswersUid { get; init; }
        public long Attempts { get; init; }
        public string? LastError { get; init; }
        public string CreatedUtc { get; init; } = "";

        /// <summary>
        /// A nonzero has_attachments becomes true, and stored UIDs are cast back to uint, e.g.
        /// 4294967295 round-trips to uint.MaxValue; the draft source's last field is always null
        /// here.
        /// </summary>
        public LocalMessage ToMessage() =>
            new(
                Id,
                AccountId,
                LocalMailStore.Kind(Kind),
                Subject,
                ToDisplay,
                Preview,
                HasAttachments != 0,
                Size,
                DateTimeOffset.Parse(CreatedUtc),
                (int)Attempts,
                LastError,
                new DraftSource(
                    ReplacesDraftFolderId,
                    ReplacesDraftUidvalidity is { } uv ? (uint)uv : null,
                    ReplacesDraftUid is { } u ? (uint)u : null,
                    null),
                AnswersFolderId,
                AnswersUid is { } a ? (uint)a : null);
    }
}
