using System.Text.RegularExpressions;

namespace BrivoTor.Mail.Core.Mail;

/// <summary>
/// Parse trims Text and drops empty terms, so a lone "" or "  " adds nothing.
/// </summary>
public sealed record SearchTerm(SearchField Field, string Text);

public static partial class MailSearch {
    /// <summary>Split the query box into tokens. A bare word searches anywhere.</summary>
    public static IReadOnlyList<SearchTerm> Parse(string text) =>
        Token().Matches(text)
            .Select(m => new SearchTerm(
                FieldOf(m.Groups["field"].Value),
                m.Groups["text"].Value.Trim()))
            .Where(t => t.Text.Length > 0).ToList();

    /// <summary>
    /// No prefix gives an empty group value, which falls through to Anywhere.
    /// </summary>
    static SearchField FieldOf(string field) => field.ToLowerInvariant() switch {
        "from" => SearchField.From,
        "to" => SearchField.To,
        "subject" => SearchField.Subject,
        _ => SearchField.Anywhere
    };

    /// <summary>`to:sam "lunch plan"` is two tokens; a bare `"roger` keeps what's left end to end.</summary>
    [GeneratedRegex(@"(?:(?<field>from|to|subject):)?(?:""(?<text>[^""]*)""?|(?<text>\S+))",
        RegexOptions.IgnoreCase)]
    private static partial Regex Token();
}
