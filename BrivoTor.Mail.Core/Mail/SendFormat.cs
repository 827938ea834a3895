using System.Text.RegularExpressions;

namespace BrivoTor.Mail.Core.Mail;

/// <summary>
/// What shape a message body is, independently of the composer's representation of it.
/// </summary>
public static partial class SendFormat
{
    /// <summary>
    /// Group 1 is the tag name. Group 2 is everything after it up to '&gt;', which includes
    /// attributes and a self-closing slash.
    /// </summary>
    [GeneratedRegex("<\\s*/?\\s*([a-zA-Z][a-zA-Z0-9-]*)([^>]*)>")]
    private static partial Regex Tag();

    /// <summary>
    /// Whether the HTML body carries nothing that plain text would lose.
    ///
    /// A body is plain when every tag in it is <c>div</c>, <c>p</c> or <c>br</c> without attributes, or the
    /// span the composer wraps a signature in.
    /// </summary>
    public static bool IsPlain(string html) => Tag().Matches(html).All(m =>
    {
        // Tag names match case-insensitively, so "<BR>" counts as plain.
        var name = m.Groups[1].Value.ToLowerInvariant();
        // A self-closing tag leaves its slash in the remainder.
        var rest = m.Groups[2].Value.Trim().TrimEnd('/').Trim();
        // Only these span forms qualify, so any other attribute, such as a style, makes the body
        // HTML. A body with no tags at all is plain.
        return ((name is "div" or "p" or "br") && rest.Length == 0)
            || (name is "span" && rest is "" or "data-signature" or "data-signature=\"\"");
    });

    /// <summary>The text with non-breaking spaces turned into ordinary ones.</summary>
    public static string PlainText(string text) => text.Replace('\u00A0', ' ');
}
