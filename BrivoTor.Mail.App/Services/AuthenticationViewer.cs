using System.Windows;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Services;

public sealed class AuthenticationViewer
{
    private readonly IMessageReader _reader;
    private readonly Func<AuthenticationWindow> _windows;

    public AuthenticationViewer(IMessageReader reader, Func<AuthenticationWindow> windows)
        => (_reader, _windows) = (reader, windows);

    /// <summary>The content the reader is already showing, if it is showing this message — fetched again a
    /// second is a wait nobody asked for.</summary>
    public async Task ShowAsync(MessageSummary message, MessageContent? shown)
    {
        try
        {
            // When shown is passed, nothing is read, so the caller must pass content belonging to
            // this same message.
            var content = shown ?? await _reader.ReadAsync(message);
            _windows.Invoke().Show(message, content.Authentication);
        }
        catch (MailException ex)
        {
            // Only MailException becomes a dialog. Any other exception still faults the returned
            // task.
            Dialogs.Show($"Couldn't open the message. {ex.Message}", "Analyze",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
