using BrivoTor.Mail.Core.Mail;

using MimeKit;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// A message read from its MIME bytes rather than fetched from a server. Its attachments are already inside
/// those bytes, so saving one re-reads them instead of asking the server again.
/// </summary>
public sealed class AttachedMessage : IAttachmentSource
{
  private AttachedMessage(byte[] mime, MessageContent content)
  {
    Mime = mime;
    Content = content;
  }

  /// <summary>The original bytes of the message.</summary>
  public byte[] Mime { get; }

  public MessageContent Content { get; }

  /// <summary>Reads a message's bodies and attachments from its MIME bytes.</summary>
  public static Task<AttachedMessage> ReadAsync(byte[] mime)
    => Task.Run(
      () =>
      {
        // Any authentication headers in the bytes are dropped, so an attached message always
        // reports no verdict.
        var content = MimeContent.Parse(mime, providerServer: false) with
        {
          Authentication = MessageAuthentication.None
        };

        return new AttachedMessage(mime, content);
      });

  public Task SaveAsync(Attachment attachment, Stream destination, CancellationToken ct)
    => Task.Run(() => MimeContent.SaveAttachmentAsync(Mime, attachment.Index, destination, ct), ct);

  /// <summary>
  /// Repeated indices collapse into one set, so each part is read once.
  /// </summary>
  public Task<IReadOnlyDictionary<int, byte[]>> ReadAsync(IReadOnlyCollection<Attachment> attachments, CancellationToken ct)
    => Task.Run(() => MimeContent.ReadAttachmentsAsync(
      Mime,
      attachments.Select(a => a.Index).ToHashSet(),
      ct), ct);
}
