/*
 * Builds drafts through MimeBuilder.Build and checks the resulting MimeMessage, then checks
 * OutboxSender.TriedNow's retry choice. The Draft helper fixes the account, subject and empty copy
 * lists, so each test varies only body, format, recipient and extra fields through a with
 * expression.
 */
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Imap;

namespace BrivoTor.Mail.Tests;

/// <summary>How a draft becomes the message that is sent, and when the Outbox tries a row again.</summary>
public class MimeBuilderTests
{
    /// <summary>
    /// The account comes from the shared test server setup, and its address is the expected From.
    /// </summary>
    static readonly BrivoTor.Mail.Core.Accounts.Account Account = TestServers.Account("send1");

    static Draft Draft(string body, bool html = false, string to = "a@brivotor.test") =>
        new(Account.Id, to, "", "", "Hello", body, html, []);

    [Fact]
    public void A_plain_draft_is_text_with_its_attachments_from_the_account()
    {
        var message = MimeBuilder.Build(Account, Draft("Hi there") with
        {
            Attachments = [new ComposeAttachment("notes.txt", "x"u8.ToArray())],
        }, strict: true);

        Assert.Equal(TestServers.Address("send1"), message.From.Mailboxes.Single().Address);
        Assert.Equal("Hi there", message.TextBody);
        Assert.Null(message.HtmlBody);
        Assert.Equal("notes.txt", message.Attachments.Single().ContentDisposition.FileName);
    }

    [Fact]
    public void A_pasted_picture_goes_inline_by_content_id()
    {
        // The pasted data URI picture becomes its own image/png part referred to by cid, and a
        // text body is derived from the html.
        var message = MimeBuilder.Build(Account,
            Draft("<p>Look</p><img src=\"data:image/png;base64,iVBORw0KGgo=\">", html: true), strict: true);

        var picture = Assert.Single(message.BodyParts, p => p.ContentType.MimeType == "image/png");
        Assert.Contains($"src=\"cid:{picture.ContentId}\"", message.HtmlBody);
        Assert.DoesNotContain("data:", message.HtmlBody);
        Assert.Contains("Look", message.TextBody);
    }

    [Fact]
    public void A_reply_carries_the_thread_headers()
    {
        var message = MimeBuilder.Build(Account,
            Draft("Yes") with { InReplyTo = "b@x", References = ["a@x", "b@x"] }, strict: true);

        Assert.Equal("b@x", message.InReplyTo);
        Assert.Equal(["a@x", "b@x"], message.References);
    }

    [Fact]
    public void A_bad_address_stops_a_send_but_stays_as_typed_in_a_draft()
    {
        // With strict set an unparsable recipient throws MailException, while without it the To
        // header is written exactly as typed, the bad part included.
        Assert.Throws<MailException>(() => MimeBuilder.Build(Account, Draft("x", to: "not an address"), strict: true));

        var draft = MimeBuilder.Build(Account, Draft("x", to: "a@brivotor.test; not an address"), strict: false);
        Assert.Equal("a@brivotor.test; not an address", draft.Headers[MimeKit.HeaderId.To]);
    }

    /// <summary>
    /// A row with an error is tried only on a run that includes refused rows, a clean Outbox row is
    /// tried, and a Sent row waiting to be filed is tried even without that flag.
    /// </summary>
    [Theory]
    [InlineData(LocalMailKind.Outbox, null, false, true)]
    [InlineData(LocalMailKind.Outbox, "refused", false, false)]
    [InlineData(LocalMailKind.Outbox, "refused", true, true)]
    [InlineData(LocalMailKind.Sent, "no Sent folder", false, true)]
    public void Refused_rows_wait_for_a_full_run_but_filing_is_always_retried(
        LocalMailKind kind, string? lastError, bool refusedToo, bool tried) =>
        Assert.Equal(tried, OutboxSender.TriedNow(kind, lastError, refusedToo));
}
