/*
 * Tests small text and value helpers used around message lists: quota percentages and levels,
 * previews, subjects, initials, raw headers, quoted HTML, plain-format detection, picture names,
 * data URIs, message keys and new-mail alerts. Each case calls a static helper or record with
 * literal input; Arrived builds a NewMessage that varies only in sender, subject and flags.
 */
using System.Text;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;

namespace BrivoTor.Mail.Tests;

public class MessageTextTests
{
    /// <summary>
    /// 80 percent is the warning level and 95 full; a zero limit counts as 100 percent full, and
    /// use above the limit is capped at 100.
    /// </summary>
    [Theory]
    [InlineData(79, 100, 79, QuotaLevel.Ok)]
    [InlineData(80, 100, 80, QuotaLevel.Warning)]
    [InlineData(95, 100, 95, QuotaLevel.Full)]
    [InlineData(5, 0, 100, QuotaLevel.Full)]
    [InlineData(300, 100, 100, QuotaLevel.Full)]
    public void Quota_use_rounds_to_a_percentage_and_picks_its_level(long used, long limit, int percent, QuotaLevel level)
    {
        var use = new QuotaUse(used, limit);
        Assert.Equal((percent, level), (use.Percent, use.Level));
    }

    [Fact]
    public void The_fullest_quota_is_the_one_the_server_runs_out_of_first()
    {
        QuotaUse storage = new(50, 100), messages = new(90, 100);

        // At 90 of 100 the message quota is fuller than storage at 50 of 100; on a tie the storage
        // quota is returned, and a missing quota is skipped.
        Assert.Same(messages, new MailboxQuota(storage, messages).Fullest);
        Assert.Same(storage, new MailboxQuota(storage, new QuotaUse(50, 100)).Fullest);
        Assert.Same(messages, new MailboxQuota(null, messages).Fullest);
    }

    [Fact]
    public void A_preview_is_the_text_on_one_line_cut_at_200_characters()
    {
        // Runs of spaces, tabs and line breaks collapse into one space and the ends are trimmed.
        Assert.Equal("Hi there, Sam", Previews.From("  Hi\r\n\tthere,\n\n Sam  "));
        // The text is cut at 200 characters, 199 a's and a space, and the trailing space is then
        // trimmed, leaving 199 a's.
        Assert.Equal(new string('a', 199), Previews.From(new string('a', 199) + " b" + new string('c', 50)));
        // A blank subject is shown as (no subject), and any other is shown unchanged.
        Assert.Equal("(no subject)", Subjects.Display(" "));
        Assert.Equal("Hi", Subjects.Display("Hi"));
    }

    /// <summary>
    /// A quoted Last, First name is reversed, an address uses the words of its dotted local part,
    /// one word gives one letter and blank input gives a question mark.
    /// </summary>
    [Theory]
    [InlineData("Sam Lee", "SL")]
    [InlineData("\"Lee, Sam\"", "SL")]
    [InlineData("sam.lee@example.com", "SL")]
    [InlineData("bob", "B")]
    [InlineData("  ", "?")]
    public void Initials_come_from_the_first_and_last_word_of_a_name_or_address(string name, string initials) =>
        Assert.Equal(initials, Initials.Of(name));

    [Fact]
    public void Raw_headers_end_at_the_first_blank_line_and_keep_bytes_that_are_not_utf8()
    {
        // The lone 0xE9 byte is not valid UTF-8, and the expected Café shows it is read as the
        // Latin-1 character rather than replaced.
        byte[] latin = [.. "Subject: Caf"u8, 0xE9, .. "\r\nX: 1\r\n\r\nBody"u8];

        Assert.Equal("Subject: Café\r\nX: 1", RawHeaders.Of(latin));
        // Bare LF line endings also end the headers at the first empty line, and valid UTF-8 is
        // decoded as such.
        Assert.Equal("A: 1\nB: é", RawHeaders.Of(Encoding.UTF8.GetBytes("A: 1\nB: é\n\nbody")));
        // Text decodes the whole message the same way, without cutting at the blank line.
        Assert.Equal("Subject: Café\r\nX: 1\r\n\r\nBody", RawHeaders.Text(latin));
    }

    [Fact]
    public void A_quoted_message_keeps_its_formatting_but_nothing_live()
    {
        var quoted = QuotedHtml.Fragment("<!DOCTYPE html><html><head><title>T</title><style>body{color:red} div.body, tbody{}</style>"
            + "<meta charset=utf-8></head><body class=x><p>Hi</p><iframe src=a></iframe><script>bad()</script><script src=b>"
            + "<link rel=x></body></html>");

        // The doctype, html, head, title, meta, link and body wrappers are dropped, the body
        // selector becomes .quoted while div.body and tbody stay, the closed script is removed,
        // the iframe and unclosed script are renamed so they cannot run, and all is wrapped in a
        // quoted div.
        Assert.Equal("<style>.quoted{color:red} div.body, tbody{}</style><div class=\"quoted\"><p>Hi</p>"
            + "<x-frame src=a></iframe><x-script src=b></div>", quoted);
        // Without a style block only the wrapping div is added.
        Assert.Equal("<div class=\"quoted\"><b>Hi</b></div>", QuotedHtml.Fragment("<head><title>T</title></head><b>Hi</b>"));
    }

    /// <summary>
    /// Bare div, p and br, and a span marked data-signature, count as plain; a style or class
    /// attribute, or an inline tag such as b, makes the body rich.
    /// </summary>
    [Theory]
    [InlineData("<div>Hi</div><p>there<br/></p><br>", true)]
    [InlineData("<span data-signature=\"\"><br>Sam</span>", true)]
    [InlineData("<div style=\"color:red\">Hi</div>", false)]
    [InlineData("<b>Hi</b>", false)]
    [InlineData("<span class=\"x\">Hi</span>", false)]
    public void A_body_is_plain_when_it_has_only_bare_blocks_and_breaks(string html, bool plain) =>
        Assert.Equal(plain, SendFormat.IsPlain(html));

    [Fact]
    public void Pictures_are_named_by_their_type_and_data_addresses_decoded()
    {
        // The file name takes the image subtype as its extension, ignoring case and parameters,
        // and an x- subtype gives no extension.
        Assert.Equal(("picture.jpg", "picture"), (Pictures.FileName("IMAGE/JPEG; name=x"), Pictures.FileName("image/x-unknown")));

        // The base64 data is percent-decoded first, %3D being its padding, giving the two bytes 1
        // and 2.
        Assert.True(Pictures.TryParseDataUri("data:image/png;base64,AQI%3D", out var type, out var data));
        Assert.Equal("image/png", type);
        Assert.Equal([1, 2], data);
        // The scheme matches in any case, a missing type defaults to text/plain and plain data is
        // percent-decoded.
        Assert.True(Pictures.TryParseDataUri("DATA:,a%20b", out type, out data));
        Assert.Equal(("text/plain", "a b"), (type, Encoding.UTF8.GetString(data)));
        // Invalid base64 makes the parse fail, as does any scheme other than data.
        Assert.False(Pictures.TryParseDataUri("data:image/png;base64,!!", out _, out _));
        Assert.False(Pictures.TryParseDataUri("https://x.com/a.png", out _, out _));
    }

    [Fact]
    public void A_message_is_keyed_by_its_message_id_or_else_a_hash_the_same_in_every_time_zone()
    {
        var m = new MessageSummary(1, 1, 1, " <id@x> ", "Hi", null, "bob@y.com", "", new DateTimeOffset(2024, 5, 1, 9, 0, 0, TimeSpan.Zero),
            1, MessageFlags.None, false, null);
        var bare = m with { MessageId = " " };

        // The key is the Message-ID with its surrounding spaces trimmed.
        Assert.Equal("<id@x>", MessageKey.Of(m));
        Assert.False(MessageKey.IsHash(MessageKey.Of(m)));
        Assert.True(MessageKey.IsHash(MessageKey.Of(bare)));
        // With a blank Message-ID the key is a hash that ignores the Id and the date's offset,
        // since the same instant read in another zone gives the same key, but it changes with the
        // subject.
        Assert.Equal(MessageKey.Of(bare), MessageKey.Of(bare with { Id = 2, Date = bare.Date.ToOffset(TimeSpan.FromHours(9)) }));
        Assert.NotEqual(MessageKey.Of(bare), MessageKey.Of(bare with { Subject = "Hi!" }));
    }

    private static NewMessage Arrived(string? name, string? address, string subject, MessageFlags flags = MessageFlags.None) =>
        new(1, null, subject, name, address, "", DateTimeOffset.UnixEpoch, 1, flags, false, null);

    [Fact]
    public void A_new_mail_alert_counts_only_what_arrived_unread()
    {
        // A batch in which every message is already seen gives no alert.
        Assert.Null(NewMailAlert.For([Arrived("Bob", "bob@y.com", "Hi", MessageFlags.Seen)], "me@x.com"));

        var one = NewMailAlert.For([Arrived("Bob", "bob@y.com", "Hi", MessageFlags.Seen), Arrived(" ", "ann@y.com", " ")], "me@x.com")!;
        // With one unread message the title is the address when the name is blank, a blank subject
        // shows NoSubject, and the account address is the attribution.
        Assert.Equal(("ann@y.com", NewMailAlert.NoSubject, "me@x.com"), (one.Title, one.Lines.Single(), one.Attribution));

        // The flagged message has no Seen flag, so all three are unread and counted in the title.
        var three = NewMailAlert.For([Arrived("Bob", null, "A"), Arrived(null, null, "B"), Arrived("Cy", null, "C", MessageFlags.Flagged)], "me@x.com")!;
        Assert.Equal("3 new messages", three.Title);
        // Only the first two appear as lines, and a sender with neither name nor address shows as
        // UnknownSender.
        Assert.Equal(["Bob: A", NewMailAlert.UnknownSender + ": B"], three.Lines);
    }
}
