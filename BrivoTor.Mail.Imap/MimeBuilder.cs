/*
 * Builds a MimeKit message from a draft for an account. The sender defaults to the account's first
 * sender, recipients are parsed from the typed text, and reply headers are copied. The body is
 * assembled through BodyBuilder. In HTML drafts, pasted base64 images become linked resources with
 * generated content ids, and a plain-text alternative is derived from the rewritten HTML. The
 * strict flag decides whether an unparseable address line throws or is written raw into its
 * header.
 */
using System.Text.RegularExpressions;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using MimeKit;
using MimeKit.Utils;

namespace BrivoTor.Mail.Imap;

/// <summary>Turns a Draft into a MIME message.</summary>
internal static partial class MimeBuilder
{
    // Explicit, so the recipient's client defaults don't change how a message looks.
    private const string HtmlStyle =
        "font-family: 'Segoe UI', sans-serif; font-size: 14px;";

    /// <param name="strict">Reject malformed addresses instead of keeping them as typed.</param>
    public static MimeMessage Build(Account account, Draft draft, bool strict)
    {
        EmailAddress from = draft.From ?? Senders.Of(account)[0];
        string domain = from.Address.Split('@')[^1];

        var message = new MimeMessage
        {
            Subject = draft.Subject,
            Date = DateTimeOffset.Now,
            MessageId = MimeUtils.GenerateMessageId(domain)
        };
        message.From.Add(new MailboxAddress(from.Name ?? "", from.Address));
        AddAddresses(message, HeaderId.To, message.To, draft.To, strict);
        AddAddresses(message, HeaderId.Cc, message.Cc, draft.Cc, strict);
        AddAddresses(message, HeaderId.Bcc, message.Bcc, draft.Bcc, strict);
        // References are copied only when InReplyTo is set.
        if (draft.InReplyTo is { } inReplyTo)
        {
            message.InReplyTo = inReplyTo;
            foreach (string reference in draft.References ?? [])
            {
                message.References.Add(reference);
            }
        }

        var body = new BodyBuilder();
        if (draft.IsHtml)
        {
            // data: URIs don't survive mail clients, so each pasted image becomes an
            // inline attachment referenced by cid:.
            string html = DataImage().Replace(draft.Body, match =>
            {
                // Count is read before each Add, so the names run picture1, picture2 and so on in
                // document order.
                MimeEntity part = body.LinkedResources.Add($"picture{body.LinkedResources.Count + 1}",
                    Convert.FromBase64String(match.Groups["data"].Value),
                    ContentType.Parse(match.Groups["type"].Value));
                part.ContentId = MimeUtils.GenerateMessageId(domain);
                // The match covers the whole src attribute with its quotes, so it is rebuilt
                // complete.
                return $"src=\"cid:{part.ContentId}\"";
            });

            body.HtmlBody = $"<html><body style=\"{HtmlStyle}\">{html}</body></html>";
            // The plain text comes from the rewritten HTML, so it holds cid references rather than
            // base64 data.
            body.TextBody = HtmlText.ToPlain(html);
        }
        else
        {
            body.TextBody = draft.Body;
        }

        foreach (ComposeAttachment attachment in draft.Attachments)
        {
            body.Attachments.Add(attachment.FileName, attachment.Data);
        }

        message.Body = body.ToMessageBody();
        return message;
    }

    /// <summary>Adds the typed addresses, accepting ';' as a separator. Anything that
    /// doesn't parse is rejected when strict, and otherwise kept as typed.</summary>
    private static void AddAddresses(MimeMessage message, HeaderId header,
        InternetAddressList list, string? typed, bool strict)
    {
        if (string.IsNullOrWhiteSpace(typed))
        {
            return;
        }

        if (InternetAddressList.TryParse(typed.Replace(';', ','), out InternetAddressList? parsed) &&
            parsed.Mailboxes.All(m => m.Address.Contains('@')))
        {
            list.AddRange(parsed);
            return;
        }

        if (strict)
        {
            throw new MailException($"Check the {header.ToHeaderName()} line: \"{typed.Trim()}\" isn't a valid " +
                                    "list of email addresses.");
        }

        // When not strict, the raw typed text replaces the header value as it stands.
        message.Headers.Replace(header, typed);
    }

    [GeneratedRegex(@"src=[""']data:(?<type>image/[\w.+-]+);base64,(?<data>[A-Za-z0-9+/=\s]+)[""']",
        RegexOptions.IgnoreCase)]
    private static partial Regex DataImage();
}
