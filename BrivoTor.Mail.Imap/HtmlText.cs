using System.Net;
using System.Text.RegularExpressions;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// HTML body → plain text, for the preview pane and the index (both use
/// plain text; the system uses HTML for display).
///
/// <para>The job is small and fixed: drop the invisible content, keep the
/// paragraph breaks, strip the tags, unescape once, and leave no line with
/// trailing blanks.</para>
/// </summary>
internal static partial class HtmlText
{
    public static string ToPlain(string html)
    {
        string s = InvisibleBlocks().Replace(html, "");
        s = LineBreaks().Replace(s, "\n");
        // Runs after the break rewrite, which needs the closing tags still present; decoding
        // follows so escaped angle brackets in the text survive as literal characters.
        s = Tags().Replace(s, "");
        s = WebUtility.HtmlDecode(s).Replace('\u00A0', ' ');
        // Whitespace-only lines become empty here so the collapse below can merge them: "a\n
        // \n\n\nb" gives "a\n\nb".
        s = string.Join("\n", s.Split('\n').Select(l => l.TrimEnd()));
        return ExtraBlankLines().Replace(s, "\n\n").Trim();
    }

    // A message's own <head> is metadata, not text: left unstripped it would
    // reach the preview pane with its style and font names intact.
    [GeneratedRegex(@"<(script|style|head)\b[^>]*>.*?</\1\s*>",
                    RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex InvisibleBlocks();
    [GeneratedRegex(@"<br\s*/?>|</(p|div|tr|li|h[1-6]|blockquote|table)\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex LineBreaks();
    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex Tags();
    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex ExtraBlankLines();
}
