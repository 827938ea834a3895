/*  A message's own headers, exactly as it sent them.
 *
 *  The decoded fields carry the meaning; this is the witness.
 */
namespace BrivoTor.Mail.Core.Mail;

/// <summary>Its own headers, exactly as the message sent them.
/// 
/// Lines and encoding both, untouched: copying this into a bug report is
/// the whole point of it being here, and rejoining folded lines or
/// re-reading the bytes could say what the message did not say.</summary>
public static class RawHeaders
{
    /// <summary>Strict first: transcoding a latin-1 field as if it were
    /// UTF-8 would garble exactly the view this class exists to show.
    /// Strict accepts ASCII and valid UTF-8 alike, so modern mail renders
    /// unchanged; what is neither decodes byte for byte instead.</summary>
    static readonly System.Text.Encoding StrictUtf8 = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true);

    /// <summary>The block as it sent its fields, for copying into a report.</summary>
    public static string Text(byte[] mime)
    {
        try
        {
            // Strict decoding throws on the first invalid byte, so the whole block falls back
            // rather than partly garbling.
            return StrictUtf8.GetString(mime);
        }
        catch (System.Text.DecoderFallbackException)
        {
            // Latin-1 maps every byte to one character and cannot fail, so the bytes stay visible
            // one for one.
            return System.Text.Encoding.Latin1.GetString(mime);
        }
    }

    public static string Of(byte[] mime)
    {
        // The header block is every byte before the first blank line, and
        // a blank line ends it whether their endings are CRLF or not.
        var end = System.MemoryExtensions.IndexOf(System.MemoryExtensions.AsSpan(mime), "\r\n\r\n"u8);
        // The LF-only form is tried only when no CRLF blank line exists.
        if (end < 0) end = System.MemoryExtensions.IndexOf(System.MemoryExtensions.AsSpan(mime), "\n\n"u8);
        // With no blank line at all, the whole input is treated as headers.
        var headers = end < 0 ? mime : mime[..end];
        // The trailing line break of the last header is trimmed off.
        return Text(headers).TrimEnd();
    }
}
