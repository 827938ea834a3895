using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Services;

/// <summary>Builds what the preview prints: the message's header strip, then its HTML body, nothing else.</summary>
public static partial class PrintLayout
{
    /// <summary>
    /// The strip goes inside the body's own opening tag, or before everything when there is none,
    /// and the message's content is wrapped in a div closed just before the body's closing tag.
    /// </summary>
    public static string Compose(MessageContent content)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var subject = Subjects.Display(content.Subject);
        // The title becomes the printed document's name, which the system's print dialog shows.
        //
        // Visibility is hidden for the screen only, so the strip still takes its place in the
        // printed output.
        var into = new StringBuilder()
            .Append("<title>").Append(WebUtility.HtmlEncode(subject)).Append("</title>")
            .Append("<style>@media screen { html { visibility: hidden; } }</style>")
            .Append("<div").Append(Locked("display: block; font: 14px 'Segoe UI', sans-serif; color: #1a1a1a; margin: 0 0 16px; padding: 0 0 12px; border-bottom: 1px solid #999")).Append('>')
            .Append("<div").Append(Locked("display: block; font: 600 20px 'Segoe UI', sans-serif; color: #1a1a1a; margin: 0 0 10px")).Append('>')
            .Append(WebUtility.HtmlEncode(subject))
            .Append("</div>")
            .Append("<table").Append(Locked("display: table; border-collapse: collapse; font: 14px 'Segoe UI', sans-serif; color: #1a1a1a")).Append('>');
        Row(into, "From", Join(content.From));
        Row(into, "Sent", content.Date.LocalDateTime.ToString("f", culture));
        Row(into, "To", Join(content.To));
        Row(into, "Cc", Join(content.Cc));
        Row(into, "Bcc", Join(content.Bcc));
        // With no attachments this joins to an empty string, and Row leaves the line out.
        Row(into, "Attachments", string.Join("; ", content.Attachments.Select(a => $"{a.FileName} ({ByteSizeConverter.Format(a.Size, culture)})")));
        into.Append("</table></div>");
        // This wrapper holds only the message's own content. The strip stays outside it.
        into.Append("<div").Append(Locked("display: block; contain: paint")).Append('>');
        var body = content.Html;
        var head = BodyTag().Match(body);
        var tail = BodyEndTag().Match(body);
        // The closing div goes in first. It lands after the opening tag, so head.Index, taken from
        // the unmodified body, still points to the right place for the strip.
        body = tail.Success ? body.Insert(tail.Index, "</div>") : body + "</div>";
        return !head.Success ? into + body : body.Insert(head.Index + head.Length, into.ToString());
    }

    /// <summary>
    /// Empty values give no row at all. The label is appended unencoded, so it must be plain text.
    /// </summary>
    static void Row(StringBuilder into, string label, string value)
    {
        // An empty address list or attachment list reaches here as an empty string.
        if (value.Length is 0) { return; }
        into.Append("<tr").Append(Locked("display: table-row")).Append('>')
            .Append("<td").Append(Locked("display: table-cell; font: 14px 'Segoe UI', sans-serif; vertical-align: top; padding: 1px 12px 1px 0; color: #555; white-space: nowrap")).Append('>')
            .Append(label)
            .Append(":</td>")
            .Append("<td").Append(Locked("display: table-cell; font: 14px 'Segoe UI', sans-serif; vertical-align: top; padding: 1px 0; color: #1a1a1a")).Append('>')
            .Append(WebUtility.HtmlEncode(value))
            .Append("</td></tr>");
    }

    /// <summary>
    /// A style attribute that resets everything else and marks every declaration important, so the
    /// message's own styles can't reach the strip.
    /// </summary>
    static string Locked(string declarations) => " style=\"all: initial !important; " + string.Join("; ", from d in declarations.Split("; ") select d + " !important") + "\"";

    /// <summary>The body's opening tag; the strip goes in right after it.</summary>
    [GeneratedRegex("<body[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex BodyTag();

    /// <summary>Its closing tag; the wrapper around the message's own content closes before it.</summary>
    [GeneratedRegex(@"</body\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex BodyEndTag();

    /// <summary>
    /// Addresses are separated by "; ", and an empty list gives an empty string.
    /// </summary>
    static string Join(IReadOnlyList<EmailAddress> addresses) => string.Join("; ", addresses.Select(static a => a.Display));
}
