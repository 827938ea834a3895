using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Contacts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;
using BrivoTor.Mail.Core.SettingsSync;
using System.Windows.Threading;
using BrivoTor.Mail.Core.Sync;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>The whole window: the three panes, their sizes, and how background sync reports itself.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    // A dictionary read with GetValueOrDefault (not the indexer) so it's obvious, to readers and to the
    // compiler, that a missing account means the activity has finished.
    private readonly Dictionary<string, string> _activities = new(), _sending = new();
    /// <summary>
    /// An entry here means the account's last reported status was a failure. It outranks any
    /// activity in the status line and skips the wait in SyncNow.
    /// </summary>
    private readonly Dictionary<string, AccountProblem> _errors = new();

    /// <summary>Whether an undo is under way, so the tooltip says so.</summary>
    private bool _undoing;

    private readonly ISettingsStore _settings;
    private readonly IAccountStore _accounts;
    private readonly ISyncEngine _sync;
    private readonly Debouncer _refreshFolders, _showSelected;
    private readonly Composer _composer;
    private readonly IMessageReader _reader;
    private readonly HeaderViewer _headers;
    private readonly Printer _printer;
    private readonly AuthenticationViewer _analysis;
    private readonly IOutboxSender _outbox;
    private readonly IMailActions _actions;
    private readonly ILocalMail _localMail;
    private readonly IMailCache _mail;
    private readonly ReminderScheduler _scheduler;
    private readonly SettingsSyncService _settingsSync;
    private readonly ConnectionDetails _details;
    private string? _importantAccount, _notice;
    private readonly DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(15) };

    // The account a click asked to sync, and what that click waits on until the account's activity ends.
    private (string Account, TaskCompletionSource Done)? _syncNow;

    public ViewState View { get; }
    public UpdateService Updates { get; }
    public DefaultMailApp DefaultMailApp { get; }

    // Whether the banner that offers to make this the default mail program is showing. Gone once an update is
    // ready, so the two banners never stack on a narrow window.
    public bool OffersDefaultApp => DefaultMailApp.IsOffering && !Updates.IsReady;

    public LookTip LookTip { get; }

    // Gone once an update is ready, rather than stacked on top of a window at its smallest.
    public bool ShowsLookTip => LookTip.IsShowing && !Updates.IsReady;

    public FolderPaneViewModel Folders { get; }
    public MessageListViewModel Messages { get; }
    public MessageViewModel Reading { get; }

    [ObservableProperty]
    public partial string StatusText { get; private set; } = "";

    [ObservableProperty]
    public partial bool IsSyncing { get; private set; }

    /// <summary>
    /// A null text means the account's activity has ended, and its entry is removed rather than
    /// stored.
    /// </summary>
    private void SetStatus(Dictionary<string, string> into, string accountId, string? text)
    {
        if (text is null)
            into.Remove(accountId);
        else
            into[accountId] = text;
        RefreshStatus();

        // Only after the refresh above, so the status line has already dropped the activity when the waiting
        // sync command finishes.
        if (into == _activities && text is null && _syncNow is var (account, done) && account == accountId)
            done.TrySetResult();
    }

    /// <summary>
    /// A null problem clears the account. HasProblems follows the dictionary's count, so it turns
    /// false only when every account has cleared.
    /// </summary>
    private void SetProblem(string accountId, AccountProblem? problem)
    {
        if (problem is null)
            _errors.Remove(accountId);
        else
            _errors[accountId] = problem;
        HasProblems = _errors.Count > 0;
        RefreshStatus();
    }

    [ObservableProperty]
    public partial bool HasProblems { get; private set; }

    /// <summary>Shows what failed, naming the account.</summary>
    public void ShowConnectionDetails()
        => _details.Show(_accounts.GetAll()
            .Where(a => _errors.ContainsKey(a.Id)).Select(a => (a.EmailAddress, _errors[a.Id])));

    /// <summary>
    /// Builds the status line from scratch each time. Per account, a problem wins over sending, and
    /// sending wins over other activity. The address prefix is added only when more than one
    /// account exists. For example, with two accounts, one sending and a notice up, the line reads
    /// "notice   ·   a@x: Sending…".
    /// </summary>
    private void RefreshStatus()
    {
        var accounts = _accounts.GetAll();
        var statuses = accounts
            .Select(a => (Account: a.EmailAddress,
                Text: _errors.TryGetValue(a.Id, out var problem)
                    ? "⚠ " + problem.Message
                    : _sending.GetValueOrDefault(a.Id) ?? _activities.GetValueOrDefault(a.Id)))
            .Where(p => p.Text is not null)
            .Select(p => accounts.Count > 1 ? p.Account + ": " + p.Text : p.Text!)
            .ToList();
        if (_settingsSync.IsBusy)
            statuses.Add("Syncing settings…");
        if (_notice is not null)
            statuses.Insert(0, _notice);

        // "Up to date" appears only when accounts exist and nothing is reported. With no accounts
        // the line is blank.
        StatusText = statuses.Count > 0 ? string.Join("   ·   ", statuses) : accounts.Count > 0 ? "Up to date" : "";
        // Problems alone don't count as syncing. Only activity, sending or a settings sync does.
        IsSyncing = _activities.Count > 0 || _sending.Count > 0 || _settingsSync.IsBusy;
    }

    /// <summary>
    /// Passing null clears the notice at once. Any text replaces the previous notice rather than
    /// queueing behind it.
    /// </summary>
    public void Notify(string? text)
    {
        _notice = text;
        // Stopping first restarts the 15 seconds from the newest notice, so a notice shown late
        // doesn't vanish early.
        _noticeTimer.Stop();
        if (text is not null)
        {
            // Removing before adding keeps exactly one handler attached, however many notices are
            // shown.
            _noticeTimer.Tick -= ClearNotice;
            _noticeTimer.Tick += ClearNotice;
            _noticeTimer.Start();
        }
        RefreshStatus();
    }
    private void ClearNotice(object? sender, EventArgs e) => Notify(null);

    public ShellViewModel(
        ViewState view, FolderPaneViewModel folders, MessageListViewModel messages, MessageViewModel reading,
        ISettingsStore settings, IAccountStore accounts, ISyncEngine sync, IMailActions actions, Composer composer, IMessageReader reader,
        HeaderViewer headers, IMailCache mail, Printer printer, AuthenticationViewer analysis,
        ILocalMail localMail, IOutboxSender outbox, ReminderService reminders,
        ReminderScheduler scheduler, UpdateService updates, IUserDataChanges changes, SettingsSyncService settingsSync,
        DefaultMailApp defaultMailApp, LookTip lookTip, KnownSenders knownSenders, ConnectionDetails details)
    {
        _outbox = outbox;
        _localMail = localMail;
        _details = details;
        Updates = updates;
        DefaultMailApp = defaultMailApp;
        LookTip = lookTip;
        defaultMailApp.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DefaultMailApp.IsOffering)) OnPropertyChanged(nameof(OffersDefaultApp));
        };
        updates.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(UpdateService.IsReady))
            {
                OnPropertyChanged(nameof(OffersDefaultApp));
                OnPropertyChanged(nameof(ShowsLookTip));
            }
        };
        lookTip.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LookTip.IsShowing)) OnPropertyChanged(nameof(ShowsLookTip));
        };
        _settingsSync = settingsSync;
        _mail = mail;
        _scheduler = scheduler;
        _actions = actions;

        _headers = headers;
        _printer = printer;
        _analysis = analysis;

        View = view;
        Folders = folders;
        Messages = messages;
        Reading = reading;

        _settings = settings;
        _accounts = accounts;
        _sync = sync;
        _composer = composer;
        _reader = reader;

        // The two pass tallies and the sidebar order are clean recalculations of state already back in the
        // database, so a burst of sync events can safely collapse into one query instead of one per event.
        _refreshFolders = new Debouncer(TimeSpan.FromMilliseconds(250), folders.Refresh);

        sync.FoldersChanged += _refreshFolders.Trigger;
        sync.MessagesChanged += id => { _refreshFolders.Trigger(); messages.OnMessagesChanged(id); };
        // Logged here on the sync thread. Only the UI updates go through the dispatcher.
        sync.AccountStatusChanged += (id, problem) =>
        {
            // This runs on a sync worker thread; the property changes are raised on the dispatcher so that all
            // notifications stay on the UI thread.
            if (problem is not null) Log.Warn($"Account {id}: {problem.Message}{Environment.NewLine}{problem.Details}");
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                folders.SetAccountError(id, problem?.Message);
                SetProblem(id, problem);
            });
        };
        sync.ActivityChanged += (id, activity) => Application.Current.Dispatcher.BeginInvoke(() => SetStatus(_activities, id, activity));
        sync.QuotaChanged += (id, quota) =>
            Application.Current.Dispatcher.BeginInvoke(() => folders.SetQuota(id, quota));

        outbox.ActivityChanged += (id, activity) => Application.Current.Dispatcher.BeginInvoke(() => SetStatus(_sending, id, activity));
        // An empty subject is named "A message" rather than shown as empty quotes.
        outbox.Refused += (subject, reason) => Application.Current.Dispatcher.BeginInvoke(() =>
            Notify((subject.Length > 0 ? $"\"{subject}\"" : "A message") + $" couldn't be sent: {reason} It's in the Outbox."));

        localMail.Changed += () => { _refreshFolders.Trigger(); messages.OnLocalMailChanged(); };

        reminders.Changed += _refreshFolders.Trigger;

        knownSenders.Moved += () =>
        {
            // Only a tabbed inbox has an "other" tab for a sender to leave. With tabs off every inbox message is
            // already shown, and the store has nothing to move.
            if (!view.Settings.InboxTabs) return;

            // The sender becomes known; their earlier messages move from Other to Primary in the database.
            // Both the sidebar's unread counts and the open tab need that - the list is a snapshot.
            _refreshFolders.Trigger();
            // Only inbox folders are reloaded, since only they have Primary and Other tabs.
            foreach (var folder in _mail.GetFolders().Where(f => f.Role == FolderRole.Inbox))
                messages.OnMessagesChanged(folder.Id);
        };

        // Switching the open message to Primary puts its row on that tab, which isn't open to show it.
        reading.SenderMovedToPrimary += () =>
        {
            if (messages.ShowsTabs)
                messages.Tab = MessageCategory.Primary;
        };

        changes.Changed += change =>
        {
            // Only changes that arrived by sync are reloaded here. Changes from any other origin
            // are ignored.
            if (change.Origin != ChangeOrigin.Sync) return;
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                if (change.Kinds.HasFlag(UserDataKinds.Favorites)) folders.ReloadFavorites();
                if (change.Kinds.HasFlag(UserDataKinds.Reminders)) reminders.NotifyChanged();
            });
        };
        settingsSync.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsSyncService.IsBusy)) RefreshStatus();
        };
        // Subscribed first and then run once, so the banner and counts reflect reminders already
        // due at start. _refreshFolders must exist before this call.
        scheduler.DueChanged += OnDueChanged;
        OnDueChanged();
        folders.PropertyChanged += OnFolderPaneChanged;
        if (Program.Updated)
            Notify("Updated to version " + Branding.Version);

        // Created only after every handler that could call ShowSelected has been set up, so the
        // field is assigned before first use.
        _showSelected = new Debouncer(ShowDelay, ShowSelected);
        messages.PropertyChanged += (_, e) =>
        {
            // A body already in the cache (most bodies are now downloaded ahead of time) shows
            // after a very short pause - the delay is exactly what the reader refuses to do for a
            // local body during scrolling - while a message that still needs a download keeps the
            // full delay, so moving through the list never starts a download per row passed.
            if (e.PropertyName == nameof(MessageListViewModel.Selected))
                _showSelected.Trigger(messages.Selected is { } selected && mail.HasBody(selected.Message.Id)
                    ? QuickShow : ShowDelay);
        };

        // Widening back to the side-by-side layout ends the full-page reading view.

        bool inboxTabs = view.Settings.InboxTabs;
        // Any view setting change re-runs ShowSelected. The captured inboxTabs copy tells a tab
        // toggle apart from other settings.
        view.PropertyChanged += (_, _) =>
        {
            if (view.Settings.ReadingPane != ReadingPanePosition.FullPage)
                IsReading = false;
            _showSelected.Trigger();
            if (view.Settings.InboxTabs != inboxTabs)
            {
                inboxTabs = view.Settings.InboxTabs;

                // The tabs are the one place the current tab decides which mail a list is, so turning
                // them off or back on needs a fresh list. The folder pane counts follow the same setting.
                _refreshFolders.Trigger();
            }
        };

        reading.DeleteRequested += message =>
        {
            // The user already confirmed in the reader.
            var row = messages.Selected;
            // Acts only if the confirmed message is still the selected row. A selection that moved
            // on meanwhile is left alone.
            if (row?.Message.Id != message.Id) return;
            CloseFullPage();
            messages.Act(MessageAction.Delete, [row]);
        };

        reader.MessagesChanged += messages.OnMessagesChanged;
        actions.MessagesChanged += id =>
        {
            // The folder pane counts are recalculated too, because a message can move between folders.
            _refreshFolders.Trigger();
            messages.OnMessagesChanged(id);
        };
        actions.UndoChanged += () => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // The tooltip names the next thing undone.
            OnPropertyChanged(nameof(UndoToolTip));
            UndoCommand.NotifyCanExecuteChanged();
        });
    }

    /// <summary>
    /// With the pane off nothing is shown. In full-page mode a message is shown only while
    /// IsReading is set.
    /// </summary>
    private void ShowSelected()
    {
        bool shows = View.Settings.ReadingPane switch
        {
            ReadingPanePosition.Off => false,
            ReadingPanePosition.FullPage => IsReading,
            _ => true
        };
        // The full page has lost its message, for example after a delete, so it closes rather than
        // showing an empty page.
        if (shows && IsReading && Messages.Selected is null)
        {
            CloseFullPage();
            return;
        }

        var message = shows ? Messages.Selected?.Message : null;
        // A different id starts a new load. The same id only refreshes the shown row's state,
        // without reading the body again.
        if (message?.Id != Reading.Requested?.Id)
            Tasks.LogFaults(Reading.ShowAsync(message, true), "Showing the selected message failed");
        else if (message is not null)
            Reading.Refresh(message);
    }

    public bool HasAccounts => _accounts.GetAll().Count > 0;

    /// <summary>Whether the selected message is open in the full-page reading view.</summary>
    [ObservableProperty]
    public partial bool IsReading { get; private set; }

    [RelayCommand]
    public void OpenFullPage()
    {
        if (Messages.Selected is null)
            return;
        IsReading = true;

        // Bypass the normal selection delay so the full page opens immediately.
        _showSelected.Trigger(QuickShow);
    }

    [RelayCommand]
    public void CloseFullPage()
    {
        // A no-op when the full page isn't open, so folder changes don't clear a side-by-side
        // reading pane.
        if (!IsReading) return;
        IsReading = false;

        // Clear the reading pane, so the next message shown is requested afresh rather than matching
        // whatever was shown last.
        Tasks.LogFaults(Reading.ShowAsync(null, false), "Clearing the reading pane failed");
    }

    [ObservableProperty]
    public partial Account? FilteringFor { get; private set; }

    [RelayCommand]
    public void CloseFiltering() => FilteringFor = null;

    public void OpenFiltering(Account account) => FilteringFor = account;

    /// <summary>Selects the next or previous row.</summary>
    [RelayCommand]
    private void NextMessage() => Messages.SelectAdjacent(1);

    [RelayCommand]
    private void PreviousMessage() => Messages.SelectAdjacent(-1);

    // A blank composer for the selected folder's account.
    public void NewMail() => _composer.New(Folders.SelectedFolder?.AccountId);

    public void ShowInbox(string accountId) => Folders.OpenInboxWhenReady(accountId);

    [RelayCommand]
    private async Task SyncNow()
    {
        var at = Folders.SelectedFolder;
        // Virtual and unselectable folders belong to no single account to sync, so the click does
        // nothing.
        if (at is not { Selectable: true, IsVirtual: false }) return;

        // SetStatus sets the result when this account's activity finishes, so the command stays busy until then.
        var done = new TaskCompletionSource();
        // Set before the request, so the activity's end can be matched to this click. A later
        // click replaces the pair, and the earlier wait then ends only by its timeout.
        _syncNow = (at.AccountId, done);

        _sync.RequestSync(at);

        // An account that is already failing isn't waited on; otherwise the wait gives up after a minute.
        if (!_errors.ContainsKey(at.AccountId))
            await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(1)));
        // Cleared even after a timeout, so a late end of activity doesn't complete a finished
        // wait.
        _syncNow = null;
    }
    public string UndoToolTip => _undoing ? "Undoing…" : (_actions.UndoDescription ?? "Nothing to undo") + " (Ctrl+Z)";

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private async Task Undo()
    {
        _undoing = true;
        // Read before undoing, because the description moves on to the next thing once this undo
        // is done.
        var what = _actions.UndoDescription ?? "";
        // Drops any earlier notice so the outcome below isn't shown beside a stale one.
        Notify(null);
        try
        {
            var result = await _actions.UndoAsync();

            // The restore reuses the moved rows' ids, so the open folder loads those ids again and
            // SelectWhenShown picks each back out of the load.
            if (result is not null)
            {
                Messages.SelectWhenShown(result.Messages);
                // For example, 5 messages with 2 not found leaves 3 put back, shown as "Put back 3
                // of 5 messages".
                int back = result.Messages.Count - result.NotFound;

                // A description such as "Undo move" becomes "Undone: move". One without the prefix
                // gives a plain "Undone".
                Notify(result.NotFound == 0
                    ? "Undone" + (what.StartsWith("Undo ") ? ": " + what[5..] : "")
                    : back == 0 ? "Couldn't undo: the messages are still where they went."
                  : $"Put back {back:N0} of {result.Messages.Count:N0} messages. The others are still where they went.");
            }
            else
                Notify("Couldn't undo yet. Try again in a moment.");
        }
        finally
        {
            // Runs even when the undo throws, so the tooltip never stays on "Undoing…".
            _undoing = false;
            OnPropertyChanged(nameof(UndoToolTip));
        }
    }
    private bool CanUndo() => _actions.CanUndo;

    public async Task SendOutboxNowAsync()
    {
        // Sends only when the open list is an Outbox, using that folder's account.
        if (Messages.Folder is not { Role: FolderRole.Outbox } folder) return;
        try { await _outbox.SendNowAsync(folder.AccountId, CancellationToken.None); }

        // The user asked, so say why.
        catch (MailException e) { Dialogs.Show(e.Message, "Outbox", icon: System.Windows.MessageBoxImage.Error); }
    }

    public Task ReplyOrForwardAsync(bool forward, bool all)
    {
        var message = Messages.Selected?.Message;
        return message is null ? Task.CompletedTask : ReplyOrForwardAsync(message, forward, all);
    }

    public Task ForwardAsync(MessageSummary message) => ReplyOrForwardAsync(message, true, false);

    private async Task ReplyOrForwardAsync(MessageSummary message, bool forward, bool all)
    {
        try
        {
            // The body needed to quote or forward is usually already on screen: take it rather than read it again.
            var body = Shown(message) ?? await _reader.ReadAsync(message, CancellationToken.None);
            if (forward)
                await _composer.ForwardAsync(message, body);
            else
                _composer.Reply(message, body, all);
        }
        catch (MailException ex)
        {
            // The user asked, so say why.
            Dialogs.Show($"Couldn't open the message. {ex.Message}", forward ? "Forward" : "Reply",
                icon: System.Windows.MessageBoxImage.Error);
        }
    }

    public Task ForwardAsAttachmentAsync(IReadOnlyList<MessageSummary> messages)
        => _composer.ForwardAsAttachmentAsync(messages);

    public Task ViewHeadersAsync()
    {
        var message = Messages.Selected?.Message;
        return message is null ? Task.CompletedTask : _headers.ShowAsync(message);
    }
    public Task ViewSourceAsync()
    {
        var message = Messages.Selected?.Message;
        return message is null ? Task.CompletedTask : _headers.ShowSourceAsync(message);
    }
    public Task PrintSelectedAsync()
    {
        var message = Messages.Selected?.Message;
        return message is null ? Task.CompletedTask : _printer.ShowAsync(message, Shown(message));
    }
    public Task AnalyzeSelectedAsync()
    {
        var message = Messages.Selected?.Message;
        return message is null ? Task.CompletedTask : _analysis.ShowAsync(message, Shown(message));
    }

    // The body the reader already fetched for this message, so a second read of the same message -
    // print, analysis, reply, or forward - skips a read.
    private MessageContent? Shown(MessageSummary message)
        => Reading.Message?.Id == message.Id ? Reading.Content : null;

    /// <summary>
    /// Opens an outgoing draft for editing rather than in the reading view: replying to a draft would address
    /// the reply to your own address, since the sender is you.
    /// </summary>
    public Task OpenSelectedAsync(Action<MessageSummary> showInWindow)
    {
        var message = Messages.Selected?.Message;
        if (message is null) return Task.CompletedTask;

        // Local rows are looked up by their row id, because their kind, not the folder shown,
        // decides how they open.
        if (LocalMail.IsLocal(message.Id))
        {
            // Open what's actually there, not what the folder named.
            var local = _localMail.Get(LocalMail.RowId(message.Id));
            if (local is null) return Task.CompletedTask;
            if (!LocalMail.OpensForEditing(local.Kind))
            {
                showInWindow(message);
                return Task.CompletedTask;
            }
            return local.Kind == LocalMailKind.Outbox ? _composer.EditOutboxAsync(message) : _composer.EditDraftAsync(message);
        }

        // Server drafts also open in the composer, going by the folder's role.
        var folder = _mail.GetFolder(message.FolderId);
        if (folder?.Role == FolderRole.Drafts)
            return _composer.EditDraftAsync(message);

        showInWindow(message);
        return Task.CompletedTask;
    }

    public Task RestartSyncAsync() => _sync.RestartAsync();

    /// <summary>Sync's first start, once the window is up: what another computer changed is settled before the lists are drawn.</summary>
    public async Task StartSyncAsync()
    {
        // Settings from another computer are given three seconds to arrive before mail sync
        // starts, so favorites and order are in place first.
        await _settingsSync.FirstSyncAsync(TimeSpan.FromSeconds(3));
        await _sync.RestartAsync();
    }

    private void OnFolderPaneChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(FolderPaneViewModel.SelectedFolder)) return;

        // Both overlays close before the new folder's list is shown, so neither applies to the
        // wrong folder.
        CloseFullPage();
        CloseFiltering();
        Messages.Show(Folders.SelectedFolder);
        // Opening a real folder also asks sync for it. Virtual folders only show what is already
        // stored.
        if (Folders.SelectedFolder is { IsVirtual: false } selected)
            _sync.RequestSync(selected);
    }

    [ObservableProperty]
    public partial string? ImportantDueText { get; private set; }

    private void OnDueChanged()
    {
        // Sorted by due time so the first entry, and the account opened by the banner, is the
        // earliest important reminder.
        var due = _scheduler.Due.Where(r => r.Important).OrderBy(r => r.Due).ToList();
        _importantAccount = due.FirstOrDefault()?.AccountId;
        ImportantDueText = due.Count switch
        {
            0 => null,
            1 => "1 important reminder is due",
            var n => $"{n} important reminders are due"
        };
        _refreshFolders.Trigger();
    }

    [RelayCommand]
    private void ShowImportantReminders()
    {
        // One account gets its Due folder. More than one gets everyone's.
        bool several = _scheduler.Due.Where(r => r.Important).Select(r => r.AccountId).Distinct().Count() > 1;

        if (several) ShowAllReminders();
        else if (_importantAccount is { } account) Folders.SelectReminders(account);
    }

    [RelayCommand]
    private void ShowAllReminders()
    {
        CloseFullPage();
        CloseFiltering();
        Folders.ShowAllReminders();
    }

    /// <summary>
    /// Each change assigns a new settings copy, which raises the view's change event and re-runs
    /// the handler above.
    /// </summary>
    [RelayCommand]
    private void ToggleFolderPane() =>
        View.Settings = View.Settings with { FolderPaneCollapsed = !View.Settings.FolderPaneCollapsed };

    [RelayCommand]
    private void SetPinnedPlacement(PinnedPlacement placement) =>
        View.Settings = View.Settings with { Pinned = placement };

    [RelayCommand]
    private void SetReadingPane(ReadingPanePosition position) =>
        View.Settings = View.Settings with { ReadingPane = position };

    public WindowPlacement? LoadWindowPlacement() => _settings.Load<WindowPlacement>(SettingKeys.Window);

    /// <summary>
    /// 150 ms while scrolling past rows, 40 ms for a cached body or an explicit open.
    /// </summary>
    private static readonly TimeSpan ShowDelay = TimeSpan.FromMilliseconds(150), QuickShow = TimeSpan.FromMilliseconds(40);

    public void SaveWindowPlacement(WindowPlacement placement) => _settings.Save(SettingKeys.Window, placement);
}
