/*
 * Keeps a local SQLite mirror of mail folders, message envelopes, cached bodies, a full-text index
 * and a queue of pending server operations. Each method asks the CacheDatabase for its own
 * connection, runs Dapper queries, and disposes the connection before returning; multi-statement
 * writes share one transaction. Sync code writes through ReplaceFolders, AddMessages, UpdateFlags,
 * RemoveMissing and the sync-state methods, and readers get data back through GetMessages, Search
 * and the body methods. Private row classes turn raw columns into domain records, and the
 * known-sender list forces category 0 both when messages are inserted or categorised and when the
 * list itself is replaced.
 */
namespace BrivoTor.Mail.Data;

using Dapper;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;
using Microsoft.Data.Sqlite;

/// <summary>
/// The local mail store — <c>IMailCache</c> + <c>ISyncCache</c> + <c>IKnownSenders</c> over SQLite.
///
/// One implementation, not two, and not optional. A client with no cache has to refetch the
/// envelope of every message in the folder each time you press it, which at this project's scale
/// is seconds: there is no reason not to cache, so there is no "caching on/off" mode to ship and
/// test. Being able to read already-seen mail offline is what gives you offline at all.
///
/// Dates are UTC unix seconds precisely so that sort order and equality are exact. Formatting is
/// a view concern and is left to the edge.
/// </summary>
public sealed class MailCache : IMailCache, ISyncCache, IKnownSenders
{
    /// <summary>
    /// Source of connections: each method opens one through it and disposes that connection at the
    /// end of the call, so no connection outlives a call.
    /// </summary>
    private CacheDatabase db;

    /// <summary>
    /// Shared column list for folder reads; GetFolder appends its WHERE clause directly to this
    /// text, so it has to end without one.
    /// </summary>
    private const string FolderSelect = """
        SELECT f.id, f.account_id, f.path, f.name, f.parent_path, f.role, f.selectable, f.uidvalidity,
               f.unread_count, f.message_count
        FROM folders f
        """;

    public MailCache(CacheDatabase db)
    {
        this.db = db;
    }

    // ---------------------------------------------------------------------------------- folders

    public IReadOnlyList<MailFolder> GetFolders()
    {
        using var connection = db.Open();
        // Returns the folders of every account, in whatever order SQLite yields them, since there
        // is no ORDER BY.
        return [.. connection.Query<FolderRow>(FolderSelect).Select(r => r.ToFolder())];
    }

    public MailFolder? GetFolder(long folderId)
    {
        using var connection = db.Open();
        // Null when no folder has that id.
        return connection.QueryFirstOrDefault<FolderRow>(FolderSelect + " WHERE f.id = @folderId", new { folderId })?.ToFolder();
    }

    public bool HasBody(long messageId)
    {
        using var connection = db.Open();
        // EXISTS yields 0 or 1, which Dapper converts to bool; true means a body row is already
        // stored for that message id.
        return connection.ExecuteScalar<bool>("SELECT EXISTS(SELECT 1 FROM bodies WHERE message_id = @messageId)", new { messageId });
    }

    public MessageSummary? FindByMessageId(string accountId, string messageId)
    {
        using var connection = db.Open();
        // Looks a Message-ID up across every folder of one account. Each boolean sort key puts
        // false (0) before true (1), so a copy outside Trash beats one in Trash, and within that a
        // copy outside AllMail beats one in AllMail. Example: copies in Trash, AllMail and Inbox
        // rank Inbox (0,0), then AllMail (0,1), then Trash (1,0). Null when no copy exists.
        return connection.QueryFirstOrDefault<MessageRow>("""
            SELECT m.* FROM messages m JOIN folders f ON f.id = m.folder_id
            WHERE f.account_id = @accountId AND m.message_id = @messageId
            ORDER BY coalesce(f.role, '') = 'Trash', coalesce(f.role, '') = 'AllMail'   -- prefer a live, labelled copy
            """, new { accountId, messageId })?.ToSummary();
    }

    // ---------------------------------------------------------------------------------- messages

    public IReadOnlyList<MessageSummary> GetMessages(MailFolder folder, MessageSortField sortBy, bool descending,
        int? limit = null, int offset = 0, bool unreadOnly = false, IReadOnlyCollection<uint>? keepUids = null,
        MessageCategory? category = null)
    {
        // Picks the sort column. For folders that show recipients, the sender sort uses the To
        // display instead; otherwise nullif turns an empty from_name into NULL, so a blank name
        // falls back to the address and does not sort first. NOCASE makes the text sorts ignore
        // ASCII case.
        var order = sortBy switch
        {
            MessageSortField.Sender => (folder.ShowsRecipients ? "to_display" : "coalesce(nullif(from_name, ''), from_address)") + " COLLATE NOCASE",
            MessageSortField.Subject => "subject COLLATE NOCASE",
            MessageSortField.Size => "size",
            _ => "date_unix",
        };

        var direction = descending ? "DESC" : "ASC";

        // Unread only, honouring the keep-list: uids in it stay listed even once they are read.
        var keepList = unreadOnly && keepUids is { Count: > 0 } ? keepUids.Select(u => (long)u).ToList() : null;
        // Three filter shapes: none when unreadOnly is false, unread rows only, or unread rows
        // plus any uid in the keep list. Bit 1 of flags is what this code treats as read. keepUids
        // has no effect unless unreadOnly is set.
        var filterSql = !unreadOnly ? "" : keepList is null ? " AND (flags & 1) = 0" : " AND ((flags & 1) = 0 OR uid IN @keep)";

        // A null limit becomes -1, which SQLite treats as no limit, so one query serves both paged
        // and full reads. @Id comes from the folder's Id property.
        var parameters = new DynamicParameters(new { folder.Id, limit = limit ?? -1, offset });
        if (keepList is not null)
            parameters.Add("keep", keepList);

        // Messages with no category yet count as category 0 here, so uncategorised mail is listed
        // under whichever category has the value 0.
        if (category is { } c)
        {
            filterSql += " AND coalesce(category, 0) = @category";
            parameters.Add("category", (int)c);
        }

        using var connection = db.Open();
        // order and direction are spliced into the SQL text because a column name and a sort
        // direction cannot be bound as parameters; they only ever hold the fixed strings chosen
        // above. The date_unix DESC tie-break puts rows with equal sort keys newest first.
        return [.. connection.Query<MessageRow>($"""
            SELECT * FROM messages WHERE folder_id = @Id{filterSql} ORDER BY {order} {direction}, date_unix DESC LIMIT @limit OFFSET @offset
            """, parameters).Select(r => r.ToSummary())];
    }

    /// <summary>
    /// FTS, deduplicated by Message-ID and ranked across folders.
    ///
    /// The one ordering decision in this method is which surviving copy wins for a message that
    /// exists in more than one folder (sent mail appears in both Sent and All Mail): All Mail
    /// last, Inbox first, then the lower id.
    /// </summary>
    public IReadOnlyList<MessageSummary> Search(IReadOnlyList<SearchTerm> terms, long? folderId, int limit)
    {
        // With no terms there is nothing to match, so an empty list comes back without opening a
        // connection.
        if (terms.Count == 0)
            return [];

        using var connection = db.Open();
        // row_number numbers the copies of each message within an account; a message without a
        // Message-ID is partitioned by its own row id and stands alone. Inside the window,
        // non-AllMail sorts before AllMail, Inbox before other folders, then the lower id, and the
        // outer query keeps rank 1. Example: a message in Sent and AllMail ranks Sent (0,1) ahead
        // of AllMail (1,1). The folder filter applies before deduplication, so with a folderId
        // only copies in that folder compete, and LIMIT counts distinct messages, newest first.
        return [.. connection.Query<MessageRow>("""
            SELECT * FROM (
                SELECT m.*, row_number() OVER (
                    PARTITION BY f.account_id, coalesce(m.message_id, m.id)
                    ORDER BY coalesce(f.role, '') = 'AllMail', coalesce(f.role, '') <> 'Inbox', m.id) AS copy_rank
                FROM messages_fts
                JOIN messages m ON m.id = messages_fts.rowid
                JOIN folders f ON f.id = m.folder_id
                WHERE messages_fts MATCH @match AND (@folderId IS NULL OR m.folder_id = @folderId)
            )
            WHERE copy_rank = 1
            ORDER BY date_unix DESC
            LIMIT @limit
            """, new { match = FtsQuery(terms), folderId, limit }).Select(r => r.ToSummary())];
    }

    /// <summary>
    /// Builds an FTS5 query that ANDs all terms. Each term becomes a quoted phrase with inner
    /// quotes doubled, so operators typed by the user are matched as plain words, and the trailing
    /// * makes the phrase's last token a prefix. From, To and Subject restrict the phrase to the
    /// sender, recipients or subject column; any other field searches every column. Example: a From
    /// term of ann"b yields sender : "ann""b"*.
    /// </summary>
    internal static string FtsQuery(IReadOnlyList<SearchTerm> terms) =>
        string.Join(" AND ", terms.Select(t =>
        {
            var literal = "\"" + t.Text.Replace("\"", "\"\"") + "\"*";   // phrase + prefix
            return t.Field switch
            {
                SearchField.From => $"sender : {literal}",
                SearchField.To => $"recipients : {literal}",
                SearchField.Subject => $"subject : {literal}",
                _ => literal,
            };
        }));

    /// <summary>
    /// Only rows in the given folder match; Dapper expands the collection into an IN list, and the
    /// rows come back in no particular order.
    /// </summary>
    public IReadOnlyList<MessageSummary> GetByMessageIds(long folderId, IReadOnlyCollection<string> messageIds)
    {
        using var connection = db.Open();
        return [.. connection.Query<MessageRow>("""
            SELECT * FROM messages WHERE folder_id = @folderId AND message_id IN @messageIds
            """, new { folderId, messageIds }).Select(r => r.ToSummary())];
    }

    public IReadOnlyList<MessageSummary> GetByUids(long folderId, IReadOnlyCollection<uint> uids)
    {
        using var connection = db.Open();
        // Uids are widened to long before binding, matching how they are stored and read elsewhere
        // in this class.
        return [.. connection.Query<MessageRow>("""
            SELECT * FROM messages WHERE folder_id = @folderId AND uid IN @uids
            """, new { folderId, uids = uids.Select(u => (long)u).ToList() }).Select(r => r.ToSummary())];
    }

    public IReadOnlyDictionary<MessageCategory, CategoryCount> GetCategoryCounts(long folderId)
    {
        using var connection = db.Open();
        // One row per category present, with NULL categories folded into 0; SUM over the
        // comparison counts unread rows because each comparison yields 0 or 1.
        var counts = connection.Query<(long Category, long Total, long Unread)>("""
            SELECT coalesce(category, 0), COUNT(*), SUM((flags & 1) = 0) FROM messages
            WHERE folder_id = @folderId
            GROUP BY 1
            """, new { folderId });

        // Every enum value starts at zero so callers can index any category, including ones with
        // no mail; the query rows then overwrite the categories that are present.
        var result = Enum.GetValues<MessageCategory>().ToDictionary(c => c, _ => new CategoryCount(0, 0));
        foreach (var (category, total, unread) in counts)
            result[(MessageCategory)category] = new((int)total, (int)unread);
        return result;
    }

    /// <summary>
    /// The summed message sizes of every folder of the account, keyed by folder id.
    /// </summary>
    public IReadOnlyDictionary<long, long> GetFolderSizes(string accountId)
    {
        using var connection = db.Open();
        // A folder with no messages produces no row and is missing from the result rather than
        // mapped to zero.
        return connection.Query<(long Id, long Bytes)>("""
            SELECT m.folder_id, SUM(m.size) FROM messages m
            JOIN folders f ON f.id = m.folder_id
            WHERE f.account_id = @accountId
            GROUP BY m.folder_id
            """, new { accountId }).ToDictionary(r => r.Id, r => r.Bytes);
    }

    // ---------------------------------------------------------------------------------- sync cache

    /// <returns>Remote path -> local id, for every folder of the account.</returns>
    public IReadOnlyDictionary<string, long> ReplaceFolders(string accountId, IReadOnlyList<RemoteFolder> folders)
    {
        // The upserts, the read-back and the deletion share one transaction, so the returned map
        // matches what was committed.
        using var connection = db.Open();
        using var transaction = connection.BeginTransaction();

        foreach (var f in folders)
        {
            // Upsert keyed on (account_id, path): an existing folder keeps its id, counts and sync
            // state and only its descriptive columns change. The role is stored as the enum's
            // name, or NULL when there is none.
            connection.Execute("""
                INSERT INTO folders (account_id, path, name, parent_path, role, selectable)
                VALUES (@accountId, @Path, @Name, @ParentPath, @role, @Selectable)
                ON CONFLICT (account_id, path) DO UPDATE SET
                    name = excluded.name, parent_path = excluded.parent_path, role = excluded.role,
                    selectable = excluded.selectable
                """, new { accountId, f.Path, f.Name, f.ParentPath, role = f.Role?.ToString(), f.Selectable }, transaction);
        }

        // Read after the upserts so that newly inserted folders' ids are included; paths are
        // unique per account, as the conflict target requires.
        var all = connection.Query<(string Path, long Id)>("SELECT path, id FROM folders WHERE account_id = @accountId", new { accountId }, transaction).ToDictionary(x => x.Path, x => x.Id);

        // Folders that no longer exist remotely are dropped.
        var current = folders.Select(f => f.Path).ToHashSet();
        // Any stored path missing from the remote list is deleted, so an empty remote list deletes
        // every folder of the account.
        var gone = all.Where(kv => !current.Contains(kv.Key)).Select(kv => kv.Value).ToList();
        connection.Execute("DELETE FROM folders WHERE id IN @gone", new { gone }, transaction);

        transaction.Commit();
        // Only paths still present remotely are returned, so ids of just-deleted folders never
        // reach the caller.
        return all.Where(kv => current.Contains(kv.Key)).ToDictionary();
    }

    public void RenameFolder(string accountId, string oldPath, string newPath, char separator)
    {
        // The prefix carries the separator, so renaming Work moves Work/Old but leaves Workshop
        // alone.
        var prefix = oldPath + separator;
        using var connection = db.Open();
        // The folder itself gets newPath and each descendant keeps its tail after oldPath. Example
        // with separator '/': oldPath A, newPath B turns A/C into B || substr('A/C', 2) = B/C.
        // parent_path is rewritten the same way when it equals oldPath or starts with the prefix,
        // so child links follow the move. Folder ids, messages and sync state are left untouched.
        connection.Execute("""
            UPDATE folders SET
                path = CASE WHEN path = @oldPath THEN @newPath ELSE @newPath || substr(path, length(@oldPath) + 1) END,
                parent_path = CASE WHEN substr(parent_path, 1, length(@prefix)) = @prefix OR parent_path = @oldPath
                                   THEN @newPath || substr(parent_path, length(@oldPath) + 1) ELSE parent_path END
            WHERE account_id = @accountId AND (path = @oldPath OR substr(path, 1, length(@prefix)) = @prefix)
            """, new { accountId, oldPath, newPath, prefix });
    }

    public FolderSyncState GetSyncState(long folderId)
    {
        using var connection = db.Open();
        // QuerySingle throws when no folder has that id. Counters are stored as signed integers
        // and narrowed back to uint or ulong here, and NULLs stay null, meaning no sync state is
        // known.
        var row = connection.QuerySingle<(long? UidValidity, long? UidNext, long? HighestModSeq, long Count)>(
            "SELECT uidvalidity, uidnext, highestmodseq, message_count\nFROM folders WHERE id = @folderId", new { folderId });
        return new((uint?)row.UidValidity, (uint?)row.UidNext, (ulong?)row.HighestModSeq, (int)row.Count);
    }

    public void SaveSyncState(long folderId, FolderSyncState state)
    {
        using var connection = db.Open();
        // The modseq is cast to long for binding because SQLite integers are signed 64-bit; the
        // cast back in GetSyncState restores the same bit pattern. message_count is not written
        // here.
        connection.Execute("UPDATE folders SET uidvalidity = @UidValidity, uidnext = @UidNext, highestmodseq = @HighestModSeq WHERE id = @folderId",
            new { folderId, state.UidValidity, state.UidNext, HighestModSeq = (long?)state.HighestModSeq });
    }

    public void SaveUidValidity(long folderId, uint uidValidity)
    {
        using var connection = db.Open();
        // Writes only uidvalidity; uidnext and highestmodseq keep their stored values.
        connection.Execute("UPDATE folders SET uidvalidity = @uidValidity WHERE id = @folderId", new { folderId, uidValidity });
    }

    public void InvalidateSyncState(long folderId)
    {
        using var connection = db.Open();
        // Keeps uidvalidity, so IsStale still compares against it, but clears uidnext and
        // highestmodseq so GetSyncState reports them as unknown.
        connection.Execute("UPDATE folders SET uidnext = NULL, highestmodseq = NULL WHERE id = @folderId", new { folderId });
    }

    /// <summary>
    /// Drops every mirrored message together with the folder's sync state, so the next sync of
    /// the folder starts from scratch.
    /// </summary>
    public void ClearFolder(long folderId)
    {
        using var connection = db.Open();
        using var transaction = connection.BeginTransaction();
        // Messages are deleted and the counters cleared in one transaction, so a reader never sees
        // the folder emptied while it still carries its old sync state.
        connection.Execute("DELETE FROM messages WHERE folder_id = @folderId", new { folderId }, transaction);
        connection.Execute("UPDATE folders SET uidvalidity = NULL, uidnext = NULL, highestmodseq = NULL WHERE id = @folderId", new { folderId }, transaction);
        transaction.Commit();
    }

    public string? ProviderPathOf(long folderId)
    {
        using var connection = db.Open();
        // Null both when the folder has no provider path and when no folder has that id.
        return connection.QuerySingleOrDefault<string?>("SELECT provider_path FROM folders WHERE id = @folderId", new { folderId });
    }

    public void SetProviderPath(long folderId, string path)
    {
        using var connection = db.Open();
        connection.Execute("UPDATE folders SET provider_path = @path WHERE id = @folderId", new { folderId, path });
    }

    public bool IsStale(long folderId, uint uidValidity)
    {
        using var connection = db.Open();
        var cached = connection.QuerySingleOrDefault<long?>("SELECT uidvalidity FROM folders WHERE id = @folderId", new { folderId });
        // Stale only when a uidvalidity is stored and differs from the given one; a folder with
        // none stored, or no such folder, never counts as stale.
        return cached is { } held && held != uidValidity;
    }

    /// <summary>Drops the mirrored messages whose uids the server no longer lists.</summary>
    public bool RemoveMissing(long folderId, IReadOnlyCollection<uint> onServer)
    {
        // Set difference of cached uids minus server uids; an empty onServer therefore removes
        // every cached message in the folder. Returns whether anything was removed.
        var gone = GetFlags(folderId).Keys.Except(onServer).ToList();
        if (gone.Count > 0) RemoveMessages(folderId, gone);
        return gone.Count > 0;
    }

    public IReadOnlyList<uint> UidsWithoutPreview(long folderId)
    {
        using var connection = db.Open();
        // Highest uid first; SQLite integers come back as long and are narrowed to uint.
        return [.. connection.Query<long>("SELECT uid FROM messages WHERE folder_id = @folderId AND preview IS NULL ORDER BY uid DESC", new { folderId }).Select(uid => (uint)uid)];
    }

    public void SetPreviews(long folderId, IReadOnlyDictionary<uint, string> byUid)
    {
        using var connection = db.Open();
        // Maps uids to row ids; uids that are not cached in the folder drop out here, and the
        // id-keyed overload then writes the previews.
        var ids = connection.Query<(long Id, long Uid)>("SELECT id, uid FROM messages WHERE folder_id = @folderId AND uid IN @uids",
            new { folderId, uids = byUid.Keys.Select(u => (long)u).ToList() }).ToDictionary(r => (uint)r.Uid, r => r.Id);
        SetPreviews(ids.ToDictionary(kv => kv.Value, kv => byUid[kv.Key]));
    }

    public IReadOnlyDictionary<uint, MessageFlags> GetFlags(long folderId)
    {
        using var connection = db.Open();
        // uid is unique per folder (the AddMessages conflict target), so ToDictionary cannot meet
        // a duplicate key.
        return connection.Query<(long Uid, long Flags)>("SELECT uid, flags FROM messages WHERE folder_id = @folderId", new { folderId })
            .ToDictionary(x => (uint)x.Uid, x => (MessageFlags)x.Flags);
    }

    public void AddMessages(long folderId, IReadOnlyList<NewMessage> messages)
    {
        using var connection = db.Open();
        using var transaction = connection.BeginTransaction();
        // Dapper runs the statement once per element, all inside the transaction. A sender found
        // in known_senders forces category 0 over the supplied one, and lowercasing matches the
        // lowercased addresses Set stores; otherwise a null Category stays NULL and the row shows
        // up in UncategorizedUids. For a uid already cached, only flags are refreshed, and
        // envelope, preview and category keep their stored values.
        connection.Execute("""
            INSERT INTO messages (folder_id, uid, message_id, subject, from_name, from_address, to_display,
                                  date_unix, size, flags, has_attachments, preview, category)
            VALUES (@folderId, @Uid, @MessageId, @Subject, @FromName, @FromAddress, @ToDisplay,
                    @DateUnix, @Size, @Flags, @HasAttachments, @Preview,
                    CASE WHEN lower(@FromAddress) IN (SELECT address FROM known_senders) THEN 0 ELSE @Category END)
            ON CONFLICT (folder_id, uid) DO UPDATE SET flags = excluded.flags
            """,
            messages.Select(m => new { folderId, m.Uid, m.MessageId, m.Subject, m.FromName, m.FromAddress, m.ToDisplay, DateUnix = m.Date.ToUnixTimeSeconds(), m.Size, Flags = (int)m.Flags, m.HasAttachments, m.Preview, Category = (int?)m.Category }),
            transaction);
        transaction.Commit();
    }

    /// <summary>Every mirrored uid in the folder that has no category yet, newest uid first.</summary>
    public IReadOnlyList<uint> UncategorizedUids(long folderId)
    {
        using var connection = db.Open();
        // NULL marks a message as not yet categorised; 0 is a real category and is not returned
        // here.
        return [.. connection.Query<long>("SELECT uid FROM messages WHERE folder_id = @folderId AND category IS NULL ORDER BY uid DESC", new { folderId }).Select(uid => (uint)uid)];
    }

    public void SetCategories(long folderId, IReadOnlyList<(uint Uid, MessageCategory Category)> categories)
    {
        using var connection = db.Open();
        using var transaction = connection.BeginTransaction();
        // Applies the same known-sender override as AddMessages at write time, so a category
        // computed before the sender became known cannot undo Set's reclassification. A uid not
        // cached in the folder updates nothing.
        connection.Execute("""
            UPDATE messages
            SET category = CASE WHEN lower(from_address) IN (SELECT address FROM known_senders) THEN 0 ELSE @Category END
            WHERE folder_id = @folderId AND uid = @Uid
            """, categories.Select(c => new { folderId, Uid = (long)c.Uid, Category = (int)c.Category }), transaction);
        transaction.Commit();
    }

    /// <summary>
    /// Replaces the cached address set, then reclassifies: anything from a newly known address
    /// stops being Important/Other, because the whole point of adding them is that they are
    /// somebody. One transaction, because the half-done state (new contacts saved, mail still
    /// classified) is self-healing on the next sync but is one the user can be looking at.
    /// </summary>
    public int Set(IEnumerable<string> addresses)
    {
        // Addresses are trimmed and lowercased, blanks are dropped and duplicates removed, so the
        // table matches the lower(from_address) comparisons used elsewhere. An empty input clears
        // the set.
        var normalized = addresses.Select(a => a.Trim().ToLowerInvariant()).Where(a => a.Length > 0).Distinct().ToList();
        using var connection = db.Open();
        using var transaction = connection.BeginTransaction();
        // Full replace: addresses missing from the new set are removed, but mail already in
        // category 0 stays there, because the update below only ever sets 0.
        connection.Execute("DELETE FROM known_senders", transaction: transaction);
        connection.Execute("INSERT INTO known_senders (address) VALUES (@address)", normalized.Select(address => new { address }), transaction);
        // Only rows not already at 0 are touched, so the count returned is the number of messages
        // that actually moved; coalescing NULL to -1 includes uncategorised mail from a known
        // sender.
        var reclassified = connection.Execute("""
            UPDATE messages SET category = 0 WHERE coalesce(category, -1) <> 0 AND lower(from_address) IN (SELECT address FROM known_senders)
            """, transaction: transaction);
        transaction.Commit();
        return reclassified;
    }

    public void UpdateFlags(long folderId, IReadOnlyList<(uint Uid, MessageFlags Flags)> changes)
    {
        using var connection = db.Open();
        using var transaction = connection.BeginTransaction();
        // Overwrites each message's whole flag set rather than merging; uids that are not cached
        // match no row.
        connection.Execute("UPDATE messages SET flags = @Flags WHERE folder_id = @folderId AND uid = @Uid",
            changes.Select(c => new { folderId, c.Uid, Flags = (int)c.Flags }), transaction);
        transaction.Commit();
    }

    public void RemoveMessages(long folderId, IReadOnlyCollection<uint> uids)
    {
        using var connection = db.Open();
        using var transaction = connection.BeginTransaction();
        // Runs once per uid inside one transaction; uids that are not cached delete nothing.
        connection.Execute("DELETE FROM messages WHERE folder_id = @folderId AND uid = @Uid",
            uids.Select(uid => new { folderId, Uid = uid }), transaction);
        transaction.Commit();
    }

    public byte[]? GetBody(long messageId)
    {
        using var connection = db.Open();
        // Null when no body is stored for that message id.
        return connection.QuerySingleOrDefault<byte[]>("SELECT mime FROM bodies WHERE message_id = @messageId", new { messageId });
    }

    public void SaveBody(long messageId, byte[] mime, string text)
    {
        using var connection = db.Open();
        using var transaction = connection.BeginTransaction();

        // The message may have been removed meanwhile; don't store an orphaned body.
        if (connection.ExecuteScalar<long>("SELECT COUNT(*) FROM messages WHERE id = @messageId", new { messageId }, transaction) == 0)
            return;

        // On the early return above, the transaction is disposed without a commit, so nothing is
        // written. The upsert replaces the MIME of a body saved earlier and resets its viewed
        // time, which DeleteBodiesViewedBefore compares against.
        connection.Execute("""
            INSERT INTO bodies (message_id, mime, viewed_unix) VALUES (@messageId, @mime, @now)
            ON CONFLICT (message_id) DO UPDATE SET mime = excluded.mime, viewed_unix = excluded.viewed_unix
            """, new { messageId, mime, now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }, transaction);
        // The plain text goes into the FTS row whose rowid is the message id, so Search can match
        // body words.
        connection.Execute("UPDATE messages_fts SET body = @text WHERE rowid = @messageId", new { messageId, text }, transaction);
        transaction.Commit();
    }

    public void SetPreviews(IReadOnlyDictionary<long, string> byMessageId)
    {
        using var connection = db.Open();
        using var transaction = connection.BeginTransaction();
        foreach (var (id, preview) in byMessageId)
        {
            // Only previews that are still NULL are filled, so an existing preview is never
            // overwritten; the FTS row is updated only when the message row actually changed,
            // keeping the two in step. Unknown ids are skipped.
            if (connection.Execute("UPDATE messages SET preview = @preview WHERE id = @id AND preview IS NULL", new { id, preview }, transaction) > 0)
                connection.Execute("UPDATE messages_fts SET preview = @preview WHERE rowid = @id", new { id, preview }, transaction);
        }

        transaction.Commit();
    }

    public void SetHasAttachments(long messageId, bool hasAttachments)
    {
        using var connection = db.Open();
        // An unknown message id updates nothing.
        connection.Execute("UPDATE messages SET has_attachments = @hasAttachments WHERE id = @messageId", new { messageId, hasAttachments });
    }

    public void TouchBody(long messageId)
    {
        using var connection = db.Open();
        // Refreshes the viewed time so a body that was just read survives a later
        // DeleteBodiesViewedBefore; when no body is stored, nothing changes.
        connection.Execute("UPDATE bodies SET viewed_unix = @now WHERE message_id = @messageId",
            new { messageId, now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
    }

    public int DeleteBodiesViewedBefore(DateTimeOffset cutoff)
    {
        using var connection = db.Open();
        // Strict less-than: a body viewed in the cutoff second itself is kept. Only the stored
        // MIME goes, while the message rows stay and HasBody turns false for them. Returns the
        // number of bodies deleted.
        return connection.Execute("DELETE FROM bodies WHERE viewed_unix < @cutoff", new { cutoff = cutoff.ToUnixTimeSeconds() });
    }

    // ---------------------------------------------------------------------------------- queue

    private long _lastOpId;
    /// <summary>
    /// Guards _lastOpId and the read-then-insert in AddPendingOp; it orders callers only within
    /// this process and this instance.
    /// </summary>
    private readonly Lock _opIdLock = new();

    /// <summary>
    /// Id allocation stays under a lock: two enqueues on different tasks that both read
    /// SELECT MAX before either inserts would otherwise land on the same id.
    /// </summary>
    public long AddPendingOp(PendingOp op)
    {
        lock (_opIdLock)
        {
            using var connection = db.Open();

            // Allocated as max(MAX(id), last used) + 1, so an id handed out in this process is
            // never handed out again even if its row has been removed since.
            var id = Math.Max(_lastOpId, connection.ExecuteScalar<long>("SELECT COALESCE(MAX(id), 0) FROM pending_ops")) + 1;
            // Uids are stored as comma-separated text and the kind as the enum's name, which
            // ParseUids and Enum.Parse reverse in PendingOpRow. Example: uids 5, 9 and 12 are
            // stored as 5,9,12.
            connection.Execute("""
                INSERT INTO pending_ops (id, folder_id, uidvalidity, uids, kind, add_flags, remove_flags, target_folder_id)
                VALUES (@id, @FolderId, @UidValidity, @uids, @kind, @AddFlags, @RemoveFlags, @TargetFolderId)
                """,
                new { id, op.FolderId, op.UidValidity, uids = string.Join(',', op.Uids), kind = op.Kind.ToString(), AddFlags = (int)op.AddFlags, RemoveFlags = (int)op.RemoveFlags, op.TargetFolderId });
            // Set only after the insert succeeds; if the insert throws, the next call recomputes
            // from the table and the remembered value.
            _lastOpId = id;
            return id;
        }
    }

    public IReadOnlyList<QueuedOp> GetPendingOps(string accountId)
    {
        using var connection = db.Open();
        // The inner join on the source folder drops ops whose folder row no longer exists; the
        // left join keeps ops without a target, leaving target_path NULL. Ordering by id, which is
        // allocation order, returns ops in the order they were queued.
        return [.. connection.Query<PendingOpRow>("""
            SELECT p.*, f.path AS folder_path, t.path AS target_path
            FROM pending_ops p
            JOIN folders f ON f.id = p.folder_id
            LEFT JOIN folders t ON t.id = p.target_folder_id
            WHERE f.account_id = @accountId
            ORDER BY p.id
            """, new { accountId }).Select(r => r.ToQueuedOp())];
    }

    public bool RemovePendingOp(long id)
    {
        using var connection = db.Open();
        // True only when a row was actually deleted; unlike CancelPendingOp, this ignores any
        // sending claim.
        return connection.Execute("DELETE FROM pending_ops WHERE id = @id", new { id }) > 0;
    }

    /// <summary>
    /// Ids claimed by BeginSending. It lives in memory only and is read and written under
    /// _sendingLock, which makes a claim and CancelPendingOp's check-and-delete exclusive of each
    /// other.
    /// </summary>
    private readonly HashSet<long> _sending = [];
    private readonly Lock _sendingLock = new();

    /// <summary>
    /// Claims an operation for sending, or reports that it is already gone (cancelled) and must
    /// be skipped. While claimed, <see cref="CancelPendingOp"/> leaves the operation alone.
    /// </summary>
    public bool BeginSending(long id)
    {
        lock (_sendingLock)
        {
            using var connection = db.Open();
            // The existence check and the claim happen under the lock CancelPendingOp also takes,
            // so a cancel either deletes the row before this check, giving false here, or sees the
            // claim afterwards and leaves the row.
            if (connection.ExecuteScalar<long>("SELECT COUNT(*) FROM pending_ops WHERE id = @id", new { id }) == 0)
                return false;

            _sending.Add(id);
            return true;
        }
    }

    /// <summary>
    /// Releases the claim taken by <see cref="BeginSending"/>.
    /// </summary>
    public void EndSending(long id)
    {
        lock (_sendingLock)
            _sending.Remove(id);
    }

    /// <summary>
    /// Cancels a queued change by id, atomically with respect to sending: an operation that has
    /// already been claimed is left to land on the server (and will then flow back through sync),
    /// because silently removing a pending row that is mid-send reverses nothing remote while
    /// promising that it did.
    /// </summary>
    public bool CancelPendingOp(long id)
    {
        lock (_sendingLock)
            return !_sending.Contains(id) && RemovePendingOp(id);
    }

    public IReadOnlySet<uint> GetPendingUids(long folderId)
    {
        using var connection = db.Open();
        // Union of the uids of every queued op for the folder; a uid named by several ops appears
        // once.
        return connection.Query<string>("SELECT uids FROM pending_ops WHERE folder_id = @folderId", new { folderId })
            .SelectMany(ParseUids).ToHashSet();
    }

    /// <summary>
    /// Empty segments are skipped, so an empty string parses to no uids; a non-numeric segment
    /// makes uint.Parse throw FormatException.
    /// </summary>
    private static IEnumerable<uint> ParseUids(string uids) => uids.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse);

    /// <summary>
    /// Drops the mail this store holds for <paramref name="accountId"/>: its folders' messages
    /// and their synchronization state. Sign-out, and nothing else — a sync failure must not
    /// look like sign-out.
    /// </summary>
    public IReadOnlyList<long> ClearAccount(string accountId)
    {
        using var connection = db.Open();
        using var transaction = connection.BeginTransaction();

        // Folder rows themselves are kept and only their messages and sync counters are cleared;
        // the returned ids are the folders that were emptied.
        var folderIds = connection.Query<long>("SELECT id FROM folders WHERE account_id = @accountId", new { accountId }, transaction).ToList();
        connection.Execute("DELETE FROM messages WHERE folder_id IN @folderIds", new { folderIds }, transaction);
        connection.Execute("UPDATE folders SET uidvalidity = NULL, uidnext = NULL, highestmodseq = NULL WHERE id IN @folderIds", new { folderIds }, transaction);

        transaction.Commit();
        return folderIds;
    }

    public void RemoveAccountsExcept(IReadOnlyCollection<string> accountIds)
    {
        using var connection = db.Open();
        // Deletes the folder rows of every account whose id is not in the list.
        connection.Execute("DELETE FROM folders WHERE account_id NOT IN @accountIds", new { accountIds });
    }

    /// <summary>One folder's raw columns.</summary>
    private sealed class FolderRow
    {
        public long Id { get; init; }
        public string AccountId { get; init; } = "";
        public string Path { get; init; } = "";
        public string Name { get; init; } = "";
        public string? ParentPath { get; init; }
        public string? Role { get; init; }
        public long UnreadCount { get; init; }
        public bool Selectable { get; init; }
        public long MessageCount { get; init; }
        public long? Uidvalidity { get; init; }

        /// <summary>
        /// The role text is parsed back to FolderRole by name, matching the ToString written in
        /// ReplaceFolders; a name outside the enum throws. Counts are narrowed to int and
        /// uidvalidity to uint, with NULL kept as null.
        /// </summary>
        public MailFolder ToFolder() => new(
            Id, AccountId, Path, Name, ParentPath, Role is null ? null : Enum.Parse<FolderRole>(Role), (int)UnreadCount, Selectable, (int)MessageCount,
            Uidvalidity is { } v ? (uint)v : null);
    }

    /// <summary>
    /// Filled by Dapper from pending_ops plus the folder_path and target_path aliases of the joined
    /// folder rows.
    /// </summary>
    private sealed class PendingOpRow
    {
        public long Id { get; init; }
        public long FolderId { get; init; }
        public long Uidvalidity { get; init; }
        public long AddFlags { get; init; }
        public long RemoveFlags { get; init; }
        public long? TargetFolderId { get; init; }
        public string TargetPath { get; init; }
        public string Uids { get; init; } = "";
        public string Kind { get; init; } = "";
        public string FolderPath { get; init; } = "";

        /// <summary>
        /// Rebuilds the PendingOp from its stored text forms and narrows uidvalidity back to uint,
        /// pairing it with the source and target paths.
        /// </summary>
        public QueuedOp ToQueuedOp() => new(
            Id, new(FolderId, (uint)Uidvalidity, [.. ParseUids(Uids)], Enum.Parse<PendingOpKind>(Kind), (MessageFlags)AddFlags, (MessageFlags)RemoveFlags, TargetFolderId),
            FolderPath, TargetPath);
    }

    /// <summary>
    /// One messages row as Dapper reads it; the copy_rank column that Search adds has no matching
    /// property and is not mapped.
    /// </summary>
    private sealed class MessageRow
    {
        public long Id { get; init; }
        public long FolderId { get; init; }
        public long Uid { get; init; }
        public string MessageId { get; init; }
        public string Subject { get; init; } = "";
        public string FromName { get; init; }
        public string FromAddress { get; init; }
        public string ToDisplay { get; init; }
        public long DateUnix { get; init; }
        public long Size { get; init; }
        public long Flags { get; init; }
        public bool HasAttachments { get; init; }
        public string Preview { get; init; }
        public long? Category { get; init; }

        /// <summary>
        /// The date is rebuilt from unix seconds with a zero UTC offset, and a NULL category stays
        /// null.
        /// </summary>
        public MessageSummary ToSummary() => new(
            Id, FolderId, (uint)Uid, MessageId, Subject, FromName, FromAddress, ToDisplay, DateTimeOffset.FromUnixTimeSeconds(DateUnix), Size, (MessageFlags)Flags, HasAttachments, Preview, Category is { } c ? (MessageCategory)c : null);
    }
}
