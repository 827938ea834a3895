/*
 * Runs IMailActions against the local server for one test user and defines LiveMail, the helpers
 * that these tests and the folder-job tests share. Actions change the cache synchronously and
 * queue the server change, so the tests assert the cache right after a call and poll the server.
 * LiveMail resets and seeds a mailbox over MailKit, starts a TestApp and waits for its first full
 * sync. It also reads a folder back from the server and polls a condition until a fixed timeout.
 */
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;
using MailKit;
using MimeKit;
using MailFolder = BrivoTor.Mail.Core.Mail.MailFolder;
using MessageFlags = BrivoTor.Mail.Core.Mail.MessageFlags;
using MessageSummary = BrivoTor.Mail.Core.Mail.MessageSummary;

namespace BrivoTor.Mail.Tests;

/// <summary>
/// MailActions as the App wires it, with the account synced by the sync engine from the local server
/// (test user act1): each change shows in the cache at once and reaches the server through the queue.
/// </summary>
public sealed class MailActionsTests
{
    private const string User = "act1";

    [Fact]
    public async Task MarkReadAndFlag_ReachTheServer()
    {
        await LiveMail.SeedAsync(User, ("ann@brivotor.test", "Read me"));
        await using var app = await LiveMail.StartAsync(User);
        var actions = app.Get<IMailActions>();
        var message = LiveMail.Messages(app, User, "INBOX").Single();

        // These are synchronous calls, and the next line checks the cache before anything has
        // reached the server.
        actions.SetRead([message], true);
        actions.SetFlagged([message], true);

        Assert.Equal(MessageFlags.Seen | MessageFlags.Flagged, LiveMail.Messages(app, User, "INBOX").Single().Flags);
        // Recent is masked because the server manages it.
        await LiveMail.UntilAsync(async () => ((await LiveMail.OnServerAsync(User, "INBOX")).Single().Flags
            & ~MailKit.MessageFlags.Recent) == (MailKit.MessageFlags.Seen | MailKit.MessageFlags.Flagged), "the flags on the server");
    }

    [Fact]
    public async Task Move_LeavesTheFolderAndLandsInTheTarget()
    {
        await LiveMail.SeedAsync(User, ("ann@brivotor.test", "Moving"));
        await using var app = await LiveMail.StartAsync(User);
        var message = LiveMail.Messages(app, User, "INBOX").Single();

        app.Get<IMailActions>().Move([message], LiveMail.Folder(app, User, "Archive"));

        // The message is gone from the inbox in the cache at once, and the server and the target's
        // cache follow later.
        Assert.Empty(LiveMail.Messages(app, User, "INBOX"));
        await LiveMail.UntilAsync(async () => await LiveMail.HoldsAsync(User, "Archive", message)
            && !await LiveMail.HoldsAsync(User, "INBOX", message), "the move on the server");
        await LiveMail.UntilAsync(() => LiveMail.Messages(app, User, "Archive").Any(m => m.MessageId == message.MessageId), "the moved message synced");
    }

    [Fact]
    public async Task Delete_GoesToTrash_ThenForGoodFromTrash()
    {
        await LiveMail.SeedAsync(User, ("ann@brivotor.test", "Unwanted"));
        await using var app = await LiveMail.StartAsync(User);
        var actions = app.Get<IMailActions>();
        var message = LiveMail.Messages(app, User, "INBOX").Single();

        // A message outside Trash is moved to Trash, not deleted, and that move can be undone.
        Assert.False(actions.DeletesPermanently([message]));
        actions.Delete([message]);
        Assert.True(actions.CanUndo);
        MessageSummary? trashed = null;
        // The lambda stores the match so the next step can delete that Trash copy.
        await LiveMail.UntilAsync(() => (trashed = LiveMail.Messages(app, User, "Trash").FirstOrDefault(m => m.MessageId == message.MessageId)) is not null,
            "the message in Trash");

        // From Trash the delete is permanent and leaves nothing to undo.
        Assert.True(actions.DeletesPermanently([trashed!]));
        actions.Delete([trashed!]);
        Assert.False(actions.CanUndo);
        await LiveMail.UntilAsync(async () => !await LiveMail.HoldsAsync(User, "Trash", message)
            && !await LiveMail.HoldsAsync(User, "INBOX", message), "the message gone from the server");
    }

    [Fact]
    public async Task UndoMove_BeforeAndAfterItReachedTheServer()
    {
        await LiveMail.SeedAsync(User, ("ann@brivotor.test", "First"), ("bob@brivotor.test", "Second"));
        await using var app = await LiveMail.StartAsync(User);
        var actions = app.Get<IMailActions>();
        var archive = LiveMail.Folder(app, User, "Archive");
        var first = LiveMail.Messages(app, User, "INBOX").Single(m => m.Subject == "First");

        // Before: the queued change is taken back and the message is in the cache again.
        actions.Move([first], archive);
        // The undo text names the target folder.
        Assert.Equal("Undo move to Archive", actions.UndoDescription);
        var undone = await actions.UndoAsync();
        // The undo reports the message it restored and zero messages it could not find.
        Assert.Equal((first.MessageId, 0), (undone!.Messages.Single().MessageId, undone.NotFound));
        Assert.Contains(LiveMail.Messages(app, User, "INBOX"), m => m.Uid == first.Uid);
        // The queued move was withdrawn rather than sent, so nothing is left pending.
        Assert.Empty(app.Get<ISyncCache>().GetPendingOps(LiveMail.AccountId(app, User)));
        Assert.False(actions.CanUndo);

        // After: the server moves it back, by the UID it reported.
        var second = LiveMail.Messages(app, User, "INBOX").Single(m => m.Subject == "Second");
        actions.Move([second], archive);
        await LiveMail.UntilAsync(() => LiveMail.HoldsAsync(User, "Archive", second), "the move on the server");
        UndoResult? result = null;
        // Polled because a null result from UndoAsync is treated as not ready yet.
        await LiveMail.UntilAsync(async () => (result = await actions.UndoAsync()) is not null, "the undo, once the move finished");
        Assert.Equal(0, result!.NotFound);
        await LiveMail.UntilAsync(async () => !await LiveMail.HoldsAsync(User, "Archive", second)
            && (await LiveMail.OnServerAsync(User, "INBOX")).Count == 2, "the move undone on the server");
    }

    [Fact]
    public async Task Refuses_FoldersNeverSynced_AndTargetsThatHoldNoMail()
    {
        await LiveMail.SeedAsync(User, ("ann@brivotor.test", "Stays"));
        await using var app = await LiveMail.StartAsync(User);
        var actions = app.Get<IMailActions>();
        var message = LiveMail.Messages(app, User, "INBOX").Single();

        // A folder listed but never synced has no UIDVALIDITY to queue a change under.
        var ids = app.Get<ISyncCache>().ReplaceFolders("offline", [new RemoteFolder("INBOX", "Inbox", null, FolderRole.Inbox)]);
        Assert.Throws<MailException>(() => actions.SetRead([message with { FolderId = ids["INBOX"] }], true));

        // The Outbox is a local view, not a mailbox.
        Assert.Throws<MailException>(() => actions.Move([message], LocalMail.OutboxFolder(LiveMail.AccountId(app, User), 0)));
        Assert.Single(LiveMail.Messages(app, User, "INBOX"));
        // Neither refused call left anything to undo.
        Assert.False(actions.CanUndo);
    }
}

/// <summary>The local server's side of a test, and a TestApp synced from it.</summary>
static class LiveMail
{
    /// <summary>
    /// How long UntilAsync waits before giving up.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    /// <summary>Resets the user's mailbox and puts these messages into the inbox.</summary>
    public static async Task SeedAsync(string user, params (string From, string Subject)[] messages)
    {
        // Removes what earlier tests left, so each test starts from the same mailbox.
        await TestServers.ResetAsync(user);
        using var client = await TestServers.ConnectAsync(user);
        foreach (var (from, subject) in messages)
        {
            // Each message gets a fresh Message-ID, since the tests find messages across folders
            // and accounts by it.
            var message = new MimeMessage { Subject = subject, MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId() };
            message.From.Add(MailboxAddress.Parse(from));
            message.To.Add(MailboxAddress.Parse(TestServers.Address(user)));
            message.Body = new TextPart("plain") { Text = subject };
            // A fixed internal date lets a transfer be checked for keeping it.
            await client.Inbox.AppendAsync(new AppendRequest(message, MailKit.MessageFlags.None) { InternalDate = new DateTimeOffset(2024, 3, 1, 10, 0, 0, TimeSpan.Zero) });
        }
        await client.DisconnectAsync(true);
    }

    /// <summary>A TestApp with the users' accounts, started, once every folder of theirs has synced.</summary>
    public static async Task<TestApp> StartAsync(params string[] users)
    {
        var app = new TestApp();
        // The account ids are kept to limit the wait below to these users.
        var ids = users.Select(u => app.AddAccount(u).Id).ToList();
        await app.Get<ISyncEngine>().RestartAsync();
        var cache = app.Get<ISyncCache>();
        await UntilAsync(() =>
        {
            var folders = app.Get<IMailCache>().GetFolders().Where(f => ids.Contains(f.AccountId) && f.Selectable).ToList();
            // Done when each account has at least one selectable folder in the cache and every
            // such folder has a UidNext stored.
            return ids.All(id => folders.Any(f => f.AccountId == id)) && folders.All(f => cache.GetSyncState(f.Id).UidNext is not null);
        }, "the first sync");
        return app;
    }

    public static string AccountId(TestApp app, string user) =>
        app.Get<IAccountStore>().GetAll().Single(a => a.EmailAddress == TestServers.Address(user)).Id;

    public static MailFolder Folder(TestApp app, string user, string path) =>
        app.Get<IMailCache>().GetFolders().Single(f => f.AccountId == AccountId(app, user) && f.Path == path);

    /// <summary>
    /// Sorted by date, newest first.
    /// </summary>
    public static IReadOnlyList<MessageSummary> Messages(TestApp app, string user, string path) =>
        app.Get<IMailCache>().GetMessages(Folder(app, user, path), MessageSortField.Date, descending: true);

    /// <summary>The folder's messages as the server has them now.</summary>
    public static async Task<IList<IMessageSummary>> OnServerAsync(string user, string path)
    {
        using var client = await TestServers.ConnectAsync(user);
        var folder = await client.GetFolderAsync(path);
        await folder.OpenAsync(FolderAccess.ReadOnly);
        // Indexes 0 to -1 fetch every message in the folder.
        return await folder.FetchAsync(0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.Flags
            | MessageSummaryItems.InternalDate | MessageSummaryItems.Envelope);
    }

    public static async Task<bool> HoldsAsync(string user, string path, MessageSummary message) =>
        (await OnServerAsync(user, path)).Any(s => s.Envelope.MessageId == message.MessageId);

    /// <summary>
    /// Wraps a synchronous check so both overloads share one loop.
    /// </summary>
    public static Task UntilAsync(Func<bool> done, string what) => UntilAsync(() => Task.FromResult(done()), what);

    public static async Task UntilAsync(Func<Task<bool>> done, string what)
    {
        var started = DateTime.UtcNow;
        while (!await done())
        {
            // The condition is tried before the clock is checked, so a condition that is already
            // true never times out; retries come every 100 ms.
            if (DateTime.UtcNow - started > Patience) throw new TimeoutException("Waited in vain for " + what);
            await Task.Delay(100);
        }
    }
}
