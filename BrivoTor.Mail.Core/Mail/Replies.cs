using System.Globalization;
using System.Net;
using BrivoTor.Mail.Core.Accounts;

namespace BrivoTor.Mail.Core.Mail;

/// <summary>
/// Builds the text of replies and forwards. The account's own addresses are left out of every reply's recipients.
/// </summary>
public static class Replies
{
    private const string QuoteStyle = "margin:0 0 0 .8ex;border-left:1px solid #ccc;padding-left:1ex";

    /// <summary>Replies to the sender — and with <paramref name="all"/>, to everyone else.</summary>
    public static Draft Reply(MessageContent original, Account account, bool all)
    {
        // The sender address chosen for the reply, also used to pick the signature.
        var sender = Senders.ForReply(account, original);

        // Reply-To takes precedence over From whenever it lists anyone.
        var replyTo = original.ReplyTo.Count > 0 ? original.ReplyTo : original.From;
        // A reply to one's own message goes to whoever it was sent to.
        var to = replyTo.Count > 0 && replyTo.All(a => Senders.IsOwn(account, a.Address))
            ? original.To
            : all ? replyTo.Concat(original.To) : replyTo;

        // Cc is carried over only for reply-all.
        var cc = !all ? [] : original.Cc;

        // Own addresses are removed only after the recipients are chosen, so replying to oneself
        // still leaves the original To list. Duplicates match case-insensitively and the first is
        // kept.
        var toList = Distinct(to.Where(a => !Senders.IsOwn(account, a.Address))).ToList();
        // Anyone already on To is dropped from Cc.
        var ccList = Distinct(cc.Where(a => !Senders.IsOwn(account, a.Address)))
            .Where(c => !toList.Any(t => Same(t, c))).ToList();

        var intro = $"On {original.Date.LocalDateTime.ToString("f", CultureInfo.CurrentCulture)}, {Join(original.From)} wrote:";
        var signature = Senders.SignatureFor(account, sender);
        // The original's Message-Id becomes In-Reply-To and is appended to References to keep the
        // thread; without one, References passes on unchanged.
        return new Draft(
            account.Id,
            Join(toList),
            Join(ccList),
            "",
            Prefixed("Re: ", original.Subject),
            original.HasHtmlBody
                ? HtmlBody(signature, $"<div>{WebUtility.HtmlEncode(intro)}</div><blockquote style=\"{QuoteStyle}\">{Quoted(original)}</blockquote>")
                : Body(signature, $"{intro}\n" + string.Join("\n", original.PlainText.TrimEnd().Split('\n').Select(line => "> " + line.TrimEnd('\r')))),
            original.HasHtmlBody,
            [],
            original.MessageId,
            original.MessageId is null ? original.References : [.. original.References, original.MessageId],
            sender);
    }

    public static Draft Forward(MessageContent original, Account account, IReadOnlyList<ComposeAttachment> attachments)
    {
        // A forward starts with no recipients and no threading, and uses the account's default
        // signature rather than a per-sender one.
        string[] header = ["---------- Forwarded message ----------", "From: " + Join(original.From),
            "Date: " + original.Date.LocalDateTime.ToString("f", CultureInfo.CurrentCulture),
            "Subject: " + original.Subject, "To: " + Join(original.To)];
        return new Draft(account.Id, "", "", "", Prefixed("Fw: ", original.Subject),
            original.HasHtmlBody
                ? HtmlBody(account.DefaultSignature,
                    "<div>" + string.Join("<br>", header.Select(WebUtility.HtmlEncode)) + "</div><br>" + Quoted(original))
                : Body(account.DefaultSignature, string.Join("\n", header) + "\n\n" + original.PlainText.TrimEnd()),
            original.HasHtmlBody, attachments, null, null, null);
    }

    /// <summary>HTML with embedded pictures inlined as data URLs, so forwarding a message shows everything.</summary>
    private static string Quoted(MessageContent original) => QuotedHtml.Fragment(HtmlWithEmbeddedPictures(original));

    /// <summary>
    /// Each "cid:" reference to an inline image becomes a data URL, so the quoted copy shows the
    /// pictures without the original's parts.
    /// </summary>
    public static string HtmlWithEmbeddedPictures(MessageContent content) =>
        content.InlineImages.Aggregate(content.Html, (html, image) => html.Replace("cid:" + image.Key,
            "data:" + image.Value.ContentType + ";base64," + Convert.ToBase64String(image.Value.Data)));

    /// <summary>
    /// The body in the composer's markup: the signature in its marked <c>data-signature</c> span, then space,
    /// then the quoted text below.
    /// </summary>
    private static string HtmlBody(string signature, string below) =>
        (string.IsNullOrWhiteSpace(signature) ? "" : SignatureMarkup(PlainToHtml(signature.TrimEnd()))) + "<br><br>" + below;

    /// <summary>
    /// The composer's signature placeholder: the caret position before it, and the span holding the signature
    /// itself so it can be recognised and replaced.
    /// </summary>
    public static string SignatureMarkup(string html) => "<span data-signature=\"\"><br><br>" + html + "</span>";

    /// <summary>Escaped, with newlines kept — <c>innerHTML</c> would otherwise collapse them.</summary>
    public static string PlainToHtml(string text) =>
        string.Join("<br>", text.Replace("\r\n", "\n").Split('\n').Select(WebUtility.HtmlEncode));

    /// <summary>
    /// Forwards messages on as attached .eml files rather than inline — the proper way to pass message(s) along
    /// without losing a byte, the attachments entirely, or the embedded pictures that inlining flattens away.
    /// </summary>
    public static Draft ForwardAsAttachment(IReadOnlyList<(MessageSummary Message, byte[] Eml)> originals, Account account) =>
        new(account.Id, "", "", "",
            originals.Count == 1 ? Prefixed("Fw: ", originals[0].Message.Subject) : $"Fw: {originals.Count} messages",
            NewBody(account.DefaultSignature),
            false,
            [.. originals.Select((o, i) => new ComposeAttachment(EmlFileName(o.Message, i), o.Eml))],
            null, null, null);

    /// <summary>The .eml's file name, from the subject. The index keeps several with one subject distinct.</summary>
    public static string EmlFileName(MessageSummary message, int index = 0)
    {
        // Only the subject names the file, and it can hold anything — a colon is invalid on Windows, so saving the attachment out fails.
        var subject = string.Concat(message.Subject.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // A subject that is blank after trimming becomes "message".
        if (subject.Length == 0) subject = "message";
        // The cap applies before the number and extension: index 2 gives "Subject (3).eml", and
        // index 0 adds no number.
        if (subject.Length > 80) subject = subject[..80];
        return (index == 0 ? $"{subject}.eml" : $"{subject} ({index + 1}).eml");
    }

    /// <summary>
    /// Body text for a message written from scratch, with the signature below it, the caret starting above.
    /// </summary>
    public static string NewBody(string signature, string text = "")
    {
        // With no signature the text is returned unchanged, with no blank lines added.
        if (string.IsNullOrWhiteSpace(signature)) return text;
        return text + "\n\n" + signature.TrimEnd();
    }

    private static string Body(string signature, string below)
    {
        // The leading empty part leaves a blank first line for the caret. Signature "S" and quote
        // "Q" give "\n\nS\n\nQ".
        List<string> parts = [""];
        if (!string.IsNullOrWhiteSpace(signature))
            parts.Add(signature.TrimEnd());
        if (below.Length > 0) parts.Add(below);
        return string.Join("\n\n", parts);
    }

    private static string Prefixed(string prefix, string subject)
    {
        // Matching ignores case and leading space, so "RE: x" stays as it is, and "Fwd: x" gets no
        // "Fw: " prefix.
        string[] already = prefix == "Re: " ? ["re:"] : ["fw:", "fwd:"];
        return already.Any(p => subject.TrimStart().StartsWith(p, StringComparison.OrdinalIgnoreCase)) ? subject : prefix + subject;
    }

    private static IEnumerable<EmailAddress> Distinct(IEnumerable<EmailAddress> list) =>
        list.DistinctBy(a => a.Address.ToLowerInvariant());

    private static bool Same(EmailAddress a, EmailAddress b) => a.Address.Equals(b.Address, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Names are separated by "; ", the same separator the draft's address fields use.
    /// </summary>
    private static string Join(IEnumerable<EmailAddress> list) => string.Join("; ", list.Select(a => a.Display));
}
