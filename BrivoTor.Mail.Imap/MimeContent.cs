using System.Text;
using BrivoTor.Mail.Core.Mail;
using MimeKit;
using MimeKit.Text;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// Turns a message's raw MIME into the <see cref="MessageContent"/> the reader shows: the inline images referenced from the
/// HTML, the attachments, and the header fields that need the whole message rather than an envelope.
/// </summary>
internal static class MimeContent
{
    public static MessageContent Parse(byte[] mime, bool providerServer = false)
    {
        var message = Load(mime);

        // Only non-attachment images with a Content-ID qualify. When several parts share an ID,
        // the first one wins, so the dictionary never sees a duplicate key.
        var inline = message.BodyParts.OfType<MimePart>()
            .Where(p => !string.IsNullOrEmpty(p.ContentId) && p.ContentType.MediaType == "image" && !p.IsAttachment)
            .GroupBy(p => p.ContentId)
            .ToDictionary(g => g.Key, g => new InlineImage(g.First().ContentType.MimeType, Decode(g.First())));

        var parts = AttachmentParts(message).ToList();
        // An attachment's index is its position in AttachmentParts. Saving and reading look parts
        // up by that same position, so the order must stay identical.
        var attachments = parts.Select((part, i) => new Attachment(i, FileName(part, i), part.ContentType.MimeType, Size(part))).ToList();

        return new MessageContent(
            message.Subject ?? "",
            Addresses(message.From),
            Addresses(message.ReplyTo),
            Addresses(message.To),
            Addresses(message.Cc),
            Addresses(message.Bcc),
            message.Date,
            message.HtmlBody ?? TextToHtml(message),
            message.TextBody ?? (message.HtmlBody != null ? HtmlText.ToPlain(message.HtmlBody) : ""),
            inline,
            attachments,
            message.MessageId,
            message.References.ToList(),
            message.HtmlBody != null,
            AuthenticationHeaders.Read(message, providerServer),
            ListUnsubscribe.Parse(message.Headers[HeaderId.ListUnsubscribe]));
    }

    /// <summary>
    /// Writes one attachment into <paramref name="destination"/>. The attachment is the one the reader was shown:
    /// an attached message stream included—see <see cref="AttachmentRule"/>.
    /// </summary>
    public static Task SaveAttachmentAsync(byte[] mime, int index, Stream destination, CancellationToken ct) =>
        WriteAsync(AttachmentParts(Load(mime)).ElementAt(index), destination, ct);

    /// <summary>
    /// The requested attachments, decoded in one pass. Loads the message once; saving an attachment rescans from the start.
    /// </summary>
    public static async Task<IReadOnlyDictionary<int, byte[]>> ReadAttachmentsAsync(
        byte[] mime, IReadOnlySet<int> indexes, CancellationToken ct)
    {
        var result = new Dictionary<int, byte[]>();
        foreach (var (part, i) in AttachmentParts(Load(mime)).Select((p, i) => (p, i)))
        {
            // Indexes that match no attachment are left out of the result without an error.
            if (!indexes.Contains(i)) continue;
            await using var buffer = new MemoryStream();
            await WriteAsync(part, buffer, ct);
            result[i] = buffer.ToArray();
        }
        return result;
    }

    private static async Task WriteAsync(MimeEntity part, Stream destination, CancellationToken ct)
    {
        switch (part)
        {
            // A part with no content, or any other kind of entity, writes nothing.
            case MimePart mime when mime.Content != null: await mime.Content.DecodeToAsync(destination, ct); break;
            case MessagePart { Message: { } message }: await message.WriteToAsync(destination, ct); break;
        }
    }

    /// <summary>
    /// The message's attachments. An attached message, including one whose Content-Disposition says inline, counts as an attachment.
    /// </summary>
    private static IEnumerable<MimeEntity> AttachmentParts(MimeMessage message) => AttachmentRule.Parts(message.Body);

    private static MimeMessage Load(byte[] mime)
    {
        using var stream = new MemoryStream(mime, writable: false);
        var message = MimeMessage.Load(stream);
        // This runs on every load, so Parse and both save paths see the same set of parts and
        // agree on indexes.
        InlineAttachments.Extract(message);
        return message;
    }

    private static string TextToHtml(MimeMessage message)
    {
        var text = message.TextBody;
        if (text == null) return "";

        // Only the first plain-text part's format parameter decides between the flowed and the
        // ordinary converter.
        TextConverter converter = message.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.IsPlain)?.ContentType.Parameters["format"] == "flowed"
            ? new FlowedToHtml { OutputHtmlFragment = true }
            : new TextToHtml { OutputHtmlFragment = true };

        // pre-wrap keeps the text's spaces and line breaks as written.
        return $"<div style=\"white-space: pre-wrap\">{converter.Convert(text)}</div>";
    }

    private static List<EmailAddress> Addresses(InternetAddressList list) =>
        list.Mailboxes.Select(m => new EmailAddress(m.Name, m.Address)).ToList();

    /// <summary>
    /// Numbered fallback names count from 1, so index 0 becomes "attachment 1".
    /// </summary>
    private static string FileName(MimeEntity part, int index) =>
        part switch
        {
            MimePart { FileName.Length: > 0 } mime => mime.FileName,
            // An embedded message has no file name of its own; its subject is the next best thing.
            MessagePart { Message.Subject.Length: > 0 } m => m.Message.Subject + ".eml",
            MessagePart => $"message {index + 1}.eml",
            MimePart mime when MimeTypes.TryGetExtension(mime.ContentType.MimeType, out var extension) => "untitled" + extension,
            _ => $"attachment {index + 1}",
        };

    /// <summary>
    /// Base64 carries 3 bytes per 4 characters, so 400 encoded bytes report as 300. Line breaks in
    /// the encoded stream make this an approximation.
    /// </summary>
    private static long Size(MimeEntity part) =>
        part switch
        {
            MimePart { Content.Stream: { } stream, Content: { } content } =>
                // The stored stream is still the encoded stream.
                content.Encoding == ContentEncoding.Base64 ? stream.Length * 3 / 4 : stream.Length,
            MessagePart m => MessageSize(m),
            _ => 0,
        };

    /// <summary>
    /// The embedded message is serialized in full just to measure it.
    /// </summary>
    private static long MessageSize(MessagePart part)
    {
        using var buffer = new MemoryStream();
        part.Message?.WriteTo(buffer);
        return buffer.Length;
    }

    private static byte[] Decode(MimePart part)
    {
        using var buffer = new MemoryStream();
        part.Content?.DecodeTo(buffer);
        return buffer.ToArray();
    }
}
