namespace BrivoTor.Mail.Core.Mail;

/// <summary>
/// Header-only view of an attachment — enough to render the attachment line
/// and ask the reader for the bytes, without fetching the attachment itself.
/// </summary>
/// <remarks>
/// <para>
/// <c>Index</c> is positional — the attachment's ordinal among the message's
/// attachment parts, counting from 0. It is what
/// <see cref="IMessageReader.ReadAttachmentsAsync"/> keys the bytes by.
/// </para>
/// <para>Size is the declared decoded size; 0 means not reported.</para>
/// </remarks>
public sealed record Attachment(int Index, string FileName, string ContentType, long Size)
{
    /// <summary>
    /// <c>"image/*"</c> content.
    /// </summary>
    public bool IsImage => ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A forwarded message is a nested email rather than a downloadable
    /// file, so the reader resolves it as one instead of offering a download
    /// for bytes the user would then have to go find an application for.
    /// </summary>
    /// <remarks>
    /// Recognised by a <c>message/rfc822</c> content type, or by an
    /// <c>.eml</c> file name for stores that report a generic content type.
    /// </remarks>
    public bool IsMessage
        => ContentType.Equals("message/rfc822", StringComparison.OrdinalIgnoreCase)
        || FileName.TrimEnd(' ', '.').EndsWith(".eml", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// An inline image a message refers to, keyed by its content id.
/// </summary>
public sealed record InlineImage(string ContentType, byte[] Data);
