using MailKit;

using MimeKit;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// What counts as an attachment in a message. MailKit's fetched body structure and MimeKit's parsed parts
/// are walked the same way, so the rule is written once here against the two part types.
/// </summary>
internal static class AttachmentRule
{
  /// <summary>The attachment parts in a message, in order.</summary>
  public static IEnumerable<MimeEntity> Parts(MimeEntity? body)
    => body is null ? [] : Collect(body, isBody: true);

  /// <summary>
  /// isBody stays true only down the first child of each plain multipart and across all
  /// alternatives. Example: in multipart/mixed [text/plain, image/png], the text is body and
  /// hidden, while the image, second, is shown unless it has a content id. Embedded messages are
  /// returned whole and never walked into.
  /// </summary>
  private static IEnumerable<MimeEntity> Collect(MimeEntity entity, bool isBody) => entity switch
  {
    MessagePart message => [message],

    MultipartAlternative alternative => alternative.SelectMany(p => Collect(p, isBody)),

    // The root of a related part is the message itself, so only the rest can be attachments.
    MultipartRelated related => related.SelectMany(p => ReferenceEquals(p, related.Root) ? Collect(p, isBody) : Explicit(p)),

    Multipart multipart => multipart.SelectMany((p, i) => Collect(p, isBody && i == 0)),

    MimePart part when IsShown(part.IsAttachment, part.ContentId, part is TextPart, isBody) => [part],

    _ => []
  };

  /// <summary>Embedded messages and everything marked as an attachment, nothing else.</summary>
  private static IEnumerable<MimeEntity> Explicit(MimeEntity entity) => entity switch
  {
    MessagePart => [entity],
    Multipart multipart => multipart.SelectMany(Explicit),
    _ => entity.IsAttachment ? [entity] : []
  };

  /// <summary>Whether a body carries an attachment, walking the same parts as <see cref="Parts"/>.</summary>
  public static bool HasAny(BodyPart? body)
    => body is not null && Has(body, isBody: true);

  /// <summary>
  /// Must pick the same parts as Collect, but over a fetched body structure, so change both
  /// together. Subtypes compare case-insensitively, and the related root is taken as the first
  /// child.
  /// </summary>
  private static bool Has(BodyPart part, bool isBody) => part switch
  {
    BodyPartMessage => true,
    BodyPartMultipart { ContentType.MediaSubtype: string subtype } multipart when subtype.Equals("alternative", StringComparison.OrdinalIgnoreCase)
      => multipart.BodyParts.Any(p => Has(p, isBody)),
    BodyPartMultipart { ContentType.MediaSubtype: string subtype } multipart when subtype.Equals("related", StringComparison.OrdinalIgnoreCase)
      => multipart.BodyParts.Select((p, i) => i == 0 ? Has(p, isBody) : HasExplicit(p)).Any(x => x),
    BodyPartMultipart multipart
      => multipart.BodyParts.Select((p, i) => Has(p, isBody && i == 0)).Any(x => x),
    BodyPartBasic basic => IsShown(basic.IsAttachment, basic.ContentId, basic is BodyPartText, isBody),
    _ => false
  };

  /// <summary>Whether a part carries an embedded message or anything marked as an attachment.</summary>
  private static bool HasExplicit(BodyPart part) => part switch
  {
    BodyPartMessage => true,
    BodyPartMultipart multipart => multipart.BodyParts.Any(HasExplicit),
    BodyPartBasic basic => basic.IsAttachment,
    _ => false
  };

  /// <summary>
  /// Marked as an attachment — or, in the message body, anything but text, and elsewhere any part
  /// without a content id.
  /// </summary>
  private static bool IsShown(bool marked, string? contentId, bool isText, bool isBody)
    => marked || (isBody ? !isText : string.IsNullOrEmpty(contentId));
}
