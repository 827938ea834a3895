using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// The attachments of a message in a mailbox: their bytes come through the reader, from the
/// cache or the server, the way the message's body does.
/// </summary>
public sealed class StoredAttachments(IMessageReader reader, MessageSummary message) : IAttachmentSource
{
    /// <summary>
    /// Both members pass the message this source was built for to the reader, together with the
    /// caller's arguments.
    /// </summary>
    public Task SaveAsync(Attachment attachment, Stream destination, CancellationToken ct = default)
        => reader.SaveAttachmentAsync(message, attachment, destination, ct);

    public Task<IReadOnlyDictionary<int, byte[]>> ReadAsync(IReadOnlyCollection<Attachment> attachments, CancellationToken ct = default)
        => reader.ReadAttachmentsAsync(message, attachments, ct);
}
