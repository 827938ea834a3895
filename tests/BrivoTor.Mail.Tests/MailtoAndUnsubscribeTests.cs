/*
 * Tests how mailto links and List-Unsubscribe headers are parsed, and how UnsubscribeRule picks an
 * action and builds the request. WithUnsubscribe builds a minimal MessageContent in which only the
 * parsed header and an optional DMARC check vary, so the Decide cases differ in just those two
 * inputs.
 */
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Tests;

public class MailtoAndUnsubscribeTests
{
    private static MessageContent WithUnsubscribe(string? header, string? dmarc) =>
        new("News", [new("", "news@y.com")], [], [new("", "me@x.com")], [], [], DateTimeOffset.UnixEpoch, null, "",
            new Dictionary<string, InlineImage>(), [], null, [], false,
            new(null, null, null, dmarc is null ? null : new AuthCheck(dmarc, "y.com", "")), ListUnsubscribe.Parse(header));

    [Fact]
    public void A_mailto_link_yields_its_recipients_and_decoded_fields()
    {
        // Leading spaces and an upper-case scheme with slashes are accepted, the empty entry after
        // the trailing comma is skipped, a to= field adds to the recipients in the path, and
        // unknown or valueless fields are ignored.
        var link = MailtoLink.Parse(" MAILTO://a@x.com,%20b+tag@x.com,?to=c@x.com&CC=d@x.com&bcc=e@x.com"
            + "&subject=Hi%20there%0D%0Aagain&body=Line%201%0D%0ALine%202%09end&x=ignored&novalue")!;

        Assert.Equal(["a@x.com", "b+tag@x.com", "c@x.com"], link.To);
        Assert.Equal(["d@x.com"], link.Cc);
        Assert.Equal(["e@x.com"], link.Bcc);
        // An encoded CR LF in the subject becomes one space, while the body keeps it as a bare
        // newline and keeps the tab.
        Assert.Equal("Hi there again", link.Subject);
        Assert.Equal("Line 1\nLine 2\tend", link.Body);
        // A link with any other scheme gives null.
        Assert.Null(MailtoLink.Parse("https://x.com/?to=a@x.com"));
    }

    [Fact]
    public void Control_characters_never_reach_a_recipient_or_the_subject()
    {
        // The cc value carries an encoded line break followed by a Bcc header, checking that
        // decoding cannot start a new header.
        var link = MailtoLink.Parse("mailto:a%00b%1B@x.com?subject=%07Hi%0Dthere&cc=c%0D%0ABcc:%20d@x.com")!;

        // The %00 and %1B bytes are removed outright rather than turned into spaces.
        Assert.Equal(["ab@x.com"], link.To);
        // The CR LF inside the cc value becomes a single space, leaving one harmless address
        // string.
        Assert.Equal(["c Bcc: d@x.com"], link.Cc);
        // The %07 byte is dropped and the lone %0D becomes a space.
        Assert.Equal("Hi there", link.Subject);
    }

    [Fact]
    public void The_unsubscribe_header_keeps_the_first_usable_mailto_and_the_first_web_page()
    {
        // The ftp entry and the empty mailto are passed over, the folded line break inside the
        // https address is removed, and the later http link is ignored because a web page was
        // already found.
        var both = ListUnsubscribe.Parse("<ftp://x.com/u>, <mailto:>, <mailto:unsub@y.com?subject=stop>, <https://y.com/u?\r\n id=1>, <http://y.com/2>")!;

        Assert.Equal(["unsub@y.com"], both.Mailto!.To);
        Assert.Equal("stop", both.Mailto.Subject);
        Assert.Equal("https://y.com/u?id=1", both.Web!.ToString());
        // A value without angle brackets is still read as one link.
        Assert.Equal("https://y.com/bare", ListUnsubscribe.Parse("https://y.com/bare")!.Web!.ToString());
        // With no usable entry the whole header parses to null, as it does for blank input.
        Assert.Null(ListUnsubscribe.Parse("<mailto:>"));
        Assert.Null(ListUnsubscribe.Parse(" "));
    }

    /// <summary>
    /// Email is chosen on a DMARC pass, the web page on a fail, and a header with only a mailto
    /// entry and no DMARC result gives no action.
    /// </summary>
    [Theory]
    [InlineData(null, "pass", UnsubscribeAction.None)]
    [InlineData("<mailto:u@y.com>, <https://y.com/u>", "pass", UnsubscribeAction.Email)]
    [InlineData("<mailto:u@y.com>, <https://y.com/u>", "fail", UnsubscribeAction.Web)]
    [InlineData("<mailto:u@y.com>", null, UnsubscribeAction.None)]
    public void Email_is_used_only_when_dmarc_passed_otherwise_the_web_page(string? header, string? dmarc, UnsubscribeAction expected) =>
        Assert.Equal(expected, UnsubscribeRule.Decide(WithUnsubscribe(header, dmarc)));

    [Fact]
    public void The_unsubscribe_request_says_unsubscribe_where_the_link_says_nothing()
    {
        var plain = UnsubscribeRule.Request("acc", MailtoLink.Parse("mailto:u@y.com,v@y.com")!);
        var given = UnsubscribeRule.Request("acc", MailtoLink.Parse("mailto:u@y.com?subject=Remove%20me&body=id%3D7")!);

        // The recipients are joined with a comma and a space, and a missing subject or body
        // becomes Unsubscribe, while given ones are kept decoded.
        Assert.Equal(("u@y.com, v@y.com", "Unsubscribe", "Unsubscribe"), (plain.To, plain.Subject, plain.Body));
        Assert.Equal(("Remove me", "id=7"), (given.Subject, given.Body));
    }
}
