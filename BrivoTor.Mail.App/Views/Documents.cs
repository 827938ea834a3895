using System.IO;
using System.Windows;
using System.Windows.Controls;
using BrivoTor.Mail.App.Services;
using static BrivoTor.Mail.Core.SimpleMarkdown;

namespace BrivoTor.Mail.App.Views;

/// <summary>Reads legal documents, and puts them into a view.</summary>
public static class Documents
{
    // These are embeds, not pages: the app ships in one file, so a stray
    // converter run or a missed copy can't leave a window with nothing in
    // it. Resolved against this assembly (GetManifestResourceStream wants
    // the assembly it was embedded in, not the executing one - from a
    // generic App that would find nothing).
    public static string Embedded(string logicalName)
    {
        using Stream stream = typeof(Documents).Assembly.GetManifestResourceStream(logicalName)
            ?? throw new InvalidOperationException(logicalName + " isn't embedded in the App");
        // The placeholders are plain text swaps; one that isn't in the document is simply left
        // out.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd()
            .Replace("{Product}", Branding.ProductName)
            .Replace("{Company}", Branding.Company)
            .Replace("{SupportEmail}", Branding.SupportEmail);
    }

    /// <summary>
    /// Lays out rendered blocks: keeps the headings, bolds what should be,
    /// and so on. Nothing here links out or runs anything.
    /// </summary>
    public static string Fill(Panel body, Document document)
    {
        foreach (Block block in document.Blocks)
        {
            body.Children.Add(Render(block));
        }
        // The title isn't added to the panel; it's returned for the caller to show.
        return document.Title;
    }

    public static UIElement Render(Block block)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        foreach (Run run in block.Runs)
        {
            // Bold inline text uses SemiBold, the same weight as headings.
            text.Inlines.Add(new System.Windows.Documents.Run(run.Text)
            {
                FontWeight = run.Bold ? FontWeights.SemiBold : FontWeights.Normal,
            });
        }

        switch (block.Kind)
        {
            case Kind.Heading:
                return Heading(text);
            case Kind.Bullet:
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                // The bullet is docked left at a fixed width, so wrapped lines hang under the
                // text, not under the bullet.
                var bullet = new TextBlock { Text = "•", Width = 18, Margin = new Thickness(6, 0, 0, 0) };
                DockPanel.SetDock(bullet, Dock.Left);
                row.Children.Add(bullet);
                row.Children.Add(text);
                return row;
            default:
                // Paragraphs get 10 below, bullets 6, so a list reads as one group.
                text.Margin = new Thickness(0, 0, 0, 10);
                return text;
        }
    }

    public static TextBlock Heading(TextBlock text)
    {
        // A resource reference, so the size follows the app's resources rather than being fixed
        // here.
        text.SetResourceReference(TextBlock.FontSizeProperty, "FontSize.Subtitle");
        text.FontWeight = FontWeights.SemiBold;
        text.Margin = new Thickness(0, 14, 0, 6);
        return text;
    }
}
