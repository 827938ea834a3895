using System.Text.RegularExpressions;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Whether a message paints itself: one that sets its own text or background colours is shown as its
/// sender made it, since the theme's colours under it could make it unreadable.
/// </summary>
public static partial class EmailColors
{
    public static bool SetsOwnColors(string html) => OwnColors().IsMatch(html);

    /// <summary>A colour attribute on a tag (bgcolor, body's text, a font's color), or a colour or
    /// background in a style attribute or a style sheet; the same words in the text itself don't count.</summary>
    [GeneratedRegex("""<[a-z][^>]*\b(?:bgcolor|text|color)\s*=|\bstyle\s*=\s*(?:"[^"]*|'[^']*)(?<![\w-])(?:background|color)|<style\b[^>]*>[^<]*(?<![\w-])(?:background|color)""",
        RegexOptions.IgnoreCase)]
    private static partial Regex OwnColors();
}
