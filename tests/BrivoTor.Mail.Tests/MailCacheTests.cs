/*
 * Exercises MailCache on a real cache.db file in a DataTestFolder. The tests cover folder
 * replacement, listing and counts, search, stored bodies, the pending-change queue, per-folder
 * sync state and sender-based categories. xUnit builds a new instance per test, so each test gets
 * a fresh database whose account "a" holds three folders, and the folder is disposed afterwards.
 * Messages are built with the Message helper and found again by folder id and UID.
 */
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;
using BrivoTor.Mail.Data;

namespace BrivoTor.Mail.Tests;

/// <summary>The mail cache on a real cache.db, made the way App.xaml.cs makes it.</summary>
public sealed class MailCacheTests : IDisposable
{
    private readonly DataTestFolder _folder = new();
    private readonly MailCache _cache;
    /// <summary>
    /// Folder ids keyed by path, as returned by ReplaceFolders.
    /// </summary>
    private readonly IReadOnlyDictionary<string, long> _ids;

    public MailCacheTests()
    {
        _cache = new MailCache(new CacheDatabase(_folder.File("cache.db")));
        _ids = _cache.ReplaceFolders("a", [
            new("INBOX", "Inbox", null, FolderRole.Inbox),
            new("Archive/All", "All", "Archive", FolderRole.AllMail),
            new("Trash", "Trash", null, FolderRole.Trash)]);
    }

    public void Dispose() => _folder.Dispose();

    private long Inbox => _ids["INBOX"];

    /// <summary>
    /// The UID doubles as the day of the month, so a higher UID is a later date and the UID must
    /// stay between 1 and 31; the Message-ID defaults to one built from the UID.
    /// </summary>
    private static NewMessage Message(uint uid, string subject, MessageFlags flags = MessageFlags.None,
        string from = "ann@example.com", MessageCategory? category = null, string? id = null) =>
        new(uid, id ?? $"<{uid}@x>", subject, "Ann", from, "me@example.com",
            new DateTimeOffset(2026, 1, (int)uid, 0, 0, 0, TimeSpan.Zero), 100, flags, false, null, category);

    /// <summary>
    /// The cache's own row id, which body storage is keyed by.
    /// </summary>
    private long IdOf(long folderId, uint uid) => _cache.GetByUids(folderId, [uid]).Single().Id;

    [Fact]
    public void Folders_are_replaced_with_their_roles_and_one_gone_from_the_server_goes_with_its_mail()
    {
        _cache.AddMessages(_ids["Trash"], [Message(1, "old")]);
        // Trash is left out of the new list, so it goes together with its message.
        var again = _cache.ReplaceFolders("a", [
            new("INBOX", "Inbox", null, FolderRole.Inbox),
            new("Archive/All", "All Mail", "Archive", FolderRole.AllMail)]);

        // A folder kept by path keeps its id, and its name is updated.
        Assert.Equal(Inbox, again["INBOX"]);
        Assert.Equal([FolderRole.Inbox, FolderRole.AllMail], _cache.GetFolders().Select(f => f.Role!.Value));
        Assert.Equal("All Mail", _cache.GetFolder(again["Archive/All"])?.Name);
        Assert.Empty(_cache.GetByUids(_ids["Trash"], [1]));
    }

    [Fact]
    public void Messages_are_listed_sorted_paged_unread_only_and_by_category()
    {
        _cache.AddMessages(Inbox, [Message(1, "b", MessageFlags.Seen), Message(2, "C"), Message(3, "a", category: MessageCategory.Social)]);
        var inbox = _cache.GetFolder(Inbox)!;
        uint[] Uids(IEnumerable<MessageSummary> list) => [.. list.Select(m => m.Uid)];

        Assert.Equal([3u, 2, 1], Uids(_cache.GetMessages(inbox, MessageSortField.Date, descending: true)));
        // Subject order ignores case, so a, b, C gives UIDs 3, 1, 2.
        Assert.Equal([3u, 1, 2], Uids(_cache.GetMessages(inbox, MessageSortField.Subject, descending: false)));
        // Newest first is 3, 2, 1; skipping one and taking one leaves 2.
        Assert.Equal([2u], Uids(_cache.GetMessages(inbox, MessageSortField.Date, true, limit: 1, offset: 1)));
        Assert.Equal([3u, 2], Uids(_cache.GetMessages(inbox, MessageSortField.Date, true, unreadOnly: true)));
        // keepUids keeps a read message in an unread-only list.
        Assert.Equal([3u, 2, 1], Uids(_cache.GetMessages(inbox, MessageSortField.Date, true, unreadOnly: true, keepUids: [1])));
        // Messages with no category count as Primary.
        Assert.Equal([2u, 1], Uids(_cache.GetMessages(inbox, MessageSortField.Date, true, category: MessageCategory.Primary)));
        Assert.Equal(new CategoryCount(1, 1), _cache.GetCategoryCounts(Inbox)[MessageCategory.Social]);
    }

    [Fact]
    public void From_To_sorts_the_inbox_by_sender_and_sent_mail_by_recipients()
    {
        _cache.AddMessages(Inbox, [Message(1, "a") with { FromName = "Zed", ToDisplay = "amy@example.com" },
            Message(2, "b") with { FromName = "Bea", ToDisplay = "zoe@example.com" }]);
        var inbox = _cache.GetFolder(Inbox)!;
        uint[] Uids(IEnumerable<MessageSummary> list) => [.. list.Select(m => m.Uid)];

        Assert.Equal([2u, 1], Uids(_cache.GetMessages(inbox, MessageSortField.Sender, descending: false)));
        // In a Sent folder the same sort goes by recipients instead, so the order flips.
        Assert.Equal([1u, 2], Uids(_cache.GetMessages(inbox with { Role = FolderRole.Sent }, MessageSortField.Sender, false)));
    }

    [Fact]
    public void Folder_counts_follow_the_messages_and_their_read_flag()
    {
        (int, int) Counts() => _cache.GetFolder(Inbox) is { } f ? (f.UnreadCount, f.MessageCount) : default;
        _cache.AddMessages(Inbox, [Message(1, "a"), Message(2, "b"), Message(3, "c", MessageFlags.Seen)]);
        Assert.Equal((2, 3), Counts());

        _cache.UpdateFlags(Inbox, [(1, MessageFlags.Seen | MessageFlags.Flagged), (3, MessageFlags.Seen)]);
        // UID 1 became read, and UID 3 was read already.
        Assert.Equal((1, 3), Counts());
        _cache.AddMessages(Inbox, [Message(1, "a")]); // already held: only its flags change
        Assert.Equal((2, 3), Counts());
        _cache.RemoveMessages(Inbox, [2]);
        Assert.Equal((1, 2), Counts());
        _cache.ClearFolder(Inbox);
        Assert.Equal((0, 0), Counts());
    }

    [Fact]
    public void Search_finds_any_field_previews_and_bodies_once_per_message_and_forgets_removed_mail()
    {
        _cache.AddMessages(_ids["Archive/All"], [Message(1, "Quarterly report", id: "<r@x>")]);
        // The same Message-ID is in two folders, so search should list that message once,
        // preferring the inbox copy.
        _cache.AddMessages(Inbox, [Message(1, "Quarterly report", id: "<r@x>"), Message(2, "Lunch", from: "bob@example.com")]);
        _cache.SaveBody(IdOf(Inbox, 2), [1], "the sandwiches are ready");
        _cache.SetPreviews(Inbox, new Dictionary<uint, string> { [1] = "figures attached" });
        string[] Found(string query) =>
            [.. _cache.Search(MailSearch.Parse(query), null, 10).Select(m => $"{(m.FolderId == Inbox ? "inbox" : "other")}:{m.Uid}")];

        Assert.Equal(["inbox:1"], Found("quart"));
        Assert.Equal(["inbox:2"], Found("from:bob"));
        // Both inbox messages match, and the later one, UID 2, comes first.
        Assert.Equal(["inbox:2", "inbox:1"], Found("to:me@example"));
        Assert.Equal(["inbox:2"], Found("sandwich"));
        Assert.Equal(["inbox:1"], Found("figures"));
        // A preview match does not satisfy a subject filter.
        Assert.Empty(Found("subject:figures"));

        _cache.RemoveMessages(Inbox, [1]);
        // With the inbox copy gone, the other folder's copy is found instead.
        Assert.Equal(["other:1"], Found("quart"));
    }

    [Fact]
    public void Bodies_are_kept_until_long_unviewed_and_go_with_their_message()
    {
        _cache.AddMessages(Inbox, [Message(1, "a"), Message(2, "b")]);
        long one = IdOf(Inbox, 1), two = IdOf(Inbox, 2);
        _cache.SaveBody(one, [1, 2], "one");
        _cache.SaveBody(two, [3], "two");
        // A body for a row id that no message holds is not kept.
        _cache.SaveBody(two + 100, [4], "gone meanwhile");
        Assert.Equal([1, 2], _cache.GetBody(one));
        Assert.False(_cache.HasBody(two + 100));

        // Nothing was viewed a month ago, so nothing goes.
        Assert.Equal(0, _cache.DeleteBodiesViewedBefore(DateTimeOffset.UtcNow.AddDays(-30)));
        _cache.RemoveMessages(Inbox, [2]);
        // Removing UID 2 took its body with it, so only the first body is left to expire.
        Assert.Equal(1, _cache.DeleteBodiesViewedBefore(DateTimeOffset.UtcNow.AddMinutes(1)));
        Assert.False(_cache.HasBody(one));
    }

    [Fact]
    public void Pending_changes_are_queued_listed_cancelled_unless_sending_and_counted_in_the_file()
    {
        var path = _folder.File("cache.db");
        // 7 is the UIDVALIDITY the change was queued under.
        var flag = _cache.AddPendingOp(new(Inbox, 7, [1, 2], PendingOpKind.SetFlags, AddFlags: MessageFlags.Seen));
        var move = _cache.AddPendingOp(new(Inbox, 7, [3], PendingOpKind.Move, TargetFolderId: _ids["Trash"]));

        var queued = _cache.GetPendingOps("a");
        Assert.Equal([(flag, "INBOX", (string?)null), (move, "INBOX", "Trash")], queued.Select(q => (q.Id, q.FolderPath, (string?)q.TargetPath)));
        Assert.Equal((PendingOpKind.SetFlags, MessageFlags.Seen, 7u), (queued[0].Op.Kind, queued[0].Op.AddFlags, queued[0].Op.UidValidity));
        Assert.Equal([1u, 2, 3], _cache.GetPendingUids(Inbox).Order().ToArray());
        // Counted straight from the file, without going through the cache.
        Assert.Equal(2, CacheDatabase.PendingOpsIn(path));

        Assert.True(_cache.BeginSending(flag));
        Assert.False(_cache.CancelPendingOp(flag)); // on its way already
        _cache.EndSending(flag);
        Assert.True(_cache.CancelPendingOp(flag));
        Assert.False(_cache.BeginSending(flag)); // cancelled: skipped

        _cache.ReplaceFolders("a", [new("INBOX", "Inbox", null, FolderRole.Inbox)]); // the move's target is gone, and the move with it
        // The flag change was cancelled and the move went with its target, so none remain.
        Assert.Equal(0, CacheDatabase.PendingOpsIn(path));
        // A missing file, or one that is not a cache, gives null rather than a count.
        Assert.Null(CacheDatabase.PendingOpsIn(_folder.File("none.db")));
        File.WriteAllText(_folder.File("text.db"), string.Concat(Enumerable.Repeat("not a cache. ", 512)));
        Assert.Null(CacheDatabase.PendingOpsIn(_folder.File("text.db")));
    }

    [Fact]
    public void The_sync_state_provider_path_and_missing_messages_are_kept_per_folder()
    {
        _cache.AddMessages(Inbox, [Message(1, "a"), Message(2, "b") with { Preview = "seen" }, Message(3, "c")]);
        _cache.SaveSyncState(Inbox, new FolderSyncState(7, 4, 99, 0));
        Assert.Equal(new FolderSyncState(7, 4, 99, 3), _cache.GetSyncState(Inbox)); // the count is the cache's
        // A different UIDVALIDITY, 8, marks the folder stale.
        Assert.Equal((false, true), (_cache.IsStale(Inbox, 7), _cache.IsStale(Inbox, 8)));
        Assert.Null(_cache.ProviderPathOf(Inbox));
        _cache.SetProviderPath(Inbox, "INBOX");
        Assert.Equal("INBOX", _cache.ProviderPathOf(Inbox));

        // Keeps only the listed UIDs, so 1 goes and 9, which is not held, is ignored.
        _cache.RemoveMissing(Inbox, [2, 3, 9]);
        // UID 2 has a preview, so only 3 still needs one.
        Assert.Equal([3u], _cache.UidsWithoutPreview(Inbox));
        _cache.ClearFolder(Inbox);
        Assert.Equal(FolderSyncState.Empty, _cache.GetSyncState(Inbox));
        Assert.False(_cache.IsStale(Inbox, 8)); // nothing held under any numbering
    }

    [Fact]
    public void Mail_from_a_known_sender_is_primary_and_a_message_id_finds_the_copy_outside_all_mail()
    {
        _cache.AddMessages(_ids["Archive/All"], [Message(5, "x", category: MessageCategory.Promotions, id: "<m@x>")]);
        _cache.AddMessages(Inbox, [Message(1, "x", category: MessageCategory.Promotions, id: "<m@x>"), Message(2, "y", from: "bob@example.com")]);
        // Of the two copies, the one outside All Mail is returned.
        Assert.Equal(Inbox, _cache.FindByMessageId("a", "<m@x>")?.FolderId);

        // The sender is given with spaces and in capitals, and 2 is expected, the number of
        // messages from that address across both folders.
        Assert.Equal(2, _cache.Set([" ANN@example.com "]));
        _cache.SetCategories(Inbox, [(1, MessageCategory.Social), (2, MessageCategory.Social)]);
        _cache.AddMessages(Inbox, [Message(3, "z", category: MessageCategory.Social)]);
        // The known sender's messages stay Primary even when set or added as Social, while the
        // other sender's message takes Social.
        Assert.Equal([MessageCategory.Primary, MessageCategory.Social, MessageCategory.Primary],
            _cache.GetByUids(Inbox, [1, 2, 3]).OrderBy(m => m.Uid).Select(m => m.Category!.Value));
    }
}
