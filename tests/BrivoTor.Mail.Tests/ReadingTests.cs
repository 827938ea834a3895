/*
 * Runs one end-to-end read: a message with text and html bodies, a file and an attached message
 * that carries its own file is appended to the local test server's inbox, synced into a TestApp,
 * then read through IMessageReader. The checks follow the order a viewer needs: preview, full
 * content, saving an attachment, then cache, raw MIME and the attached message's own contents.
 */
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;
using BrivoTor.Mail.Imap;
using MimeKit;

namespace BrivoTor.Mail.Tests;

/// <summary>Reading a synced message through the MessageReader, against the local servers (user sync3).</summary>
public class ReadingTests
{
    [Fact]
    public async Task A_synced_message_is_read_with_its_attachments_and_kept_for_the_next_read()
    {
        var forwarded = SyncTests.Mail("Inner", "Forwarded words");
        forwarded.Body = new Multipart("mixed") { forwarded.Body, new MimePart("text", "plain") { FileName = "inner.txt", Content = new MimeKit.MimeContent(new MemoryStream("deep"u8.ToArray())) } };
        var builder = new BodyBuilder { TextBody = "Plain words", HtmlBody = "<p>Rich words</p>" };
        builder.Attachments.Add("notes.txt", "attached"u8.ToArray());
        builder.Attachments.Add(new MessagePart { Message = forwarded });
        var sent = SyncTests.Mail("With attachments");
        sent.Body = builder.ToMessageBody();
        // The server mailbox is reset before appending, so the inbox holds exactly the one message
        // the count check waits for.
        await TestServers.ResetAsync("sync3");
        using (var server = await TestServers.ConnectAsync("sync3"))
            await SyncTests.Append(server.Inbox, sent);

        await using var app = new TestApp();
        app.AddAccount("sync3");
        await app.Get<ISyncEngine>().RestartAsync();
        // Until waits for the inbox folder to report one message before the cache is queried.
        await SyncTests.Until(() => SyncTests.Folder(app, FolderRole.Inbox) is { MessageCount: 1 });
        var message = app.Get<IMailCache>().GetMessages(SyncTests.Folder(app, FolderRole.Inbox)!, MessageSortField.Date, true).Single();
        Assert.True(message.HasAttachments);

        var reader = app.Get<IMessageReader>();
        Assert.Equal("Plain words", (await reader.FetchPreviewsAsync([message]))[message.Id]);
        var content = await reader.ReadAsync(message);
        Assert.Equal(("Plain words", "<p>Rich words</p>"), (content.PlainText?.Trim(), content.Html?.Trim()));
        // The attached message is listed under its subject with an .eml extension, and neither
        // body counts as an attachment.
        Assert.Equal(["notes.txt", "Inner.eml"], content.Attachments.Select(a => a.FileName));
        using var saved = new MemoryStream();
        await reader.SaveAttachmentAsync(message, content.Attachments[0], saved);
        Assert.Equal("attached"u8.ToArray(), saved.ToArray());

        // Kept: the second read comes from the cache.
        Assert.True(app.Get<IMailCache>().HasBody(message.Id));
        Assert.Equal("With attachments", MimeMessage.Load(new MemoryStream(await reader.ReadMimeAsync(message))).Subject);
        // Only one attachment is requested yet the result is indexed by 1, so it is keyed by the
        // attachment's index rather than by list position.
        var eml = (await reader.ReadAttachmentsAsync(message, [content.Attachments[1]]))[1];

        // AttachedMessage reads the eml bytes into content of its own, whose single attachment is
        // the inner file.
        var attached = await AttachedMessage.ReadAsync(eml);
        Assert.Equal(("Inner", "Forwarded words"), (attached.Content.Subject, attached.Content.PlainText?.Trim()));
        using var inner = new MemoryStream();
        await attached.SaveAsync(attached.Content.Attachments.Single(), inner, default);
        Assert.Equal("deep"u8.ToArray(), inner.ToArray());
    }
}
