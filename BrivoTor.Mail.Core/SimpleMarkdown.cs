/*
 * Parses a small line-based markdown subset into an optional title and a list of heading,
 * paragraph and bullet blocks, each split into bold and plain runs. Parse keeps one open paragraph
 * or bullet in a buffer, and Close turns it into a block on a blank line, a new marker or the end
 * of the text.
 */
using System.Collections.Generic;
using System.Text;

namespace BrivoTor.Mail.Core;

public static class SimpleMarkdown
{
    public sealed record Document(string? Title, IReadOnlyList<Block> Blocks);
    public sealed record Block(Kind Kind, IReadOnlyList<Run> Runs);
    public sealed record Run(string Text, bool Bold);
    public enum Kind { Heading, Paragraph, Bullet }

    public static Document Parse(string text)
    {
        string? title = null;
        var blocks = new List<Block>();
        Kind? open = null;
        var pending = new StringBuilder();

        void Close()
        {
            if (open is { } kind) blocks.Add(new(kind, Runs(pending.ToString())));
            open = null;
            pending.Clear();
        }

        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            // A blank line ends the open paragraph or bullet.
            if (line.Length == 0) { Close(); continue; }

            if (line.StartsWith("# ", System.StringComparison.Ordinal))
            {
                Close();
                // Only the first "# " line becomes the title; later ones are dropped, though each
                // still closes the open block.
                title ??= line[2..].Trim();
            }
            else if (line.StartsWith("## ", System.StringComparison.Ordinal))
            {
                Close();
                blocks.Add(new(Kind.Heading, Runs(line[3..].Trim())));
            }
            else if (line.StartsWith("- ", System.StringComparison.Ordinal))
            {
                Close();
                open = Kind.Bullet;
                pending.Append(line[2..].Trim());
            }
            else
            {
                // An unmarked line continues whatever block is open and is joined with a space, so
                // a wrapped bullet stays one item.
                open ??= Kind.Paragraph;
                if (pending.Length > 0) pending.Append(' ');
                pending.Append(line);
            }
        }
        Close();

        return new Document(title, blocks);
    }

    // Every "**" toggles bold for the text after it.
    static IReadOnlyList<Run> Runs(string text)
    {
        var runs = new List<Run>();
        bool bold = false;
        foreach (string part in text.Split("**"))
        {
            if (part.Length > 0) runs.Add(new(part, bold));
            // Example: "a **b** c" gives "a " plain, "b" bold and " c" plain. Empty parts are
            // skipped but still toggle.
            bold = !bold;
        }
        return runs;
    }
}
