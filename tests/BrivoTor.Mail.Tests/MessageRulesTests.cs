/*
 * Covers several independent rules using MimeKit and MailKit objects built in memory: which MIME
 * parts count as attachments, how authentication verdicts are read from headers, HTML to text
 * conversion, certificate acceptance and the wording of connection failures. No test here contacts
 * a server; each builds its inputs inline and calls one static helper.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Imap;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace BrivoTor.Mail.Tests;

public class MessageRulesTests
{
    [Fact]
    public void Attachments_are_marked_parts_attached_messages_and_non_text_bodies_but_not_inline_pictures()
    {
        var builder = new BodyBuilder { TextBody = "text", HtmlBody = "<img src=\"cid:logo\">" };
        // The logo has a content id that the html refers to, which makes it the inline picture
        // that must not be listed.
        builder.LinkedResources.Add("logo.png", new byte[] { 1 }).ContentId = "logo";
        builder.Attachments.Add("a.pdf", new byte[] { 2 });
        var message = new MimeMessage { Body = builder.ToMessageBody() };
        ((Multipart)message.Body).Add(new MessagePart { Message = new MimeMessage { Subject = "inner" } });

        // Only the pdf and the attached message are expected; the message part is not a MimePart,
        // hence its null file name, and the text, html and logo parts are left out.
        Assert.Equal(new string?[] { "a.pdf", null }, AttachmentRule.Parts(message.Body).Select(p => (p as MimePart)?.FileName));
        // A lone non-text body counts as one attachment, while a lone text part counts as none.
        Assert.Single(AttachmentRule.Parts(new MimePart("application", "pdf")));
        Assert.Empty(AttachmentRule.Parts(new TextPart("plain")));
    }

    [Fact]
    public void Authentication_results_give_the_verdicts_unless_the_folder_is_the_providers()
    {
        var message = new MimeMessage();
        // SPF takes its domain from the part of smtp.mailfrom after the at sign, while DKIM and
        // DMARC give their own results.
        message.Headers.Add("Authentication-Results", "mx.example.net; spf=pass smtp.mailfrom=a@sender.example; dkim=fail header.d=sender.example; dmarc=pass header.from=sender.example");
        message.Headers.Add("X-Spam-Status", "No, tests=SPF_FAIL,DKIM_VALID_AU");

        var results = AuthenticationHeaders.Read(message);
        Assert.Equal(("mx.example.net", "pass", "sender.example", "fail", "pass"),
            (results.CheckedBy, results.Spf?.Result, results.Spf?.Domain, results.Dkim?.Result, results.Dmarc?.Result));

        // From the provider's server its own results are ignored; the spam rules speak, and an aligned DKIM passes DMARC.
        var rules = AuthenticationHeaders.Read(message, providerServer: true);
        // SPF_FAIL gives the spf fail and DKIM_VALID_AU the dkim pass, even though the provider's
        // own header said spf pass and dkim fail.
        Assert.Equal(("fail", "pass", "pass"), (rules.Spf?.Result, rules.Dkim?.Result, rules.Dmarc?.Result));

        // Headers.Add appends a second X-Spam-Status, and with both present the provider reading
        // gives no verdicts at all.
        message.Headers.Add("X-Spam-Status", "No, tests=SPF_PASS");
        Assert.Equal(MessageAuthentication.None, AuthenticationHeaders.Read(message, providerServer: true));
    }

    [Fact]
    public void Html_becomes_plain_text_without_hidden_blocks_tags_or_extra_blank_lines()
    {
        // Head, style and script contents go, entities are decoded, br and paragraph ends become
        // line breaks, the nbsp and space before a break are trimmed, and empty blocks leave at
        // most one blank line.
        Assert.Equal("Hello &\nworld\n\nbye", HtmlText.ToPlain(
            "<head><title>t</title></head><style>p{}</style><p>Hello &amp;<br>world&nbsp; </p><p></p><div></div><script>x()</script><b>bye</b>"));
    }

    [Fact]
    public void Only_a_valid_chain_or_one_whose_revocation_could_not_be_checked_is_accepted()
    {
        X509ChainStatus Status(X509ChainStatusFlags flags) => new() { Status = flags };

        // With no policy errors the certificate is accepted without any chain statuses.
        Assert.True(MailConnection.AcceptsCertificate(SslPolicyErrors.None, []));
        // Chain errors pass when every status is a revocation-not-checked flag; an empty status
        // list, an added UntrustedRoot or a name mismatch is refused.
        Assert.True(MailConnection.AcceptsCertificate(SslPolicyErrors.RemoteCertificateChainErrors,
            [Status(X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)]));
        Assert.False(MailConnection.AcceptsCertificate(SslPolicyErrors.RemoteCertificateChainErrors, []));
        Assert.False(MailConnection.AcceptsCertificate(SslPolicyErrors.RemoteCertificateChainErrors,
            [Status(X509ChainStatusFlags.RevocationStatusUnknown), Status(X509ChainStatusFlags.UntrustedRoot)]));
        Assert.False(MailConnection.AcceptsCertificate(SslPolicyErrors.RemoteCertificateNameMismatch, []));
    }

    [Fact]
    public void A_failure_is_described_for_the_server_it_happened_on()
    {
        var gmail = new ServerEndpoint("imap.gmail.com", 993, TransportSecurity.SslOnConnect);
        var other = new ServerEndpoint("mail.example.com", 993, TransportSecurity.SslOnConnect);
        var local = new ServerEndpoint("127.0.0.1", 1143, TransportSecurity.StartTls);

        // Gmail sign-in failures point to an App Password and failures on a loopback server
        // mention a bridge, while other hosts get generic wording naming host and port.
        Assert.Contains("App Password", MailConnection.Describe(new AuthenticationException(), gmail));
        Assert.Equal("The username or password was rejected.", MailConnection.Describe(new AuthenticationException(), other));
        Assert.Contains("bridge", MailConnection.Describe(new SocketException(), local));
        Assert.Equal("Couldn't reach mail.example.com:993.", MailConnection.Describe(new SocketException(), other));
        // An IMAP NO response passes the server's own text through after a fixed prefix.
        Assert.Equal("The server refused: Mailbox is full",
            MailConnection.Describe(new ImapCommandException(ImapCommandResponse.No, "Mailbox is full"), other));
        Assert.Contains("secure connection", MailConnection.Describe(new SslHandshakeException(), local));
    }
}
