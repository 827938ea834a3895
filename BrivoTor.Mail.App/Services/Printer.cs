using System.Windows;
using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Prints a message: fetches its content when there isn't any already, lays it out for print,
/// shows the print window, and reports what went wrong when the message can't be read.
/// </summary>
public sealed class Printer
{
    private readonly IMessageReader _reader;
    private readonly IMailCache _mail;
    private readonly IRemoteContentStore _remoteContent;
    private readonly ViewState _view;
    private readonly Func<PrintWindow> _windows;

    public Printer(IMessageReader reader, IMailCache mail, IRemoteContentStore remoteContent, ViewState view, Func<PrintWindow> windows)
    {
        _reader = reader;
        _mail = mail;
        _remoteContent = remoteContent;
        _view = view;
        _windows = windows;
    }

    /// <summary>
    /// Shows the print window for a message, reading its content first if it isn't being shown.
    /// </summary>
    public async Task ShowAsync(MessageSummary message, MessageContent? shown)
    {
        try
        {
            // Content already on screen is reused. Otherwise it is read with no cancellation
            // token, so nothing here can cancel that read.
            var content = shown ?? await _reader.ReadAsync(message, CancellationToken.None);
            var account = _mail.GetFolder(message.FolderId)?.AccountId;
            // A message whose folder isn't in the cache has no account, so remote content is never
            // allowed for it.
            var allowed = account is not null && RemoteContentRule.Allows(_view.Settings.AlwaysLoadPictures, _remoteContent, account, message, content);
            // The print layout goes only on the copy made by "with"; the content that was passed
            // in keeps its own Html.
            _windows().Show(message, content with { Html = PrintLayout.Compose(content) }, allowed);
        }
        catch (MailException exception)
        {
            // Only MailException is turned into a dialog; any other exception goes back to the
            // caller.
            Dialogs.Show("Couldn't open the message. " + exception.Message, "Print", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
        }
    }
}
