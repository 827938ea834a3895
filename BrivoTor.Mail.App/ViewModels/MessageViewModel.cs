using System.ComponentModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Contacts;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.ViewModels;

public sealed partial class MessageViewModel : ObservableObject
{
    private readonly IMessageReader reader;
    private readonly IMailActions actions;
    private readonly AttachmentFiles attachmentFiles;
    private readonly Composer composer;
    private readonly ReminderService reminders;
    private readonly IRemoteContentStore remoteContent;
    private readonly IMailCache mail;
    private readonly HeaderViewer headers;
    private readonly IPinStore pins;
    private readonly Printer printer;
    private readonly AuthenticationViewer analysis;
    private readonly ILocalMail localMail;
    private readonly Transfers transfers;
    private readonly ViewState view;
    private readonly IContactStore contacts;
    private readonly PeopleOpener people;
    private readonly IMailSender sender;
    private readonly IOutboxSender outbox;
    private readonly KnownSenders knownSenders;

    /// <summary>
    /// The token of the latest ShowAsync call.
    /// </summary>
    private CancellationTokenSource? _loading;
    /// <summary>
    /// The previous call's token. It is only cancelled when yet another call arrives, so one
    /// superseded read may still run to the end. Its result is dropped by the _loading checks.
    /// </summary>
    private CancellationTokenSource? _abandoned;

    public MessageViewModel(IMessageReader reader, IMailActions actions, AttachmentFiles attachmentFiles, Composer composer, ReminderService reminders, IRemoteContentStore remoteContent, IMailCache mail, HeaderViewer headers, IPinStore pins, Printer printer, AuthenticationViewer analysis, ILocalMail localMail, Transfers transfers, ViewState view, IContactStore contacts, PeopleOpener people, IMailSender sender, IOutboxSender outbox, KnownSenders knownSenders)
    {
        this.reader = reader;
        this.actions = actions;
        this.attachmentFiles = attachmentFiles;
        this.composer = composer;
        this.reminders = reminders;
        this.remoteContent = remoteContent;
        this.mail = mail;
        this.headers = headers;
        this.pins = pins;
        this.printer = printer;
        this.analysis = analysis;
        this.localMail = localMail;
        this.transfers = transfers;
        this.view = view;
        this.contacts = contacts;
        this.people = people;
        this.sender = sender;
        this.outbox = outbox;
        this.knownSenders = knownSenders;

        // These are shared services holding delegates to this instance. Detach must remove all
        // three.
        reminders.Changed += RefreshReminder;
        pins.Changed += RefreshPinned;
        view.PropertyChanged += OnViewChanged;
    }

    [ObservableProperty] public partial string? ReminderText { get; private set; }
    [ObservableProperty] public partial bool ReminderImportant { get; private set; }

    public void Detach()
    {
        reminders.Changed -= RefreshReminder;
        pins.Changed -= RefreshPinned;
        view.PropertyChanged -= OnViewChanged;
    }

    public event Action<MessageSummary>? DeleteRequested;

    [RelayCommand]
    private void Delete()
    {
        if (Message is { } message) DeleteRequested?.Invoke(message);
    }

    /// <summary>Deletes the open message, asking first. True when it was deleted.</summary>
    public bool DeleteOpenMessage()
    {
        if (Message is not { } message) return false;

        if (LocalMail.IsLocal(message.Id))
        {
            // Local messages never go through the mail actions. They are always treated as a
            // permanent delete, with no pin or reminder to warn about.
            if (!DeleteConfirmation.Ask(true, [(message, false, null)])) return false;
            localMail.Remove(LocalMail.RowId(message.Id));
            return true;
        }

        var reminder = reminders.For(message);
        // The prompt wording depends on whether the delete is permanent. An important reminder is
        // dismissed only after the delete went through.
        if (!DeleteConfirmation.Ask(actions.DeletesPermanently([message]), [(message, IsPinned, reminder)])) return false;
        try { actions.Delete([message]); }
        catch (MailException ex) { Dialogs.Show(ex.Message, "Delete", icon: MessageBoxImage.Warning); return false; }
        DismissImportant(reminder);
        return true;
    }

    private void DismissImportant(Reminder? reminder, string? accountId = null)
    {
        // After a move to another account, the reminder is dismissed under the target account's
        // id.
        if (reminder is { Important: true }) reminders.Dismiss([accountId is null ? reminder : reminder with { AccountId = accountId }], asked: true);
    }

    public event Action<MessageSummary>? MoveRequested;

    [RelayCommand(CanExecute = nameof(CanMove))]
    private void Move()
    {
        if (Message is { } message) MoveRequested?.Invoke(message);
    }

    /// <summary>
    /// Local messages can't move. A running cross-account transfer also blocks a second move.
    /// </summary>
    private bool CanMove => Message is { } message && !LocalMail.IsLocal(message.Id) && !IsMoving;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(MoveCommand))] public partial bool IsMoving { get; private set; }

    /// <summary>Moves the open message, asking first when it's headed for Trash. True when it moved.</summary>
    public async Task<bool> MoveOpenMessageAsync(MailFolder target)
    {
        // Moving to its own folder does nothing and reports false.
        if (Message is not { } message || message.FolderId == target.Id) return false;

        var discarding = target.Role == FolderRole.Trash;
        // A reminder is only looked up for Trash, so only a discard dismisses an important
        // reminder.
        var reminder = discarding ? reminders.For(message) : null;
        if (discarding && !DeleteConfirmation.Ask(false, [(message, IsPinned, reminder)])) return false;

        // An unknown source folder gives a null account. That never equals the target's account,
        // so it also takes the transfer path.
        if (AccountOf(message) != target.AccountId)
        {
            var left = false;
            IsMoving = true;
            // The callback can fire more than once. Using |= keeps "left" true once this message's
            // id has been reported.
            try { await transfers.MoveAsync([message], target, done => left |= done.Any(x => x.Id == message.Id)); }
            finally { IsMoving = false; }
            if (left) DismissImportant(reminder, target.AccountId);
            return left;
        }

        try
        {
            actions.Move([message], target);
            DismissImportant(reminder);
            return true;
        }
        catch (MailException ex)
        {
            Dialogs.Show(ex.Message, "Move", icon: MessageBoxImage.Warning);
            return false;
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FlagMenuText))] public partial bool IsFlagged { get; private set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PinMenuText))] public partial bool IsPinned { get; private set; }

    public string FlagMenuText => IsFlagged ? "Un_flag" : "_Flag";
    public string PinMenuText => IsPinned ? "Un_pin" : "_Pin";

    [RelayCommand]
    private void ToggleFlag()
    {
        if (Message is not { } message) return;
        var flagged = !IsFlagged;
        try { actions.SetFlagged([message], flagged); }
        catch (MailException ex) { Dialogs.Show(ex.Message, "Flag", icon: MessageBoxImage.Warning); return; }
        // The local copy changes only after the server call succeeded, so a failed flag leaves the
        // view as it was.
        Message = message with { Flags = flagged ? message.Flags | MessageFlags.Flagged : message.Flags & ~MessageFlags.Flagged };
        IsFlagged = flagged;
    }

    [RelayCommand]
    private void TogglePin()
    {
        if (Message is not { } message || AccountOf(message) is not { } account) return;
        // IsPinned isn't set here. It follows through pins.Changed and RefreshPinned.
        pins.SetPinned(account, MessageKey.Of(message), !IsPinned);
    }

    private void RefreshPinned() => IsPinned = Message is { } message && AccountOf(message) is { } account
                                             && pins.GetPinned(account).Contains(MessageKey.Of(message));

    /// <summary>Takes in a changed copy of the open message when it is this one.</summary>
    public void Refresh(MessageSummary message)
    {
        // Updates for any other message are ignored.
        if (Message?.Id != message.Id) return;
        Message = message;
        IsFlagged = message.Flags.HasFlag(MessageFlags.Flagged);
        // A refreshed copy can change the category or folder that ShowMoveToPrimary depends on.
        OnPropertyChanged(nameof(ShowMoveToPrimary));
    }

    [RelayCommand]
    private void Remind()
    {
        if (Message is { } message) reminders.Prompt([message]);
    }

    private void RefreshReminder()
    {
        var reminder = Message is { } message ? reminders.For(message) : null;
        ReminderImportant = reminder?.Important == true;
        ReminderText = reminder is null ? null : $"{(reminder.Important ? "Important reminder" : "Reminder")}: {reminder.Due.LocalDateTime.ToString("f", CultureInfo.CurrentCulture)}";
    }

    public MessageSummary? Message { get; private set; }

    /// <summary>The message the UI should be showing right now — the one last asked for.</summary>
    public MessageSummary? Requested { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(From), nameof(SenderName), nameof(To), nameof(Cc), nameof(Bcc), nameof(SubjectText), nameof(DateText), nameof(CanAlwaysAllowSender), nameof(AlwaysAllowText), nameof(ShowUnsubscribe), nameof(UnsubscribeToolTip))] public partial MessageContent? Content { get; private set; }
    [ObservableProperty] public partial List<AttachmentItem> Attachments { get; private set; } = [];
    [ObservableProperty] public partial bool IsLoading { get; private set; }
    [ObservableProperty] public partial string? Error { get; private set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowRemoteContentBar))] public partial bool AllowRemoteContent { get; private set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowRemoteContentBar))] public partial bool RemoteContentBlocked { get; set; }
    public bool ShowRemoteContentBar => RemoteContentBlocked && !AllowRemoteContent;

    public bool HasMessage => Message is not null;

    public bool IsLocal => Message is { } message && LocalMail.IsLocal(message.Id);

    public IReadOnlyList<AddressItem> From => Items(Content?.From);
    public IReadOnlyList<AddressItem> To => Items(Content?.To);
    public IReadOnlyList<AddressItem> Cc => Items(Content?.Cc);
    public IReadOnlyList<AddressItem> Bcc => Items(Content?.Bcc);

    public string SubjectText => Subjects.Display(Content?.Subject);
    public string SenderName => Content?.From.FirstOrDefault() is { } sender ? sender.Name is { Length: > 0 } name ? name : sender.Address : "";
    public string DateText => Content?.Date.LocalDateTime.ToString("f", CultureInfo.CurrentCulture) ?? "";

    private static readonly TimeSpan QuickRead = TimeSpan.FromMilliseconds(150);

    public async Task ShowAsync(MessageSummary? message, bool markRead)
    {
        // A new request abandons the one in flight and cancels the one abandoned before it.
        var loading = _loading;
        if (loading is not null)
        {
            _abandoned?.Cancel();
            _abandoned = loading;
        }

        var source = _loading = new CancellationTokenSource();
        // Set before any await, so the UI knows the target even while the read is pending.
        Requested = message;
        if (message is null)
        {
            Show(null, null);
            return;
        }

        var read = reader.ReadAsync(message, source.Token);

        // Hold off clearing the old message until the new one actually needs a download.
        if (await Task.WhenAny(read, Task.Delay(QuickRead)) != read && _loading == source)
        {
            // The read took longer than QuickRead, so the old message is cleared and a spinner
            // shown. The _loading check skips this when a newer request started during the wait.
            Show(message, null);
            IsLoading = true;
        }

        MessageContent content;
        // Cancellation means a newer request owns the view, so nothing is shown.
        try { content = await read; }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            // MailException is an expected failure with a message fit for the user. Anything else
            // is logged and gets a generic text.
            if (ex is not MailException) Log.Error("Showing a message failed", ex);
            if (_loading == source)
            {
                Show(message, null);
                Error = ex is MailException ? $"Couldn't open this message. {ex.Message}" : "This message couldn't be displayed.";
            }
            return;
        }
        finally
        {
            // Only the current request may clear the spinner. A stale one finishing must not hide
            // a newer request's spinner.
            if (_loading == source) IsLoading = false;
        }

        // A newer request started while this one was reading.
        if (_loading != source) return;

        Show(message, content);
        // Thumbnails use this request's token, so they stop once another message replaces it.
        Tasks.LogFaults(AttachmentItem.LoadThumbnailsAsync(Attachments, source.Token), "Loading attachment thumbnails failed");
        // Marking read runs after the message is on screen, off the UI thread. A MailException
        // there is swallowed and the message simply stays unread.
        if (markRead && message.IsUnread) Tasks.LogFaults(MarkReadAsync(message), "Marking the message read failed");
    }

    private async Task MarkReadAsync(MessageSummary message)
    {
        try { await Task.Run(() => actions.SetRead([message], true)); }
        catch (MailException) { }
    }

    private void Show(MessageSummary? message, MessageContent? content)
    {
        // Resets every per-message state. Called with null content while loading and again once
        // the content arrives.
        Message = message;
        OnPropertyChanged(nameof(HasMessage));
        OnPropertyChanged(nameof(IsLocal));
        MoveCommand.NotifyCanExecuteChanged();
        RefreshReminder();
        RefreshPinned();
        IsFlagged = message?.Flags.HasFlag(MessageFlags.Flagged) == true;
        Error = null;
        UnsubscribeRequested = false;
        MovedToPrimary = false;
        OnPropertyChanged(nameof(ShowMoveToPrimary));

        AllowRemoteContent = message is not null && PicturesAllowed(message, content);
        // Only a cleared view resets the blocked flag. With content it stays as last set through
        // its public setter.
        if (content is null) RemoteContentBlocked = false;

        Content = content;
        Attachments = message is null || content is null
            ? []
            : AttachmentItem.For(attachmentFiles, new StoredAttachments(reader, message), content.Attachments);
    }

    private bool PicturesAllowed(MessageSummary message, MessageContent? content)
    {
        // No known account means no pictures. Without content yet, only the global switch or a
        // per-message allowance counts.
        return AccountOf(message) is { } account
            && (content is { } ? RemoteContentRule.Allows(view.Settings.AlwaysLoadPictures, remoteContent, account, message, content)
                               : view.Settings.AlwaysLoadPictures || remoteContent.IsAllowed(account, MessageKey.Of(message)));
    }

    private void OnViewChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only ever turns pictures on. Switching AlwaysLoadPictures off doesn't hide them in the
        // open message.
        if (!AllowRemoteContent && Message is { } message) AllowRemoteContent = PicturesAllowed(message, Content);
        OnPropertyChanged(nameof(ShowMoveToPrimary));
    }

    [RelayCommand]
    private void LoadRemoteContent()
    {
        AllowRemoteContent = true;
        // The allowance is stored per message for its account. With no account, pictures still
        // show this time but nothing is saved.
        if (Message is { } message && AccountOf(message) is { } account) remoteContent.Allow(account, MessageKey.Of(message));
    }

    // DMARC proves the address is the real sender — without it the whole address can be spoofed.
    public bool CanAlwaysAllowSender => Content is { } content && content.Authentication.DmarcPassed && RemoteContentRule.Sender(content) is not null;
    public string AlwaysAllowText => $"Always load pictures from {(Content is { } content ? RemoteContentRule.Sender(content) : "")}";

    [RelayCommand]
    private void AllowSenderRemoteContent()
    {
        if (Message is not { } message || Content is not { } content || AccountOf(message) is not { } account) return;
        if (RemoteContentRule.Sender(content) is not { } sender) return;

        remoteContent.AllowSender(account, sender);
        AllowRemoteContent = true;
    }

    /// <summary>
    /// Hidden for local messages and once an email request was sent.
    /// </summary>
    public bool ShowUnsubscribe => Content is { } content && !IsLocal && !UnsubscribeRequested
                                   && UnsubscribeRule.Decide(content) != UnsubscribeAction.None;
    public string UnsubscribeToolTip => Content is { } content && UnsubscribeRule.Decide(content) == UnsubscribeAction.Email
        ? "Email the sender asking to be taken off their list."
        : "Open the sender's unsubscribe page in your browser.";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowUnsubscribe))] public partial bool UnsubscribeRequested { get; private set; }

    /// <summary>
    /// Only for Promotions or uncategorized mail with a sender address, in an inbox, with inbox
    /// tabs on, and not already moved.
    /// </summary>
    public bool ShowMoveToPrimary => Message is { Category: MessageCategory.Promotions or MessageCategory.Uncategorized, FromAddress.Length: > 0 }
                                     && !IsLocal
                                     && !MovedToPrimary
                                     && view.Settings.InboxTabs
                                     && mail.GetFolder(Message.FolderId) is { Role: FolderRole.Inbox };

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowMoveToPrimary), nameof(MovedToPrimaryText))] public partial bool MovedToPrimary { get; private set; }
    public string MovedToPrimaryText => $"Mail from {SenderName} now goes to Primary";

    public event Action? SenderMovedToPrimary;

    [RelayCommand]
    private async Task MoveToPrimaryAsync()
    {
        // The command has no CanExecute, so the same conditions are checked again here.
        if (Message?.FromAddress is not { } sender || !ShowMoveToPrimary) return;
        if (Dialogs.Show($"Move mail from {SenderName} to Primary?\n\nEvery message from them goes to Primary from now on.",
                         "Move to Primary", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK) != MessageBoxResult.OK) return;

        try { await knownSenders.MoveToPrimaryAsync(sender); }
        catch (Exception ex)
        {
            Log.Error("Moving a sender to Primary failed", ex);
            Dialogs.Show($"Not moved. {ex.Message}", "Move to Primary", icon: MessageBoxImage.Warning);
            return;
        }

        MovedToPrimary = true;
        SenderMovedToPrimary?.Invoke();
    }

    [RelayCommand]
    private void Unsubscribe()
    {
        if (Message is not { } message || Content is not { } content || AccountOf(message) is not { } account) return;

        switch (UnsubscribeRule.Decide(content))
        {
            // The when guards mean that a decision without the matching link does nothing.
            case UnsubscribeAction.Email when content.Unsubscribe?.Mailto is { } mailto:
                if (Dialogs.Show($"Unsubscribe from {SenderName}?\n\nAn email asking to be taken off their list will be sent from your account.",
                                 "Unsubscribe", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK) != MessageBoxResult.OK) return;
                try
                {
                    // UnsubscribeRequested is set only when neither call throws, so a failure
                    // leaves the button showing.
                    sender.Send(UnsubscribeRule.Request(account, mailto), DraftSource.None);
                    outbox.Send(account);
                    UnsubscribeRequested = true;
                }
                catch (MailException ex) { Dialogs.Show($"Not sent. {ex.Message}", "Unsubscribe", icon: MessageBoxImage.Warning); }
                break;
            case UnsubscribeAction.Web when content.Unsubscribe?.Web is { } web:
                // The web route opens the page without asking and leaves UnsubscribeRequested
                // false, so the button stays.
                Browser.Open(web.AbsoluteUri);
                break;
        }
    }

    /// <summary>
    /// Null when the folder isn't in the cache. Callers treat that as "no account" and mostly do
    /// nothing.
    /// </summary>
    private string? AccountOf(MessageSummary message) => mail.GetFolder(message.FolderId)?.AccountId;

    [RelayCommand]
    private void Reply() => ReplyTo(all: false);

    [RelayCommand]
    private void ReplyAll() => ReplyTo(all: true);

    [RelayCommand]
    private Task Forward() => Message is { } message && Content is { } content
        ? composer.ForwardAsync(message, content)
        : Task.CompletedTask;

    [RelayCommand]
    private Task ForwardAsAttachment() => Message is { } message ? composer.ForwardAsAttachmentAsync([message]) : Task.CompletedTask;

    [RelayCommand]
    private void Compose(MailtoLink? link) => composer.NewFromLink(link, Message is { } message ? AccountOf(message) : null);

    [RelayCommand]
    private Task ViewHeaders() => Message is { } message ? headers.ShowAsync(message) : Task.CompletedTask;

    [RelayCommand]
    private Task ViewSource() => Message is { } message ? headers.ShowSourceAsync(message) : Task.CompletedTask;

    [RelayCommand]
    private Task Analyze() => Message is { } message ? analysis.ShowAsync(message, Content) : Task.CompletedTask;

    [RelayCommand]
    private Task Print() => Message is { } message && Content is { } content ? printer.ShowAsync(message, content) : Task.CompletedTask;

    private void ReplyTo(bool all)
    {
        if (Message is { } message && Content is { } content) composer.Reply(message, content, all);
    }

    /// <summary>
    /// The last item is marked so the view can leave out the separator after it.
    /// </summary>
    private IReadOnlyList<AddressItem> Items(IReadOnlyList<EmailAddress>? addresses) => addresses is null ? []
        : addresses.Select((a, i) => new AddressItem(a, i == addresses.Count - 1, contacts, people)).ToList();
}
