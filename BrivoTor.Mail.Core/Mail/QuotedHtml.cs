using System.Linq;
using System.Text.RegularExpressions;

namespace BrivoTor.Mail.Core.Mail;

/// <summary>An earlier message as it was written, for inside a message that
/// quotes it.
/// 
/// Only the formatting comes along: the layout and its pictures.  What a
/// message asks of the page — script, a frame, a page of its own — is what
/// makes a mail something other than a letter, and an earlier message
/// carries all of it, so it is taken out rather than trusted.  The reader
/// draws no frame, and runs no script.</summary>
public static partial class QuotedHtml
{
    public static string Fragment(string document)
    {
        // Read first: everything below takes things *out* of the document,
        // and the style blocks are among them. Collecting them later would
        // hand back a quotation with its formatting removed.
        var styles = string.Concat(StyleBlock().Matches(document).Select(m => BodySelector().Replace(m.Value, ".quoted")));

        // The style blocks are collected above and removed here, so each appears only once, ahead
        // of the container. A script block goes with its content, but only when it is closed.
        var text = Script().Replace(StyleBlock().Replace(document, ""), "");

        // Where a style belonged to body itself, it is addressed to .quoted,
        // this quotation's own container; and markup that may not open on
        // somebody else's page cannot be kept verbatim: </head> and </body>
        // would close this one's.
        var body = BodyInner().Match(text);
        // Without a body tag, the head is stripped instead. A body that never closes runs to the
        // end of the document.
        text = body.Success ? body.Groups[1].Value : HeadBlock().Replace(text, "");
        // These are stripped even from inside the body.
        text = StrayTag().Replace(text, "");

        // Frames and the other live tags are renamed, so they stay inert.
        text = FrameTag().Replace(text, "<x-frame");
        // Only opening tags are renamed, since the lookahead needs the name right after '<'. This
        // also catches a script left unclosed, which the Script pattern does not match.
        text = LiveTag().Replace(text, "<x-");

        return styles + "<div class=\"quoted\">" + text.Trim() + "</div>";
    }

    [GeneratedRegex(@"<style\b[^>]*>.*?</style\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex StyleBlock();

    [GeneratedRegex(@"<script\b[^>]*>.*?</script\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Script();

    [GeneratedRegex(@"<head\b[^>]*>.*?</head\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex HeadBlock();

    [GeneratedRegex(@"<body\b[^>]*>(.*?)(?:</body\s*>|\z)", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex BodyInner();

    [GeneratedRegex(@"<!DOCTYPE\b[^>]*>|</?html\b[^>]*>|<(?:meta|link|base)\b[^>]*>|<title\b[^>]*>.*?</title\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex StrayTag();

    [GeneratedRegex(@"<(?=(?:meta|link|base|script|iframe|frameset|frame)[\s/>])", RegexOptions.IgnoreCase)]
    private static partial Regex LiveTag();

    /// <summary>
    /// Only "body" as a whole selector matches. "tbody", ".body", "#body" and "body-x" are left
    /// alone, and "body p" becomes ".quoted p".
    /// </summary>
    [GeneratedRegex(@"(?<![\w.#\-\]])body(?![\w\-])", RegexOptions.IgnoreCase)]
    private static partial Regex BodySelector();

    [GeneratedRegex(@"<(?:iframe|frameset|frame)(?=[\s/>])", RegexOptions.IgnoreCase)]
    private static partial Regex FrameTag();
}
