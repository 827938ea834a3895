/*  A message's preview — what shows where its body is not, and is not
 *  asked for: the thread, and the reminders list.
 */
using System.Text.RegularExpressions;

namespace BrivoTor.Mail.Core.Mail;

public static partial class Previews
{
    private const int Length = 200;

    public static string From(string plainText)
    {
        // Any run of whitespace, line breaks included, becomes one space, so the preview is a
        // single line.
        var flat = Whitespace().Replace(plainText, " ").Trim();
        // The cut is made before the trailing space is trimmed, so a preview can be a little
        // shorter than 200.
        return flat.Length <= Length
            ? flat
            : flat[..Length].TrimEnd();
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
