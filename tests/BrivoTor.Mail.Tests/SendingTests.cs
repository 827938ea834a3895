/*
 * Runs sending end to end against the local test servers through an app started as the real one.
 * IMailSender queues a composed message, the Outbox in IOutboxSender delivers it over SMTP, and
 * the tests read the mailboxes over IMAP to see what arrived. Further tests cover the Answered
 * flag on a replied-to original, drafts saved online and then offline, a send that waits out a
 * server outage, and a message the server refuses.
 */
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Imap;
using MailKit;
using MailKit.Search;

namespace BrivoTor.Mail.Tests;

/// <summary>
/// Sending through the Outbox over SMTP and saving drafts, as the App wires them, against the local servers
/// (test users send1 to send3).
/// </summary>
public sealed class SendingTests
{
    /// <summary>
    /// A draft for the given account that sets only To, subject and body and leaves the other
    /// fields empty.
    /// </summary>
    static Draft Write(string accountId, string to, string subject, string body = "Hello") =>
        new(accountId, to, "", "", subject, body, false, []);

    /// <summary>
    /// Opens its own IMAP connection as the given test user and examines the folder read-only, so
    /// counting sets no flags. It returns the number of matches.
    /// </summary>
    static async Task<int> CountAsync(string user, string path, SearchQuery query)
    {
        using var client = await TestServers.ConnectAsync(user);
        var folder = await client.GetFolderAsync(path);
        await folder.OpenAsync(FolderAccess.ReadOnly);
        return (await folder.SearchAsync(query)).Count;
    }

    [Fact]
    public async Task A_sent_message_arrives_with_a_copy_in_Sent_and_its_recipient_remembered()
    {
        // Both mailboxes are reset, so the counts below start from zero.
        await TestServers.ResetAsync("send1");
        await TestServers.ResetAsync("send2");
        await using var app = await LiveMail.StartAsync("send1");
        var outbox = app.Get<IOutboxSender>();
        // Started as the app starts it. The test then queues one message and asks the Outbox to
        // send that account's queue.
        outbox.Start();

        app.Get<IMailSender>().Send(Write(LiveMail.AccountId(app, "send1"), TestServers.Address("send2"), "Lunch?"), DraftSource.None);
        outbox.Send(LiveMail.AccountId(app, "send1"));

        var subject = SearchQuery.SubjectContains("Lunch?");
        // Delivery and the Sent copy both happen in the background, so each is polled for.
        await LiveMail.UntilAsync(async () => await CountAsync("send2", "INBOX", subject) == 1, "the message in send2's inbox");
        await LiveMail.UntilAsync(async () => await CountAsync("send1", "Sent", subject) == 1, "the copy in Sent");
        var local = app.Get<ILocalMail>();
        // Once the message is filed on the server, the local Outbox and Sent copies must be gone.
        await LiveMail.UntilAsync(() => Task.FromResult(!local.List(LocalMailKind.Outbox).Concat(local.List(LocalMailKind.Sent)).Any()),
            "the local copies to go once filed");
        // Sending also records the recipient in the recipient store.
        Assert.Contains(TestServers.Address("send2"), app.Get<IRecipientStore>().Addresses());
    }

    [Fact]
    public async Task A_reply_marks_the_original_Answered()
    {
        // One message is seeded before the app starts, so the first sync brings it in as the
        // original.
        await LiveMail.SeedAsync("send2", (TestServers.Address("send1"), "Question"));
        await using var app = await LiveMail.StartAsync("send2");
        var original = LiveMail.Messages(app, "send2", "INBOX").Single();
        var id = LiveMail.AccountId(app, "send2");
        var outbox = app.Get<IOutboxSender>();
        outbox.Start();

        // The threading headers are set by hand, and the original is passed to Send as well. After
        // delivery the server's copy of the original must carry the Answered flag.
        var reply = Write(id, TestServers.Address("send1"), "Re: Question", "Yes") with
        {
            InReplyTo = original.MessageId, References = [original.MessageId!],
        };
        app.Get<IMailSender>().Send(reply, DraftSource.None, original);
        outbox.Send(id);

        await LiveMail.UntilAsync(async () => (await LiveMail.OnServerAsync("send2", "INBOX")).Single().Flags!.Value
            .HasFlag(MailKit.MessageFlags.Answered), "the original answered on the server");
    }

    [Fact]
    public async Task A_draft_saved_twice_and_then_offline_leaves_one_draft_on_the_server()
    {
        await TestServers.ResetAsync("send3");
        await using var app = await LiveMail.StartAsync("send3");
        var sender = app.Get<IMailSender>();
        var network = app.Get<Reachability>();
        app.Get<IOutboxSender>().Start();
        var id = LiveMail.AccountId(app, "send3");

        // Each save passes the previous save's result as its source, so the second save replaces
        // the first and the server holds one draft.
        var first = await sender.SaveDraftAsync(Write(id, "", "Plans", "one"), DraftSource.None);
        var second = await sender.SaveDraftAsync(Write(id, "", "Plans", "two"), first);
        Assert.Equal(1, await CountAsync("send3", "Drafts", SearchQuery.All));

        // Offline it is kept on this PC, and once back online the Outbox puts it in place of the one before.
        network.SetNetwork(false);
        // The returned draft carries a local id, which shows it is held on this machine.
        var kept = await sender.SaveDraftAsync(Write(id, "", "Plans", "three"), second);
        Assert.NotNull(kept.LocalId);
        network.SetNetwork(true);

        // The local draft list empties once the Outbox pushes the draft after reconnecting. The
        // server still holds one draft, and that draft is the newest.
        await LiveMail.UntilAsync(() => app.Get<ILocalMail>().List(LocalMailKind.Draft).Count == 0, "the local draft pushed");
        Assert.Equal(1, await CountAsync("send3", "Drafts", SearchQuery.All));
        Assert.Equal(1, await CountAsync("send3", "Drafts", SearchQuery.BodyContains("three")));
    }

    [Fact]
    public async Task A_send_while_the_server_is_down_waits_in_the_Outbox_and_goes_out_after()
    {
        await TestServers.ResetAsync("send1");
        await TestServers.ResetAsync("send3");
        await using var app = await LiveMail.StartAsync("send1");
        var accounts = app.Get<IAccountStore>();
        var account = accounts.GetAll().Single();
        var outbox = app.Get<IOutboxSender>();
        var local = app.Get<ILocalMail>();

        // SMTP is pointed at a closed port so that sending fails as it would with a server that is
        // down.
        accounts.Save(account with { Smtp = new(TestServers.Host, AccountCheckTests.ClosedPort(), TransportSecurity.SslOnConnect) });
        app.Get<IMailSender>().Send(Write(account.Id, TestServers.Address("send3"), "Later"), DraftSource.None);
        await outbox.SendNowAsync(account.Id, CancellationToken.None);
        // A failed connection leaves the message queued with no LastError, unlike the refusal in
        // the last test.
        Assert.Null(Assert.Single(local.List(LocalMailKind.Outbox)).LastError);

        // Saving the unchanged account restores the working SMTP settings, so the next send-now
        // empties the Outbox.
        accounts.Save(account);
        await outbox.SendNowAsync(account.Id, CancellationToken.None);
        Assert.Empty(local.List(LocalMailKind.Outbox));
        await LiveMail.UntilAsync(async () => await CountAsync("send3", "INBOX", SearchQuery.SubjectContains("Later")) == 1,
            "the message in send3's inbox");
    }

    [Fact]
    public async Task A_message_the_server_refuses_is_kept_and_reported_with_the_reason()
    {
        await TestServers.ResetAsync("send1");
        await using var app = await LiveMail.StartAsync("send1");
        var outbox = app.Get<IOutboxSender>();
        (string Subject, string Reason)? refused = null;
        // Refused reports the subject and the server's reason.
        outbox.Refused += (subject, reason) => refused = (subject, reason);
        var id = LiveMail.AccountId(app, "send1");

        // Larger than the server's limit on a message's size.
        var huge = Write(id, TestServers.Address("send2"), "Holiday photos") with
        {
            Attachments = [new ComposeAttachment("photos.zip", new byte[11 * 1024 * 1024])],
        };
        app.Get<IMailSender>().Send(huge, DraftSource.None);
        // The send is awaited, and the assertions below rely on the event having fired by then.
        await outbox.SendNowAsync(id, CancellationToken.None);

        Assert.Equal("Holiday photos", refused?.Subject);
        Assert.Contains("size", refused?.Reason);
        // The refused message stays in the Outbox, and its LastError is the same reason the event
        // gave.
        Assert.Equal(refused?.Reason, Assert.Single(app.Get<ILocalMail>().List(LocalMailKind.Outbox)).LastError);
    }
}
