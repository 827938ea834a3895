/*
 * Runs the sync engine against the local IMAP test server as the app starts it, and checks what
 * lands in the mail and sync caches. The tests cover folders and their roles, messages with flags,
 * categories and previews, quota, the refill after a folder is numbered anew, resumed half-done
 * folder syncs, new-mail events, changes made elsewhere while idling, and a rejected password.
 * Each test resets a test user's mailbox and fills it over its own MailKit connection. It then
 * starts a TestApp and polls with Until, because sync runs in the background.
 */
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;
using BrivoTor.Mail.Imap;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using MailFolder = BrivoTor.Mail.Core.Mail.MailFolder;
using MessageFlags = BrivoTor.Mail.Core.Mail.MessageFlags;

namespace BrivoTor.Mail.Tests;

/// <summary>The sync engine started as the App starts it, against the local servers (users sync1 to sync3).</summary>
public class SyncTests
{
    /// <summary>
    /// A plain-text message from the given sender to the "me" address at the test domain, used to
    /// seed mailboxes.
    /// </summary>
    internal static MimeMessage Mail(string subject, string text = "Hello there", string from = "someone@example.org")
    {
        var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = text } };
        message.From.Add(MailboxAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse("me@" + TestServers.Domain));
        return message;
    }

    /// <summary>
    /// Appends the message with the given flags, so a message can arrive already read.
    /// </summary>
    internal static Task Append(IMailFolder folder, MimeMessage message, MailKit.MessageFlags flags = MailKit.MessageFlags.None) =>
        folder.AppendAsync(new AppendRequest(message, flags));

    /// <summary>Waits until the condition holds, for at most the given time.</summary>
    internal static async Task Until(Func<bool> done, int seconds = 20)
    {
        // Polls every 100 ms. Failing the assertion at the deadline turns a hang into a test
        // failure.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// The first cached folder with the role, or null before sync has created it.
    /// </summary>
    internal static MailFolder? Folder(TestApp app, FolderRole role) =>
        app.Get<IMailCache>().GetFolders().FirstOrDefault(f => f.Role == role);

    [Fact]
    public async Task An_account_syncs_its_folders_with_roles_messages_flags_categories_previews_and_quota()
    {
        await TestServers.ResetAsync("sync1");
        FolderSyncState onServer;
        using (var server = await TestServers.ConnectAsync("sync1"))
        {
            var bulk = Mail("Sale", "Everything must go");
            // This message carries a List-Unsubscribe header and is expected under Promotions. The
            // other message is expected under Primary.
            bulk.Headers.Add("List-Unsubscribe", "<mailto:off@shop.example>");
            await Append(server.Inbox, bulk);
            await Append(server.Inbox, Mail("Read already"), MailKit.MessageFlags.Seen);
            var root = server.GetFolder(server.PersonalNamespaces[0]);
            await root.CreateAsync("Projects", true);
            // A folder with the settings-sync folder's name is created and filled. It must not
            // appear in the cached folder list below.
            await Append(await root.CreateAsync("BrivoTor Mail Sync", true), Mail("settings"));
            // The server's UIDVALIDITY, UIDNEXT, HIGHESTMODSEQ and count are read, to compare with
            // the state sync saves.
            await server.Inbox.StatusAsync(StatusItems.Count | StatusItems.HighestModSeq | StatusItems.UidNext | StatusItems.UidValidity);
            onServer = new(server.Inbox.UidValidity, server.Inbox.UidNext?.Id, server.Inbox.HighestModSeq, server.Inbox.Count);
        }

        await using var app = new TestApp();
        app.AddAccount("sync1");
        MailboxQuota? quota = null;
        var sync = app.Get<ISyncEngine>();
        // Quota arrives by event, so it is captured for the wait below.
        sync.QuotaChanged += (_, q) => quota = q;
        await sync.RestartAsync();

        // Saved as the server states it, so the next pass can find the folder unchanged.
        await Until(() => Folder(app, FolderRole.Inbox) is { } inbox && app.Get<ISyncCache>().GetSyncState(inbox.Id) == onServer && quota is not null);
        var folders = app.Get<IMailCache>().GetFolders();
        // Seven folders are expected. Six of them get their role by name, while the user folder
        // Projects gets none.
        Assert.Equal(["Archive", "Drafts", "Inbox", "Junk", "Projects", "Sent", "Trash"], folders.Select(f => f.Name).Order());
        Assert.Equal([FolderRole.Inbox, FolderRole.Drafts, FolderRole.Sent, FolderRole.Trash, FolderRole.Junk, FolderRole.Archive],
            new[] { "Inbox", "Drafts", "Sent", "Trash", "Junk", "Archive" }.Select(n => folders.Single(f => f.Name == n).Role));
        Assert.Null(folders.Single(f => f.Name == "Projects").Role);

        var inbox = Folder(app, FolderRole.Inbox)!;
        // Only the message appended without Seen counts as unread.
        Assert.Equal(1, inbox.UnreadCount);
        var messages = app.Get<IMailCache>().GetMessages(inbox, MessageSortField.Subject, false);
        Assert.Equal(("Read already", MessageFlags.Seen, MessageCategory.Primary), (messages[0].Subject, messages[0].Flags, messages[0].Category));
        Assert.Equal(("Sale", MessageFlags.None, MessageCategory.Promotions), (messages[1].Subject, messages[1].Flags, messages[1].Category));
        Assert.Equal("Everything must go", messages[1].Preview);
        // The quota limit is expected to be 100 MiB in bytes.
        Assert.Equal(100L * 1024 * 1024, quota!.Storage!.Limit);
    }

    [Fact]
    public async Task A_folder_numbered_anew_on_the_server_is_refilled_in_the_same_pass()
    {
        await TestServers.ResetAsync("sync1");
        using var server = await TestServers.ConnectAsync("sync1");
        var root = server.GetFolder(server.PersonalNamespaces[0]);
        // Projects is seeded and the test waits until sync has cached its one message, so the next
        // change has to replace what is cached.
        await Append(await root.CreateAsync("Projects", true), Mail("Old"));
        await using var app = new TestApp();
        app.AddAccount("sync1");
        var sync = app.Get<ISyncEngine>();
        await sync.RestartAsync();
        MailFolder? Projects() => app.Get<IMailCache>().GetFolders().FirstOrDefault(f => f.Name == "Projects");
        await Until(() => Projects() is { MessageCount: 1 });

        // The folder is deleted and created again, which the server numbers anew. One requested
        // sync must drop the old message and fetch both new ones.
        await (await root.GetSubfolderAsync("Projects")).DeleteAsync();
        var again = await root.CreateAsync("Projects", true);
        await Append(again, Mail("New one"));
        await Append(again, Mail("New two"));
        sync.RequestSync(Projects()!);

        await Until(() => Projects() is { MessageCount: 2 });
        Assert.Equal(["New one", "New two"], app.Get<IMailCache>().GetMessages(Projects()!, MessageSortField.Subject, false).Select(m => m.Subject));
    }

    /// <summary>sync1's inbox emptied and given this many messages, and an empty Projects folder, each with its row in
    /// the app's cache, and a FolderSynchronizer to sync them on the test's own connection.</summary>
    static async Task<(FolderSynchronizer Folders, IMailFolder Projects, ISyncCache Cache, IReadOnlyDictionary<string, long> Ids)> FoldersAsync(
        TestApp app, ImapClient server, int inInbox)
    {
        await TestServers.ResetAsync("sync1");
        // The inbox is filled with numbered messages.
        for (int i = 0; i < inInbox; i++) await Append(server.Inbox, Mail($"Mail {i}"));
        var projects = await server.GetFolder(server.PersonalNamespaces[0]).CreateAsync("Projects", true);
        var cache = app.Get<ISyncCache>();
        // Both folders are registered in the cache by hand. ReplaceFolders returns each path's
        // cache id, so FolderSynchronizer can be driven directly, without the engine.
        return (new FolderSynchronizer(cache), projects, cache, cache.ReplaceFolders("sync1", [new("INBOX", "Inbox", null, FolderRole.Inbox), new("Projects", "Projects", null, null)]));
    }

    [Fact]
    public async Task A_folder_left_half_synced_is_finished_when_opened_again_after_another_folder()
    {
        await using var app = new TestApp();
        using var server = await TestServers.ConnectAsync("sync1");
        var (folders, projects, cache, ids) = await FoldersAsync(app, server, 60);
        // The callback below answers false on its first call and true on every later call. With
        // it, the first inbox sync returns false and leaves the folder half-done.
        int batches = 0;

        Assert.False(await folders.SyncAsync(server.Inbox, ids["INBOX"], () => { }, null, false, null, () => batches++ > 0, default));
        // Syncing another folder in between must not lose the inbox's progress. The third call
        // finishes the inbox, and all 60 messages are cached.
        Assert.True(await folders.SyncAsync(projects, ids["Projects"], () => { }, null, false, null, () => false, default));
        Assert.True(await folders.SyncAsync(server.Inbox, ids["INBOX"], () => { }, null, false, null, () => false, default));
        Assert.Equal(60, cache.GetFlags(ids["INBOX"]).Count);
    }

    [Fact]
    public async Task A_folder_whose_UIDNEXT_fell_is_synced_anew()
    {
        await using var app = new TestApp();
        using var server = await TestServers.ConnectAsync("sync1");
        var (folders, _, cache, ids) = await FoldersAsync(app, server, 2);
        Assert.True(await folders.SyncAsync(server.Inbox, ids["INBOX"], () => { }, null, false, null, () => false, default));
        // The saved UIDNEXT above the server's, as after the server numbered the folder again from a lower start.
        var synced = cache.GetSyncState(ids["INBOX"]);
        cache.SaveSyncState(ids["INBOX"], synced with { UidNext = synced.UidNext + 100 });
        await server.Inbox.OpenAsync(FolderAccess.ReadWrite);
        // The message at index 0 is expunged, leaving one on the server. Because the saved UIDNEXT
        // lies above the server's, the sync must start anew and cache exactly one message.
        await server.Inbox.AddFlagsAsync(0, MailKit.MessageFlags.Deleted, true);
        await server.Inbox.ExpungeAsync();

        Assert.True(await folders.SyncAsync(server.Inbox, ids["INBOX"], () => { }, null, false, null, () => false, default));
        Assert.Equal(1, cache.GetFlags(ids["INBOX"]).Count);
    }

    [Fact]
    public async Task The_first_pass_reports_no_mail_as_new_but_what_arrives_later_it_does()
    {
        await TestServers.ResetAsync("sync2");
        using (var server = await TestServers.ConnectAsync("sync2"))
            await Append(server.Inbox, Mail("Already there"));
        await using var app = new TestApp();
        app.AddAccount("sync2");
        var arrived = new List<NewMessage>();
        var sync = app.Get<ISyncEngine>();
        sync.InboxMailArrived += (_, messages) => { lock (arrived) arrived.AddRange(messages); };
        await sync.RestartAsync();
        // A saved UIDNEXT shows that the first pass is over, and the message that was already
        // there must not be reported.
        await Until(() => Folder(app, FolderRole.Inbox) is { } inbox && app.Get<ISyncCache>().GetSyncState(inbox.Id).UidNext is not null);

        using (var server = await TestServers.ConnectAsync("sync2"))
            await Append(server.Inbox, Mail("Later"));

        await Until(() => { lock (arrived) return arrived.Count > 0; });
        // Only the message appended after the first pass is reported.
        Assert.Equal(["Later"], arrived.Select(m => m.Subject));
    }

    /// <summary>An app syncing sync2, whose inbox holds one unread message, once the first pass is over and it idles.</summary>
    static async Task<TestApp> IdlingAsync()
    {
        await TestServers.ResetAsync("sync2");
        using (var server = await TestServers.ConnectAsync("sync2"))
            await Append(server.Inbox, Mail("First"));
        var app = new TestApp();
        app.AddAccount("sync2");
        // Starts as empty, not null, so the wait below needs an ActivityChanged to null, which
        // marks the engine as idle.
        string? activity = "";
        var sync = app.Get<ISyncEngine>();
        sync.ActivityChanged += (_, a) => activity = a;
        await sync.RestartAsync();
        await Until(() => Folder(app, FolderRole.Inbox) is { MessageCount: 1 } && activity is null);
        // The caller owns the returned app and disposes it.
        return app;
    }

    [Fact]
    public async Task Mail_delivered_while_idle_arrives()
    {
        await using var app = await IdlingAsync();
        var arrived = new List<NewMessage>();
        app.Get<ISyncEngine>().InboxMailArrived += (_, messages) => { lock (arrived) arrived.AddRange(messages); };

        using (var server = await TestServers.ConnectAsync("sync2"))
            await Append(server.Inbox, Mail("Later"));

        await Until(() => { lock (arrived) return arrived.Any(m => m.Subject == "Later"); });
        // The new message is counted in the cached inbox too.
        Assert.Equal(2, Folder(app, FolderRole.Inbox)!.MessageCount);
    }

    [Fact]
    public async Task A_message_read_elsewhere_is_read_in_the_cache_too()
    {
        await using var app = await IdlingAsync();
        using (var server = await TestServers.ConnectAsync("sync2"))
        {
            await server.Inbox.OpenAsync(FolderAccess.ReadWrite);
            // Another client marks the message Seen, and the idling app must bring that flag into
            // the cache.
            await server.Inbox.AddFlagsAsync(0, MailKit.MessageFlags.Seen, true);
        }

        await Until(() => Folder(app, FolderRole.Inbox)!.UnreadCount == 0);
        var inbox = Folder(app, FolderRole.Inbox)!;
        Assert.Equal(MessageFlags.Seen, app.Get<IMailCache>().GetMessages(inbox, MessageSortField.Date, true).Single().Flags);
    }

    [Fact]
    public async Task A_message_deleted_elsewhere_leaves_the_cache_and_its_list_is_told()
    {
        await using var app = await IdlingAsync();
        var inbox = Folder(app, FolderRole.Inbox)!;
        var changed = new List<long>();
        app.Get<ISyncEngine>().MessagesChanged += id => { lock (changed) changed.Add(id); };
        using (var server = await TestServers.ConnectAsync("sync2"))
        {
            await server.Inbox.OpenAsync(FolderAccess.ReadWrite);
            await server.Inbox.AddFlagsAsync(0, MailKit.MessageFlags.Deleted, true);
            await server.Inbox.ExpungeAsync();
        }

        // MessagesChanged carries the inbox's cache id once the expunged message has left the
        // cache.
        await Until(() => { lock (changed) return changed.Contains(inbox.Id); });
        Assert.Equal(0, Folder(app, FolderRole.Inbox)!.MessageCount);
    }

    [Fact]
    public async Task A_wrong_password_is_the_accounts_problem()
    {
        await using var app = new TestApp();
        // The account is added with a wrong password.
        var account = app.AddAccount("sync2", "not the password");
        var problems = new List<(string, AccountProblem?)>();
        var sync = app.Get<ISyncEngine>();
        sync.AccountStatusChanged += (id, problem) => { lock (problems) problems.Add((id, problem)); };
        await sync.RestartAsync();

        await Until(() => { lock (problems) return problems.Count > 0; });
        Assert.Equal(account.Id, problems[0].Item1);
        // The rejection is reported against this account with a plain message, and the account
        // still counts as reachable, so a bad password is not treated as a network failure.
        Assert.Equal("The username or password was rejected.", problems[0].Item2?.Message);
        Assert.True(app.Get<IReachability>().IsReachable(account.Id));
        // An action's own sign-in fails the same way, not as MailKit's error.
        var refused = await Assert.ThrowsAsync<MailException>(() => app.Get<IFolderActions>().CreateAsync(account.Id, null, "Plans"));
        Assert.Equal("The username or password was rejected.", refused.Message);
    }
}
