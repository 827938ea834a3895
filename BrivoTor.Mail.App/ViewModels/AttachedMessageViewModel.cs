using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Imap;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>An email attached to the message being viewed, shown like any other: the subject,
/// the headers and the attachments it carries.</summary>
public sealed partial class AttachedMessageViewModel : ObservableObject
{
    private readonly AttachedMessage _message;
    private readonly Func<HeadersWindow> _headers;

    public AttachedMessageViewModel(AttachedMessage message, AttachmentFiles files, Func<HeadersWindow> headers)
    {
        _message = message;
        _headers = headers;
        Attachments = AttachmentItem.For(files, message, message.Content.Attachments);
        // A constructor can't await, so thumbnails load in the background, are never cancelled,
        // and failures are logged instead of thrown.
        Tasks.LogFaults(AttachmentItem.LoadThumbnailsAsync(Attachments, CancellationToken.None), "Loading attachment thumbnails failed");
    }

    public MessageContent Content => _message.Content;
    public string SubjectText => Subjects.Display(Content.Subject);
    public string From => Line(Content.From);
    public string To => Line(Content.To);
    public string Cc => Line(Content.Cc);
    /// <summary>
    /// Shown in local time with the current culture's full date and short time.
    /// </summary>
    public string DateText => Content.Date.LocalDateTime.ToString("f", CultureInfo.CurrentCulture);

    public List<AttachmentItem> Attachments { get; }

    /// <summary>An attached message is content too, so it is held back until asked. The
    /// question applies to the message itself, so it travels with it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowRemoteContentBar))]
    public partial bool AllowRemoteContent { get; private set; }

    /// <summary>Whether any remote content was seen and held back: only then is the offer shown.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowRemoteContentBar))]
    public partial bool RemoteContentBlocked { get; set; }

    /// <summary>
    /// The bar is offered only while something was held back and has not been allowed yet.
    /// </summary>
    public bool ShowRemoteContentBar => RemoteContentBlocked && !AllowRemoteContent;

    /// <summary>
    /// Only this view's flag changes; nothing is recorded in a store, so the choice lasts only as
    /// long as this view model.
    /// </summary>
    [RelayCommand]
    private void LoadRemoteContent() => AllowRemoteContent = true;

    [RelayCommand]
    private void ViewHeaders() => _headers().Show(Content.Subject, RawHeaders.Of(_message.Mime), source: false);

    /// <summary>
    /// The same window serves both commands; source: true shows the whole raw text instead of just
    /// the headers.
    /// </summary>
    [RelayCommand]
    private void ViewSource() => _headers().Show(Content.Subject, RawHeaders.Text(_message.Mime), source: true);

    /// <summary>
    /// An empty list gives an empty string.
    /// </summary>
    private static string Line(IReadOnlyList<EmailAddress> addresses)
        => string.Join("; ", addresses.Select(a => a.Display));
}
