/*
 * Drives folder creation, renaming and deletion, server-side search and message transfer through
 * the App's services against the local mail server. Every test first resets and seeds a mailbox
 * with LiveMail.SeedAsync, then starts a TestApp that has finished its first sync. It then checks
 * results twice: through the app's cache and through a separate MailKit connection to the server.
 * Checks that depend on a later sync are polled with LiveMail.UntilAsync, while checks made right
 * after an awaited call expect that call to have updated the server and cache before returning.
 */
using BrivoTor.Mail.Core.Mail;
using MailKit;
using MessageFlags = MailKit.MessageFlags;

namespace BrivoTor.Mail.Tests;

/// <summary>
/// FolderActions, ServerSearch and MailTransfer as the App wires them, against the local server
/// (test users act2 and act3).
/// </summary>
public sealed class FolderJobsTests
{
    private const string User = "act2";
    private const string Other = "act3";

    [Fact]
    public async Task CreateRenameAndDeleteAFolder_OnTheServerAndInTheCache()
    {
        await LiveMail.SeedAsync(User);
        await using var app = await LiveMail.StartAsync(User);
        var folders = app.Get<IFolderActions>();
        // Reads the cache afresh on each call, so it can be polled.
        bool Cached(string path) => app.Get<IMailCache>().GetFolders().Any(f => f.Path == path);
        // Opens a new connection per call and lists only the direct children of the first personal
        // namespace, where a folder created with no parent is expected to appear.
        async Task<bool> OnServer(string path)
        {
            using var client = await TestServers.ConnectAsync(User);
            return (await client.GetFolder(client.PersonalNamespaces[0]).GetSubfoldersAsync()).Any(f => f.FullName == path);
        }

        // Named afresh each run: TestServers.ResetAsync leaves unsubscribed folders behind.
        var (plans, ideas) = ("Plans " + Environment.TickCount64, "Ideas " + Environment.TickCount64);
        // With no parent, the created folder's path is expected to be the bare name.
        Assert.Equal(plans, await folders.CreateAsync(LiveMail.AccountId(app, User), null, plans));
        // The cache only learns of the new folder later, so this waits instead of asserting.
        await LiveMail.UntilAsync(() => Cached(plans), "the new folder in the cache");

        Assert.Equal(ideas, await folders.RenameAsync(LiveMail.Folder(app, User, plans), ideas));
        // Unlike creation, the rename is expected to show in the cache as soon as RenameAsync
        // returns.
        Assert.True(Cached(ideas) && !Cached(plans));
        Assert.True(await OnServer(ideas) && !await OnServer(plans));

        await folders.DeleteAsync(LiveMail.Folder(app, User, ideas));
        Assert.False(await OnServer(ideas));
        await LiveMail.UntilAsync(() => !Cached(ideas), "the folder gone from the cache");
    }

    [Fact]
    public async Task ServerSearch_FindsBySenderAndBySubject()
    {
        // The two messages differ in both sender and subject, so each query should match exactly
        // one.
        await LiveMail.SeedAsync(User, ("ann@brivotor.test", "Budget"), ("bob@brivotor.test", "Holiday plans"));
        await using var app = await LiveMail.StartAsync(User);
        var inbox = LiveMail.Folder(app, User, "INBOX");
        var cached = LiveMail.Messages(app, User, "INBOX");
        var search = app.Get<IServerSearch>();

        Assert.Equal([cached.Single(m => m.Subject == "Budget").Uid], await search.SearchAsync(inbox, MailSearch.Parse("from:ann")));
        // A lowercase query matching a capitalised subject means the field match is expected to
        // ignore case.
        Assert.Equal([cached.Single(m => m.Subject == "Holiday plans").Uid], await search.SearchAsync(inbox, MailSearch.Parse("subject:holiday")));
    }

    [Fact]
    public async Task MoveToAnotherAccount_KeepsFlagsDateAndPin()
    {
        await LiveMail.SeedAsync(User);
        await LiveMail.SeedAsync(Other, ("ann@brivotor.test", "Travelling"));
        // Flags are set directly on the server before the app starts, so its first sync must carry
        // them into the cache.
        using (var client = await TestServers.ConnectAsync(Other))
        {
            await client.Inbox.OpenAsync(FolderAccess.ReadWrite);
            await client.Inbox.AddFlagsAsync(0, MessageFlags.Seen | MessageFlags.Flagged, true);
        }
        await using var app = await LiveMail.StartAsync(User, Other);
        var message = LiveMail.Messages(app, Other, "INBOX").Single();
        var pins = app.Get<IPinStore>();
        pins.SetPinned(LiveMail.AccountId(app, Other), MessageKey.Of(message), true);

        await app.Get<IMailTransfer>().MoveAsync([message], LiveMail.Folder(app, User, "Archive"), new Progress<TransferProgress>(), default);

        // Found by Message-ID because the target server assigns its own UID.
        var landed = (await LiveMail.OnServerAsync(User, "Archive")).Single(s => s.Envelope.MessageId == message.MessageId);
        // Recent is masked because the server sets it itself; the other flags and the internal
        // date must match what the source held.
        Assert.Equal((MessageFlags.Seen | MessageFlags.Flagged, message.Date), (landed.Flags & ~MessageFlags.Recent, landed.InternalDate));
        Assert.Empty(await LiveMail.OnServerAsync(Other, "INBOX"));
        // No polling: the source is expected to be empty on the server and in the cache once
        // MoveAsync returns.
        Assert.Empty(LiveMail.Messages(app, Other, "INBOX"));
        // The pin is expected to follow the message under the same key to the target account.
        Assert.Contains(MessageKey.Of(message), pins.GetPinned(LiveMail.AccountId(app, User)));
        Assert.Empty(pins.GetPinned(LiveMail.AccountId(app, Other)));
    }

    [Fact]
    public async Task MoveWithinTheAccount_KeepsPinAndReminder_AndIntoTrashLeavesOneCopy()
    {
        await LiveMail.SeedAsync(User, ("ann@brivotor.test", "Keep"), ("bob@brivotor.test", "Bin"));
        await using var app = await LiveMail.StartAsync(User);
        var (account, inbox) = (LiveMail.AccountId(app, User), LiveMail.Messages(app, User, "INBOX"));
        var keep = MessageKey.Of(inbox.Single(m => m.Subject == "Keep"));
        var (pins, reminders, transfer) = (app.Get<IPinStore>(), app.Get<IReminderStore>(), app.Get<IMailTransfer>());
        pins.SetPinned(account, keep, true);
        reminders.Set(new Reminder(account, keep, DateTimeOffset.UtcNow.AddDays(1), "UTC", "Keep", "ann@brivotor.test"));

        await transfer.MoveAsync([inbox.Single(m => m.Subject == "Keep")], LiveMail.Folder(app, User, "Archive"), new Progress<TransferProgress>(), default);
        await transfer.MoveAsync([inbox.Single(m => m.Subject == "Bin")], LiveMail.Folder(app, User, "Trash"), new Progress<TransferProgress>(), default);

        Assert.Contains(keep, pins.GetPinned(account));
        Assert.NotNull(reminders.Get(account, keep));
        // Exactly one message with that subject is in Trash, so the move left no second copy.
        Assert.Single(await LiveMail.OnServerAsync(User, "Trash"), s => s.Envelope.Subject == "Bin");
    }

    [Fact]
    public async Task Refuse_TargetsThatHoldNoMail_SpecialFolders_AndSeparatorsInNames()
    {
        await LiveMail.SeedAsync(User, ("ann@brivotor.test", "Stays"));
        await using var app = await LiveMail.StartAsync(User);
        var inbox = LiveMail.Folder(app, User, "INBOX");
        var folders = app.Get<IFolderActions>();

        // The Outbox is a local view, so moving into it must fail.
        await Assert.ThrowsAsync<MailException>(() => app.Get<IMailTransfer>().MoveAsync(
            LiveMail.Messages(app, User, "INBOX"), LocalMail.OutboxFolder(inbox.AccountId, 0), new Progress<TransferProgress>(), default));
        // Renaming the special INBOX folder is refused.
        await Assert.ThrowsAsync<MailException>(() => folders.RenameAsync(inbox, "Mail"));
        // A slash in a new folder name is refused rather than creating nested folders.
        await Assert.ThrowsAsync<MailException>(() => folders.CreateAsync(inbox.AccountId, null, "a/b"));
        // None of the refused calls removed the seeded message.
        Assert.Single(await LiveMail.OnServerAsync(User, "INBOX"));
    }
}
