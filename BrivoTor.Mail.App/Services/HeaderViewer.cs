using System.Windows;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// A message's headers, or its full source: what was read of it and what every tool it went through added on the
/// way, for finding where an address was rewritten, what authenticated it and where it really came from.
/// Both are asked for, so are as current as the moment they are looked at.
/// </summary>
public sealed class HeaderViewer(IMessageReader reader, Func<HeadersWindow> windows)
{
    /// <summary>
    /// Both views read the same MIME bytes and differ only in how those bytes become text.
    /// </summary>
    public Task ShowAsync(MessageSummary message) => ShowAsync(message, RawHeaders.Of, source: false);
    public Task ShowSourceAsync(MessageSummary message) => ShowAsync(message, RawHeaders.Text, source: true);

    private async Task ShowAsync(MessageSummary message, Func<byte[], string> text, bool source)
    {
        try
        {
            // The bytes are read again on every open and cannot be cancelled. Only a MailException
            // is shown; anything else reaches the caller.
            var mime = await reader.ReadMimeAsync(message, CancellationToken.None);
            windows().Show(message.Subject, text(mime), source);
        }
        catch (MailException ex) { Dialogs.Show($"Couldn't get the {(source ? "source" : "headers")}. {ex.Message}", source ? "Source" : "Headers", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
