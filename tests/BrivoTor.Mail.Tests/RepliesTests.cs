/*
 * Pins down how replies, forwards and forwards-as-attachments are built from a received message
 * for one account: the recipient lists, subject prefixes, threading headers, sending identity,
 * choice of signature and quoted body in plain text and HTML. Every test calls the static Replies
 * and Senders helpers with one fixed account and messages made by the Message helper, so no server
 * is involved.
 */
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Tests;

public class RepliesTests
{
    /// <summary>
    /// The fixed account has a main address, an alias whose third value names the second signature,
    /// and a second identity that repeats the main address in upper case. The first signature is
    /// the one used when no identity names another.
    /// </summary>
    private static readonly Account Me = new()
    {
        Id = "acc", DisplayName = "Me", EmailAddress = "me@x.com",
        Identities = [new("Alias", "alias@x.com", "Work"), new("Me again", "ME@x.com")],
        Signatures = [new("Default", "Cheers, Me"), new("Work", "Regards,\nMe at Work")],
    };

    /// <summary>
    /// The name comes second and defaults to empty, so the address alone is what appears in
    /// recipient lists.
    /// </summary>
    private static EmailAddress A(string address, string name = "") => new(name, address);

    /// <summary>
    /// A received message with a fixed date, a plain body mixing CRLF and LF with a trailing
    /// newline, its own Message-ID and one earlier reference. The HTML flag is set only when html
    /// is given.
    /// </summary>
    private static MessageContent Message(string subject, EmailAddress[] from, EmailAddress[] to,
        EmailAddress[]? cc = null, EmailAddress[]? replyTo = null, string? html = null) =>
        new(subject, from, replyTo ?? [], to, cc ?? [], [], new DateTimeOffset(2024, 5, 1, 9, 0, 0, TimeSpan.Zero),
            html, "Hello\r\nthere\n", new Dictionary<string, InlineImage>(), [], "<m1@x>", ["<m0@x>"], html is not null,
            MessageAuthentication.None);

    [Fact]
    public void Reply_all_leaves_the_accounts_own_addresses_out_and_keeps_cc_apart_from_to()
    {
        // To holds the account's main address in upper case and its alias, and Cc repeats a To
        // address in other case and holds the main address again. All of these must drop out of a
        // reply-all.
        var original = Message("Plans", [A("bob@y.com", "Bob")], [A("ME@x.com"), A("carol@y.com"), A("alias@x.com")],
            cc: [A("Carol@y.com"), A("dave@y.com"), A("me@x.com")]);

        var all = Replies.Reply(original, Me, all: true);
        var one = Replies.Reply(original, Me, all: false);

        // Reply-all puts the sender first in To, then the remaining To addresses joined with "; ",
        // and Cc keeps only the address not already in To. A single reply goes to the sender alone
        // with an empty Cc.
        Assert.Equal(("Bob <bob@y.com>; carol@y.com", "dave@y.com"), (all.To, all.Cc));
        Assert.Equal(("Bob <bob@y.com>", ""), (one.To, one.Cc));
        Assert.Equal("<m1@x>", all.InReplyTo);
        // References is the original's references with the original's own Message-ID appended
        // last.
        Assert.Equal(["<m0@x>", "<m1@x>"], all.References!);
    }

    [Fact]
    public void A_reply_goes_to_reply_to_and_a_reply_to_ones_own_message_goes_to_its_recipients()
    {
        // The first message carries a Reply-To, which a reply prefers over From. The second was
        // sent from the account's alias, so the reply goes to its recipients minus the account's
        // own address.
        var list = Message("News", [A("bob@y.com")], [A("me@x.com")], replyTo: [A("list@y.com")]);
        var own = Message("Sent", [A("alias@x.com")], [A("ann@y.com"), A("me@x.com")]);

        Assert.Equal("list@y.com", Replies.Reply(list, Me, all: false).To);
        Assert.Equal("ann@y.com", Replies.Reply(own, Me, all: false).To);
    }

    /// <summary>
    /// Each row gives a subject, then the expected reply subject and the expected forward subject.
    /// A reply prefix already there, even in upper case after a space, stops "Re: " being added,
    /// and a forward prefix stops "Fw: ". Neither prefix blocks the other kind.
    /// </summary>
    [Theory]
    [InlineData("Hello", "Re: Hello", "Fw: Hello")]
    [InlineData(" RE: Hello", " RE: Hello", "Fw:  RE: Hello")]
    [InlineData("Fwd: Hello", "Re: Fwd: Hello", "Fwd: Hello")]
    public void Prefixes_are_added_once_and_never_doubled(string subject, string reply, string forward)
    {
        var original = Message(subject, [A("bob@y.com")], [A("me@x.com")]);

        Assert.Equal(reply, Replies.Reply(original, Me, false).Subject);
        Assert.Equal(forward, Replies.Forward(original, Me, []).Subject);
    }

    [Fact]
    public void A_reply_comes_from_the_address_it_was_sent_to_and_signs_with_that_addresses_signature()
    {
        // The first message was sent to the alias in other case, so the reply comes from that
        // identity's address as the account stores it. The second was sent to an address the
        // account does not own.
        var toAlias = Replies.Reply(Message("Hi", [A("bob@y.com")], [A("Alias@X.com")]), Me, false);
        var toList = Replies.Reply(Message("Hi", [A("bob@y.com")], [A("list@y.com")]), Me, false);

        Assert.Equal("alias@x.com", toAlias.From!.Address);
        // The plain body is two newlines, the signature, a blank line and an attribution ending
        // "wrote:", followed by each original line prefixed "> ". The CR and the trailing newline
        // are gone.
        Assert.StartsWith("\n\nRegards,\nMe at Work\n\nOn ", toAlias.Body);
        Assert.EndsWith("wrote:\n> Hello\n> there", toAlias.Body);
        // Without an owned recipient From stays null, and the account's first signature is used.
        Assert.Null(toList.From);
        Assert.StartsWith("\n\nCheers, Me\n\n", toList.Body);
    }

    [Fact]
    public void Signatures_follow_the_identity_then_the_accounts_first_and_none_when_the_named_one_is_gone()
    {
        // The only identity names a signature that the account lacks.
        var gone = Me with { Identities = [new("Alias", "alias@x.com", "Deleted")] };

        // The identity's named signature comes first, then the account's first signature. A named
        // signature that is missing gives an empty string instead of a fallback. IsOwn ignores
        // surrounding spaces and case.
        Assert.Equal("Regards,\nMe at Work", Senders.SignatureFor(Me, A("alias@x.com")));
        Assert.Equal("Cheers, Me", Senders.SignatureFor(Me, A("me@x.com")));
        Assert.Equal("", Senders.SignatureFor(gone, A("alias@x.com")));
        Assert.True(Senders.IsOwn(Me, " Alias@x.COM "));
    }

    [Fact]
    public void An_html_reply_quotes_the_message_inert_with_its_embedded_pictures_inlined()
    {
        // The display name holds angle brackets, and the HTML body has a cid image and a script,
        // so escaping, inlining and removal can all be checked.
        var original = Message("Pic", [A("bob@y.com", "Bob <B>")], [A("me@x.com")],
            html: "<html><body><p>Look</p><img src=\"cid:p1\"><script>alert(1)</script></body></html>") with
        {
            InlineImages = new Dictionary<string, InlineImage> { ["p1"] = new("image/png", [1, 2, 3]) },
        };

        var reply = Replies.Reply(original, Me, false);

        Assert.True(reply.IsHtml);
        // The HTML reply opens with the signature inside a data-signature span after two breaks.
        // The attribution follows in a div, and the original body goes inside a blockquote's
        // quoted div.
        Assert.StartsWith("<span data-signature=\"\"><br><br>Cheers, Me</span><br><br><div>On ", reply.Body);
        Assert.Contains("Bob &lt;B&gt; &lt;bob@y.com&gt; wrote:</div><blockquote", reply.Body);
        // The cid reference becomes a data URL built from the inline image's type and base64
        // bytes, and the html and body wrappers are dropped.
        Assert.Contains("<div class=\"quoted\"><p>Look</p><img src=\"data:image/png;base64,AQID\"></div></blockquote>", reply.Body);
        Assert.DoesNotContain("script", reply.Body);
    }

    [Fact]
    public void A_forward_carries_the_original_header_and_the_attachments_given()
    {
        var original = Message("Plans", [A("bob@y.com", "Bob")], [A("me@x.com")]);
        ComposeAttachment[] files = [new("a.pdf", [1])];

        var forward = Replies.Forward(original, Me, files);

        // Assert.Same requires the forward to hold the very array it was given.
        Assert.Same(files, forward.Attachments);
        Assert.Equal("", forward.To);
        Assert.Null(forward.InReplyTo);
        // The forward body is a separator line and a header block that starts with From and ends
        // with Subject and To. A blank line and the original text follow, with its CRLF kept.
        Assert.Contains("---------- Forwarded message ----------\nFrom: Bob <bob@y.com>\n", forward.Body);
        Assert.EndsWith("Subject: Plans\nTo: me@x.com\n\nHello\r\nthere", forward.Body);
    }

    [Fact]
    public void Forwarding_as_attachments_names_each_eml_file_safely_and_distinctly()
    {
        // Summaries that differ only in subject.
        static MessageSummary Summary(string subject) =>
            new(1, 1, 1, null, subject, null, "bob@y.com", "", DateTimeOffset.UnixEpoch, 10, MessageFlags.None, false, null);

        var one = Replies.ForwardAsAttachment([(Summary("a/b"), [1])], Me);
        var two = Replies.ForwardAsAttachment([(Summary(" "), [1]), (Summary(new string('s', 90)), [2])], Me);

        // For one message the subject gains "Fw: ", and a slash in the file name becomes an
        // underscore.
        Assert.Equal(("Fw: a/b", "a_b.eml"), (one.Subject, one.Attachments[0].FileName));
        Assert.Equal("Fw: 2 messages", two.Subject);
        // For several messages the subject states the count. A blank subject gives "message.eml",
        // a long subject is cut to 80 characters, and the second file carries " (2)". The body is
        // only the signature.
        Assert.Equal(["message.eml", new string('s', 80) + " (2).eml"], two.Attachments.Select(a => a.FileName));
        Assert.Equal("\n\nCheers, Me", two.Body);
    }
}
