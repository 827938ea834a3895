using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;
using BrivoTor.Mail.Core;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.App;

namespace BrivoTor.Mail.App.ViewModels;

public sealed partial class MessageListViewModel : ObservableObject
{
    public MessageListViewModel(IMailCache cache, IMailActions actions, IPinStore pins,
        IReminderStore reminderStore, ReminderService reminders, IServerSearch serverSearch,
        ViewState view, Prefetcher prefetcher, PreviewFiller previews, ILocalMail localMail,
        Transfers transfers, IAccountStore accounts)
    {
        _accounts = accounts;
        _localMail = localMail;
        _transfers = transfers;
        _prefetcher = prefetcher;
        _previews = previews;
        previews.Filled += OnPreviewsFilled;
        _serverSearch = serverSearch;
        // Typing reloads once, after a 300 ms pause, not per keystroke.
        _searchSoon = new Debouncer(TimeSpan.FromMilliseconds(300), () => Reload(rebuild: true));
        _cache = cache;
        _actions = actions;
        _pins = pins;
        _reminderStore = reminderStore;
        _reminders = reminders;
        // A reminder change reloads in place, keeping the selection and scroll.
        reminders.Changed += () => Reload(rebuild: false);
        _view = view;
        _lastSettings = view.Settings;
        // Pin and message changes arriving together reload once, 250 ms after the last.
        _reloadSoon = new Debouncer(TimeSpan.FromMilliseconds(250), () => Reload(rebuild: false));
        pins.Changed += _reloadSoon.Trigger;
        _view.PropertyChanged += OnViewChanged;
    }

    [ObservableProperty] public partial ICollectionView? Items { get; private set; }

    [ObservableProperty] public partial string Title { get; private set; } = "";

    public MailFolder? Folder => _folder;
    private readonly ILocalMail _localMail;
    private readonly Transfers _transfers;
    private readonly IAccountStore _accounts;

    /// When on, newly-arrived rows are held out rather than slotted in, so the list
    /// doesn't shift while a message is open. Turning it off merges whatever accumulated.
    public bool HoldNewRows
    {
        get => field;
        set
        {
            if (field == value) return;
            field = value;
            // Turning the hold off with rows held merges them in at once.
            if (!value && HeldNotice is not null) Reload(rebuild: false);
        }
    }

    [ObservableProperty] public partial string? HeldNotice { get; private set; }

    [ObservableProperty] public partial MessageRow? Selected { get; set; }

    /// Selects one of these messages once a load brings it in.
    public void SelectWhenShown(IReadOnlyList<MessageSummary> messages)
    {
        _selectWhenShown = messages;
        SelectPutBack();
    }

    /// <summary>
    /// Matches by Message-ID when the message has one, otherwise by UID, and always within the same
    /// folder.
    /// </summary>
    private bool IsPutBack(MessageRow row) =>
        _selectWhenShown.Any(m => m.FolderId == row.Message.FolderId &&
                                  (m.MessageId is not null ? m.MessageId == row.Message.MessageId : m.Uid == row.Message.Uid));

    /// <summary>Select + clear the put-back (SelectWhenShown) if the reload already
    /// brought that message in.</summary>
    private void SelectPutBack()
    {
        if (_selectWhenShown.Count <= 0) return;
        var back = _rows.FirstOrDefault(IsPutBack);
        if (back is null) return;
        Selected = back;
        // Cleared only after the row is found, so a later load can still select it.
        _selectWhenShown = [];
    }

    /// <summary>In the Outbox, sending is retries, not cache-syncing.</summary>
    public bool IsOutbox => _folder?.Role == FolderRole.Outbox;
    public bool CanMove => _folder is { IsVirtual: false };

    public void SelectAdjacent(int delta)
    {
        if (Items is null || Selected is null) return;
        var rows = Items.Cast<MessageRow>().ToList();
        var at = rows.IndexOf(Selected) + delta;
        if (at >= 0 && at < rows.Count) { Selected = rows[at]; return; }
        // Stepping past either end of a page loads the neighbouring page, then selects its last or
        // first row once it arrives.
        if (IsPaged && at < 0 && Page > 1) { _selectOnLoad = SelectOnLoad.Last; GoToPage(Page - 1); }
        else if (IsPaged && at >= rows.Count && Page < PageCount) { _selectOnLoad = SelectOnLoad.First; GoToPage(Page + 1); }
    }

    public bool Checkboxes => _view.Settings.Checkboxes;
    public bool FlagColumn => _view.Settings.FlagColumn;
    public bool ActionBar => _view.Settings.ActionBar;
    public int PageSize => _view.Settings.PageSize;

    /// <summary>
    /// Pagination needs a concrete folder to count — search spans folders, and a
    /// smart folder is a query over several, so both stay a scrolled list.
    /// </summary>
    public bool IsPaged => PageSize > 0 && !IsSearching && _folder is { IsVirtual: false };

    /// <summary>The strip above the list, which exists only while it has a row to hold.</summary>
    public bool HasListBar => Checkboxes || ActionBar || IsPaged;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CheckedCount), nameof(AllChecked), nameof(HasChosen))]
    public partial IReadOnlySet<long> Checked { get; private set; } = new HashSet<long>();

    public int CheckedCount => Checked.Count;

    /// <summary>Rows in the list's order.</summary>
    public IReadOnlyList<MessageRow> CheckedRows =>
        _rows.Where(r => Checked.Contains(r.Message.Id)).ToList();

    public int SelectedCount
    {
        get;
        set
        {
            if (field == value) return;
            field = value;
            OnPropertyChanged(nameof(HasChosen));
        }
    }

    public bool HasChosen => Checkboxes ? Checked.Count > 0 : SelectedCount > 0;

    /// <summary>null = some-but-not-all, for a select-all checkbox's indeterminate state.</summary>
    public bool? AllChecked
    {
        // PruneChecked trims Checked to the listed rows after each load and removal, so a count
        // equal to the rows means all of them.
        get => Checked.Count == 0 ? false : Checked.Count < _rows.Count ? null : true;
        // The header click clears when all are checked. From none or some it checks all, so a
        // partial state never clears.
        set { if (value != true && AllChecked is not null) ClearChecked(); else CheckAll(); }
    }

    public void ToggleChecked(MessageRow row)
    {
        // A new set each time, so the property changes and its dependents are notified. Editing
        // the old set in place would not be seen.
        var next = new HashSet<long>(Checked);
        if (!next.Remove(row.Message.Id)) next.Add(row.Message.Id);
        _checkAnchor = row.Message.Id;
        Checked = next;
    }

    public void CheckRange(MessageRow to)
    {
        var rows = Items?.Cast<MessageRow>().ToList() ?? [];
        var from = rows.FindIndex(r => r.Message.Id == _checkAnchor);
        var end = rows.IndexOf(to);
        // With no anchor in the list, a shift-click acts as a plain toggle.
        if (from < 0 || end < 0) { ToggleChecked(to); return; }

        var next = new HashSet<long>(Checked);
        // Inclusive, in either direction: an anchor at 5 and a target at 2 check rows 2 to 5. The
        // anchor doesn't move.
        foreach (var r in rows.Skip(Math.Min(from, end)).Take(Math.Abs(end - from) + 1))
            next.Add(r.Message.Id);
        Checked = next;
    }

    public void CheckAll() => Checked = _rows.Select(r => r.Message.Id).ToHashSet();

    public void ClearChecked()
    {
        _checkAnchor = null;
        // Only a non-empty set is replaced, so clearing an empty one raises no change.
        if (Checked.Count > 0) Checked = new HashSet<long>();
    }

    private void PruneChecked()
    {
        if (Checked.Count > 0)
        {
            var visible = _rows.Select(r => r.Message.Id).ToHashSet();
            // Replaced only when some checked row has left the list.
            if (!Checked.All(visible.Contains))
                Checked = Checked.Where(visible.Contains).ToHashSet();
        }
        // AllChecked also depends on the row count, so it is raised even when Checked is
        // unchanged.
        OnPropertyChanged(nameof(AllChecked));
    }

    private void ClearIfActedOn(IReadOnlyList<MessageRow> rows)
    {
        // The checks are cleared only when the action covered exactly the checked rows; acting on
        // one row keeps the others checked.
        if (Checked.Count > 0 && rows.Count == Checked.Count && rows.All(r => Checked.Contains(r.Message.Id)))
            ClearChecked();
    }

    /// <summary>1-based.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageText), nameof(PageCount))]
    [NotifyCanExecuteChangedFor(nameof(FirstPageCommand), nameof(PreviousPageCommand),
                                nameof(NextPageCommand), nameof(LastPageCommand))]
    public partial int Page { get; private set; } = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageText), nameof(PageCount))]
    [NotifyCanExecuteChangedFor(nameof(FirstPageCommand), nameof(PreviousPageCommand),
                                nameof(NextPageCommand), nameof(LastPageCommand))]
    public partial int TotalCount { get; private set; }

    /// <summary>
    /// Ceiling division, at least 1: 2,501 messages at 100 a page make 26 pages.
    /// </summary>
    public int PageCount => IsPaged ? Math.Max(1, (TotalCount + PageSize - 1) / PageSize) : 1;

    public string? PageText
    {
        get
        {
            if (!IsPaged) return null;
            if (TotalCount == 0)
                return !UnreadOnly
                    ? TabEmptyText(ShowsTabs ? Tab : null) ?? "No messages"
                    : "No unread messages";
            // Page 3 at 50 a page, with 120 messages, reads "101–120 of 120".
            var from = (Page - 1) * PageSize + 1;
            var to = Math.Min(Page * PageSize, TotalCount);
            return $"{from:N0}–{to:N0} of {TotalCount:N0}";
        }
    }

    private bool CanGoBack() => IsPaged && Page > 1;
    private bool CanGoForward() => IsPaged && Page < PageCount;

    [RelayCommand(CanExecute = nameof(CanGoBack))] private void FirstPage() => GoToPage(1);
    [RelayCommand(CanExecute = nameof(CanGoBack))] private void PreviousPage() => GoToPage(Page - 1);
    [RelayCommand(CanExecute = nameof(CanGoForward))] private void NextPage() => GoToPage(Page + 1);
    [RelayCommand(CanExecute = nameof(CanGoForward))] private void LastPage() => GoToPage(PageCount);

    private void GoToPage(int page)
    {
        Page = page;
        ClearChecked();
        Reload(rebuild: true);
    }

    private void NotifyPaging()
    {
        OnPropertyChanged(nameof(IsPaged));
        OnPropertyChanged(nameof(HasListBar));
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(PageCount));
        FirstPageCommand.NotifyCanExecuteChanged();
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
        LastPageCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSearching), nameof(IsPaged), nameof(HasListBar), nameof(PageText), nameof(CanFilterUnread), nameof(ShowsUnreadStrip), nameof(ShowsTabs))]
    [NotifyCanExecuteChangedFor(nameof(SearchServerCommand))]
    public partial string SearchText { get; set; } = "";

    partial void OnSearchTextChanged(string value) => _searchSoon.Trigger();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SearchServerCommand))]
    public partial bool SearchEverywhere { get; set; }

    partial void OnSearchEverywhereChanged(bool value) => Reload(rebuild: true);

    /// <summary>What the last server search found, between our cache and the server's.</summary>
    [ObservableProperty] public partial string? SearchStatus { get; private set; }

    public bool IsSearching => !string.IsNullOrWhiteSpace(SearchText);

    [RelayCommand]
    private void ClearSearch() => SearchText = "";

    /// <summary>Only for one real, selectable folder, and not while searching everywhere.</summary>
    private bool CanSearchServer() => IsSearching && !SearchEverywhere && _folder is { Selectable: true } and { IsVirtual: false };

    /// <summary>
    /// Asks the server to search the open folder; its hits are merged into the
    /// cached results on the next load.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSearchServer))]
    private async Task SearchServerAsync()
    {
        if (_folder is not { } folder) return;

        var text = SearchText;
        SearchStatus = "Searching the server…";
        try
        {
            var uids = await _serverSearch.SearchAsync(folder, MailSearch.Parse(text));
            _serverResults = (folder.Id, text, uids);
            Reload(rebuild: false);
        }
        catch (MailException ex) { SearchStatus = $"Server search failed. {ex.Message}"; }
    }

    /// <summary>
    /// Shows only unread messages; applies to a real folder, not to search results
    /// or a smart folder.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageText), nameof(ShowsUnreadStrip))]
    public partial bool UnreadOnly { get; set; }

    partial void OnUnreadOnlyChanged(bool value)
    {
        _limit = ChunkSize;
        Page = 1;
        ClearChecked();
        Reload(rebuild: true);
    }

    public bool CanFilterUnread => !IsSearching && _folder is { IsVirtual: false };

    /// <summary>The unread-only strip shows while the filter is on and applies.</summary>
    public bool ShowsUnreadStrip => UnreadOnly && CanFilterUnread;

    /// <summary>
    /// Why the list is empty, when the unread filter or a category tab explains it.
    /// </summary>
    [ObservableProperty] public partial string? EmptyText { get; private set; }

    [RelayCommand]
    private void ShowAll() => UnreadOnly = false;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageText))]
    public partial MessageCategory Tab { get; set; }

    partial void OnTabChanged(MessageCategory value)
    {
        _limit = ChunkSize;
        Page = 1;
        ClearChecked();
        Reload(rebuild: true);
    }

    /// <summary>
    /// The category tabs show only in the Inbox, and not over a search.
    /// </summary>
    public bool ShowsTabs => _view.Settings.InboxTabs && !IsSearching && _folder?.Role == FolderRole.Inbox;

    [ObservableProperty] public partial int PrimaryUnread { get; private set; }
    [ObservableProperty] public partial int PromotionsUnread { get; private set; }
    [ObservableProperty] public partial int SocialUnread { get; private set; }

    private static string? TabEmptyText(MessageCategory? tab) => tab switch
    {
        MessageCategory.Promotions => "No promotions",
        MessageCategory.Social => "No social messages",
        _ => null,
    };

    public MessageSortField SortBy
    {
        get => _view.Settings.SortBy;
        set => _view.Settings = _view.Settings with { SortBy = value };
    }

    public MessageGrouping GroupBy
    {
        get => _view.Settings.GroupBy;
        set => _view.Settings = _view.Settings with { GroupBy = value };
    }

    public bool SortDescending => _view.Settings.SortDescending;
    public IReadOnlyList<MessageAction> HoverActions => _view.Settings.HoverActions;

    public static IReadOnlyList<Option<MessageSortField>> SortOptions { get; } =
    [
        new(MessageSortField.Date, "Date"),
        new(MessageSortField.Sender, "From / To"),
        new(MessageSortField.Subject, "Subject"),
        new(MessageSortField.Size, "Size"),
    ];

    public static IReadOnlyList<Option<MessageGrouping>> GroupOptions { get; } =
    [
        new(MessageGrouping.Date, "Date"),
        new(MessageGrouping.Sender, "From / To"),
        new(MessageGrouping.None, "None"),
    ];

    [RelayCommand]
    private void ToggleSortDirection() => _view.Settings = _view.Settings with { SortDescending = !SortDescending };

    /// <summary>
    /// Which row's delete confirm is up — nothing else can be, so one id covers it.
    /// </summary>
    [ObservableProperty] public partial long? ArmedDeleteId { get; private set; }

    [RelayCommand]
    private void HoverAction(object[] actionAndRow)
    {
        var action = (MessageAction)actionAndRow[0];
        var row = (MessageRow)actionAndRow[1];
        if (action is MessageAction.Delete && _view.Settings.ConfirmHoverDelete)
        {
            // The second click, on the row already asking: the hover's own confirm.
            if (ArmedDeleteId != row.Message.Id) { ArmedDeleteId = row.Message.Id; return; }
        }
        ArmedDeleteId = null;
        Act(action, [row]);
    }

    public void DisarmDelete() => ArmedDeleteId = null;

    /// <summary>
    /// On hover, so the message body is in the cache before the reading area asks.
    /// </summary>
    public void Hovered(MessageRow row) => _prefetcher.Request(new[] { row.Message });

    /// <summary>Rows on screen, so search results get the same preview the folder list gets.</summary>
    public void Shown(IEnumerable<MessageRow> rows) => _previews.Request(rows.Select(r => r.Message));

    private void OnPreviewsFilled(IReadOnlyDictionary<long, string> previews)
    {
        var gaps = _rows.Where(r => r.Message.Preview is null && previews.ContainsKey(r.Message.Id)).ToList();
        if (gaps.Count > 0)
            ReplaceRows(gaps, r => r with { Message = r.Message with { Preview = previews[r.Message.Id] } });
    }

    public void Show(MailFolder? folder)
    {
        if (_folder is { } last)
            _lastSelected[last.Id] = (Page, Selected?.Message.FolderId == last.Id ? Selected.Message.Id : null);

        // The unread filter and the tab reset only when the folder actually changes, not when the
        // same folder is shown again.
        if (UnreadOnly && folder?.Id != _folder?.Id) UnreadOnly = false;
        if (Tab != MessageCategory.Primary && folder?.Id != _folder?.Id) Tab = MessageCategory.Primary;
        _folder = folder;
        _selectWhenShown = [];
        OnPropertyChanged(nameof(Folder));
        OnPropertyChanged(nameof(IsOutbox));
        OnPropertyChanged(nameof(CanMove));
        OnPropertyChanged(nameof(CanFilterUnread));
        OnPropertyChanged(nameof(ShowsUnreadStrip));
        OnPropertyChanged(nameof(ShowsTabs));
        _serverResults = null;
        SearchText = "";
        Selected = null;
        _limit = ChunkSize;
        // A folder comes back on the page it was left on; Reload clamps the page if the folder has
        // shrunk.
        Page = folder is not null && _lastSelected.TryGetValue(folder.Id, out var remembered) ? remembered.Page : 1;
        NotifyPaging();
        Reload(rebuild: true);
    }

    /// <summary>
    /// Local drafts and queued messages live outside the cache, so the Drafts and
    /// Outbox lists reload when they change.
    /// </summary>
    public void OnLocalMailChanged()
    {
        if (_folder?.Role is FolderRole.Drafts or FolderRole.Outbox) _reloadSoon.Trigger();
    }

    public void NearEnd()
    {
        // More is fetched only for a scrolled list whose last load came back full and has reached
        // the limit.
        if (IsPaged || !_hasMore || IsSearching || _rows.Count < _limit) return;
        _limit += ChunkSize;
        Reload(rebuild: false);
    }

    public void OnMessagesChanged(long folderId)
    {
        if (_folder?.Id == folderId) _reloadSoon.Trigger();
    }

    public void Act(MessageAction action, IReadOnlyList<MessageRow> rows)
    {
        // The full set, local rows included, decides below whether the checks are cleared.
        var everything = rows;
        var acted = false;
        var local = rows.Where(r => LocalMail.IsLocal(r.Message.Id)).ToList();
        if (local.Count > 0)
        {
            if (action is MessageAction.Delete)
            {
                // Local drafts and queued mail have no server copy, so deleting them is always
                // confirmed as permanent. Other actions skip them.
                if (!DeleteConfirmation.Ask(true, [.. local.Select(r => (r.Message, false, (Reminder?)null))])) return;
                foreach (var row in local) _localMail.Remove(LocalMail.RowId(row.Message.Id));
                RemoveRows(local);
                acted = true;
            }
            rows = rows.Except(local).ToList();
        }
        if (rows.Count > 0)
        {
            try { acted |= ActOnServerRows(action, rows, rows.Select(r => r.Message).ToList()); }
            catch (MailException ex) { Dialogs.Show(ex.Message, "Mail", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
        }
        if (acted) ClearIfActedOn(everything);
    }

    private bool ActOnServerRows(MessageAction action, IReadOnlyList<MessageRow> rows, IReadOnlyList<MessageSummary> messages)
    {
        switch (action)
        {
            case MessageAction.Flag:
                // Flags all of them unless every one is flagged already, then unflags.
                var flagOn = rows.Any(r => !r.IsFlagged);
                _actions.SetFlagged(messages, flagOn);
                ReplaceRows(rows, r => r with { Message = WithFlag(r.Message, MessageFlags.Flagged, flagOn) });
                return true;
            case MessageAction.ToggleRead:
                // Marks all read if any is unread, otherwise marks all unread.
                return SetRead(rows, rows.Any(r => r.IsUnread));
            case MessageAction.Pin:
                // Client-side: pins are kept locally, with no server round trip.
                var pinOn = rows.Any(r => !r.IsPinned);
                foreach (var row in rows)
                    if (_cache.GetFolder(row.Message.FolderId) is { } folder)
                        _pins.SetPinned(folder.AccountId, MessageKey.Of(row.Message), pinOn);
                Reload(rebuild: false);
                return true;
            case MessageAction.Remind:
                _reminders.Prompt(messages);
                return true;
            case MessageAction.Delete:
                var permanently = _actions.DeletesPermanently(messages);
                if (!DeleteConfirmation.Ask(permanently,
                        [.. rows.Select(r => (r.Message, r.IsPinned, r.Reminder))])) return false;
                _actions.Delete(messages);
                RemoveRows(rows);
                DismissImportant(rows);
                return true;
        }
        return false;
    }

    /// <summary>Updates the rows in place rather than removing them.</summary>
    public bool SetRead(IReadOnlyList<MessageRow> rows, bool read)
    {
        // Only rows whose state differs: IsUnread equal to read means the row still has the other
        // state. Local rows are never changed.
        var changed = rows.Where(r => r.IsUnread == read && !LocalMail.IsLocal(r.Message.Id)).ToList();
        if (changed.Count > 0)
        {
            try { _actions.SetRead(changed.Select(r => r.Message).ToList(), read); }
            catch (MailException) { return false; }
            ReplaceRows(changed, r => r with { Message = WithFlag(r.Message, MessageFlags.Seen, read) });
        }
        // Counts as done even when every row already had that state.
        ClearIfActedOn(rows);
        return true;
    }

    /// <summary>
    /// Moves within an account go through the server at once; rows from another
    /// account are transferred in the background and leave the list once they land.
    /// </summary>
    public void Move(IReadOnlyList<MessageRow> rows, MailFolder target)
    {
        // A move needs a real folder that can hold messages.
        if (!target.Selectable || target.IsVirtual) return;
        var changed = rows.Where(r => r.Message.FolderId != target.Id && !LocalMail.IsLocal(r.Message.Id)).ToList();
        var trashing = target.Role == FolderRole.Trash;
        // Trashing asks first, though not as a permanent delete. Declining leaves everything
        // untouched.
        if (trashing && changed.Count > 0
            && !DeleteConfirmation.Ask(false, [.. changed.Select(r => (r.Message, r.IsPinned, r.Reminder))])) return;

        // Same account is judged by the source folder's account. A row whose folder the cache no
        // longer knows goes the transfer way.
        var movable = changed.Where(r => _cache.GetFolder(r.Message.FolderId)?.AccountId == target.AccountId).ToList();
        var other = changed.Except(movable).ToList();
        if (movable.Count > 0)
            try { _actions.Move(movable.Select(r => r.Message).ToList(), target); }
            catch (MailException ex) { Dialogs.Show(ex.Message, "Move", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }
        if (movable.Count > 0) { RemoveRows(movable); if (trashing) DismissImportant(movable); }
        if (other.Count > 0)
            // Across accounts there's no IMAP MOVE: the transfer copies them over,
            // and they leave the list once they land.
            Tasks.LogFaults(_transfers.MoveAsync(other.Select(r => r.Message).ToList(), target, done =>
            {
                // Only the rows the transfer reports done leave the list.
                var moved = other.Where(r => done.Any(m => m.Id == r.Message.Id)).ToList();
                RemoveRows(moved);
                if (trashing) DismissImportant(moved, target.AccountId);
            }), "Moving messages failed");
        if (changed.Count > 0) ClearIfActedOn(rows);
    }

    /// <summary>Deleting or trashing a message drops its Important reminder.</summary>
    private void DismissImportant(IReadOnlyList<MessageRow> rows, string? accountId = null)
    {
        // accountId: the trash folder's account (Move cross-account), which names the
        // key the reminder is filed under — not the account the message is leaving.
        var reminders = rows.Where(r => r.Reminder?.Important == true)
                            .Select(r => r.Reminder! with { AccountId = accountId ?? r.Reminder!.AccountId }).ToList();
        if (reminders.Count > 0) _reminders.Dismiss(reminders, true);
    }

    private static MessageSummary WithFlag(MessageSummary m, MessageFlags flag, bool on) =>
        m with { Flags = on ? m.Flags | flag : m.Flags & ~flag };

    /// <summary>
    /// Removes the rows and hands the selection to the row that takes their place.
    /// </summary>
    private void RemoveRows(IReadOnlyList<MessageRow> rows)
    {
        // The lowest index among the removed rows, or 0 when none was in the list. Removing rows 4
        // and 5 of 10 selects the row that was at 6, now at 4.
        var anchor = rows.Select(r => _rows.IndexOf(r)).Where(i => i >= 0).DefaultIfEmpty(0).Min();
        foreach (var row in rows) _rows.Remove(row);
        Selected = _rows.Count == 0 ? null : _rows[Math.Min(anchor, _rows.Count - 1)];
        PruneChecked();
        if (IsPaged) _reloadSoon.Trigger();   // the denominator, not just the holes
    }

    /// <summary>
    /// Edited in place rather than rebuilt, so the selection and scroll position survive.
    /// </summary>
    private void ReplaceRows(IReadOnlyList<MessageRow> rows, Func<MessageRow, MessageRow> change)
    {
        var selectedId = Selected?.Message.Id;
        foreach (var row in rows)
        {
            var index = _rows.IndexOf(row);
            // Rows no longer in the list are skipped.
            if (index >= 0) _rows[index] = change(row);
        }
        RestoreSelection(selectedId);
    }

    /// <summary>
    /// Replacing a row drops the selection held on its old record; this puts it back by id.
    /// </summary>
    private void RestoreSelection(long? selectedId)
    {
        if (selectedId is { } id && Selected?.Message.Id != id)
            Selected = _rows.FirstOrDefault(r => r.Message.Id == id);
    }

    private void OnViewChanged(object? sender, PropertyChangedEventArgs e)
    {
        var was = _lastSettings;
        // Settings arrive whole, so each part is compared with the last copy seen, and only what
        // changed is raised.
        var settings = _lastSettings = _view.Settings;
        if (!was.HoverActions.SequenceEqual(settings.HoverActions)) OnPropertyChanged(nameof(HoverActions));
        if (was.FlagColumn != settings.FlagColumn) OnPropertyChanged(nameof(FlagColumn));
        if (was.Checkboxes != settings.Checkboxes || was.ActionBar != settings.ActionBar || was.PageSize != settings.PageSize)
        {
            OnPropertyChanged(nameof(Checkboxes));
            OnPropertyChanged(nameof(ActionBar));
            OnPropertyChanged(nameof(PageSize));
            OnPropertyChanged(nameof(HasChosen));
            if (!settings.Checkboxes) ClearChecked();
            NotifyPaging();
        }
        if (was.InboxTabs != settings.InboxTabs)
        {
            OnPropertyChanged(nameof(ShowsTabs));
            // Resetting the tab reloads through OnTabChanged. Otherwise an Inbox reloads here,
            // since its rows depend on the setting.
            if (Tab != MessageCategory.Primary) Tab = MessageCategory.Primary;
            else if (_folder?.Role == FolderRole.Inbox)
            {
                _limit = ChunkSize;
                Page = 1;
                Reload(rebuild: true);
            }
        }
        // Only sort, grouping, pin placement or page size rebuild the list from the first page.
        if (was.SortBy == settings.SortBy && was.SortDescending == settings.SortDescending && was.GroupBy == settings.GroupBy
            && was.Pinned == settings.Pinned && was.PageSize == settings.PageSize) return;
        OnPropertyChanged(nameof(SortBy));
        OnPropertyChanged(nameof(SortDescending));
        OnPropertyChanged(nameof(GroupBy));
        _limit = ChunkSize;
        Page = 1;
        Reload(rebuild: true);
    }

    // --- state ---------------------------------------------------------------

    private readonly IMailCache _cache;
    private readonly IMailActions _actions;
    private readonly IPinStore _pins;
    private readonly IReminderStore _reminderStore;
    private readonly ReminderService _reminders;
    private ObservableCollection<MessageRow> _rows = [];
    private readonly IServerSearch _serverSearch;
    private readonly Prefetcher _prefetcher;
    private readonly PreviewFiller _previews;

    /// <summary>The folder whose newest rows were last prefetched, so each folder is warmed once.</summary>
    private long? _prefetchedFolderId;

    /// <summary>
    /// The search half of the page load: matching is in-memory but not free, so it waits
    /// for a pause in typing rather than running per keystroke. Folder switches load at
    /// once — a wait before the first screenful would just make the app feel late.
    /// </summary>
    private readonly Debouncer _searchSoon;

    /// <summary>
    /// What the server's search found, plus what we searched for: a result that comes back
    /// after the text has changed is for words already gone, and is ignored.
    /// </summary>
    private (long FolderId, string Search, IReadOnlyList<uint> Uids)? _serverResults;
    private readonly ViewState _view;
    private readonly Debouncer _reloadSoon;
    private MailFolder? _folder;
    private readonly Dictionary<long, (int Page, long? Selected)> _lastSelected = [];
    private int _limit = ChunkSize;
    private int _loadVersion;
    private bool _hasMore;
    private long? _checkAnchor;
    private SelectOnLoad _selectOnLoad;
    private IReadOnlyList<MessageSummary> _selectWhenShown = [];
    private ViewSettings _lastSettings;

    private enum SelectOnLoad { None, First, Last }


    /// Rows per chunk of the scrolled list; large, rather than creeping up a
    /// screenful at a time.
    private const int ChunkSize = 1000;

    /// If fewer than this vanish between two loads, splice the gaps out in place
    /// — the common case, one message deleted — rather than rebuilding, which
    /// drops the selection and the user's scroll position with it.
    private const int MaxIncrementalRemovals = 200;
    private const int MaxSearchResults = 2000;

    /// <summary>Runs the list's query off the UI thread, then updates the list; a load
    /// overtaken by a newer one is dropped.</summary>
    private async void Reload(bool rebuild)
    {
        // Everything the query needs is read before the await, since the user can change it while
        // the query runs.
        var folder = _folder;
        var searching = IsSearching;
        var everywhere = SearchEverywhere;
        var server = _serverResults;
        var settings = _view.Settings;
        var limit = _limit;
        var size = settings.PageSize;
        var unreadOnly = UnreadOnly && !searching && folder is { IsVirtual: false };
        var page = Page;
        // Each load takes a number, and only the newest one's result is applied.
        var version = ++_loadVersion;
        var search = SearchText;
        var tab = ShowsTabs ? Tab : (MessageCategory?)null;
        Title = searching ? "Search results" : folder?.Name ?? "";
        // With no folder and no search there is nothing to load.
        if (folder is null && !searching) { _rows = []; Items = null; SearchStatus = null; EmptyText = null; return; }

        var selectOnLoad = _selectOnLoad;
        _selectOnLoad = SelectOnLoad.None;
        // Under Unread only, rows already on screen stay after being read rather
        // than vanishing from under the pointer.
        var keep = unreadOnly && !rebuild
            ? _rows.Where(r => r.Message.FolderId == folder?.Id && !LocalMail.IsLocal(r.Message.Id)).Select(r => r.Message.Uid).ToHashSet()
            : null;

        var noTabs = (IReadOnlyDictionary<MessageCategory, CategoryCount>?)null;
        var (loaded, more, totalCount, tabCounts) = await Task.Run<(List<MessageRow> Rows, bool More, int TotalCount, IReadOnlyDictionary<MessageCategory, CategoryCount>? TabCounts)>(() =>
        {
            if (searching)
                return (ToRows(Search(search, everywhere ? null : folder, server), settings, showFolder: everywhere, withAccount: everywhere), false, 0, noTabs);
            if (folder?.Role == FolderRole.Outbox)
                // The outbox is local mail only.
                return (ToRows(LocalRows(folder, LocalMailKind.Outbox), settings, showFolder: false), false, 0, noTabs);
            if (folder?.Role == FolderRole.Reminders)
                // Reminders come from the reminder store, not a folder, so each row
                // names the folder it's in; the account too when all are shown.
                return (ToRows(ReminderRows(folder), settings, showFolder: true,
                    withAccount: ReminderFolder.IsAll(folder), byDue: true), false, 0, noTabs);
            // Category counts are read only while the tabs show.
            var counts = tab is null ? null : _cache.GetCategoryCounts(folder!.Id);
            var localOnly = folder!.Role switch
            {
                FolderRole.Drafts => LocalRows(folder, LocalMailKind.Draft),
                FolderRole.Sent => LocalRows(folder, LocalMailKind.Sent),
                _ => [],
            };

            var hasMore = false;
            var total = 0;
            List<MessageSummary> messages;
            if (size > 0)
            {
                if (tab is not null && counts is not null)
                    total = unreadOnly ? counts[tab.Value].Unread : counts[tab.Value].Total;
                else
                {
                    var cached = _cache.GetFolder(folder.Id);
                    total = (unreadOnly ? cached?.UnreadCount : cached?.MessageCount) ?? 0;
                }
                total += localOnly.Count;
                // Clamped to the pages that exist: page 4 of a folder now holding 120 messages at
                // 50 a page becomes page 3.
                page = Math.Clamp(page, 1, Math.Max(1, (total + size - 1) / size));
                // Local-only drafts or sent copies lead the first pages, and the cache offset is
                // cut by their number. With 3 local at 50 a page, page 1 takes 3 local and 47
                // cached, and page 2 starts at cached row 47.
                var skip = (page - 1) * size;
                var local = localOnly.Skip(skip).Take(size).ToList();
                messages = _cache.GetMessages(folder, settings.SortBy, settings.SortDescending, size - local.Count, Math.Max(0, skip - localOnly.Count), unreadOnly, keep, tab).ToList();
                // Read rows kept on screen aren't in the unread count, so they're added.
                if (unreadOnly) total += messages.Count(m => !m.IsUnread);
                messages.InsertRange(0, local);
            }
            else
            {
                messages = _cache.GetMessages(folder, settings.SortBy, settings.SortDescending, limit, 0, unreadOnly, keep, tab).ToList();
                // A chunk that came back full may have more behind it.
                hasMore = messages.Count == limit;
                if (hasMore && settings.Pinned == PinnedPlacement.Top)
                {
                    // Pins past the loaded chunk would otherwise only show once the
                    // list scrolls that far.
                    messages.AddRange(PinnedBeyond(folder, messages)
                        .Where(m => !unreadOnly || m.IsUnread || keep?.Contains(m.Uid) == true)
                        .Where(m => tab is null || m.Category.GetValueOrDefault() == tab));
                }
                messages.InsertRange(0, localOnly);
            }

            return (ToRows(messages, settings, showFolder: false), hasMore, total, counts);
        });
        if (version != _loadVersion) return;   // superseded by a later switch or page

        _hasMore = more;
        TotalCount = totalCount;
        if (tabCounts is not null)
        {
            PrimaryUnread = tabCounts[MessageCategory.Primary].Unread;
            PromotionsUnread = tabCounts[MessageCategory.Promotions].Unread;
            SocialUnread = tabCounts[MessageCategory.Social].Unread;
        }
        // Only the unread filter or a Promotions or Social tab gives a reason; otherwise EmptyText
        // stays null.
        EmptyText = loaded.Count == 0 ? unreadOnly ? "No unread messages" : TabEmptyText(tab) : null;

        // The page the load settled on, clamped to the count it found.
        Page = page;
        NotifyPaging();

        SearchStatus = !searching ? null
            : $"{(loaded.Count == 0 ? "Nothing found" : loaded.Count == 1 ? "1 message" : $"{loaded.Count:N0} messages")}"
              + (server is { Search: var asked, Uids: var found } && asked == search ? $" (the server found {found.Count:N0})" : "")
              + (loaded.Count >= MaxSearchResults ? ". Showing the newest; add words to narrow it down." : "");

        // Warm the reading area with the ten newest rows, once per folder.
        if (!searching && folder is not null && loaded.Count > 0 && _prefetchedFolderId != folder.Id)
        {
            _prefetchedFolderId = folder.Id;
            _prefetcher.Request(loaded.Select(r => r.Message).OrderByDescending(m => m.Date).Take(10));
        }

        ArmedDeleteId = null;   // a new list has new rows; an arm from the last has no row to point at

        // Merged in place unless a rebuild is asked for, there is no list yet, or more than
        // MaxIncrementalRemovals rows would go. Going from 1,000 rows to 700 rebuilds.
        if (rebuild || Items is null || _rows.Count == 0 || _rows.Count - loaded.Count > MaxIncrementalRemovals)
        {
            var selectedId = selectOnLoad switch
            {
                SelectOnLoad.First => loaded.FirstOrDefault()?.Message.Id,
                SelectOnLoad.Last => loaded.LastOrDefault()?.Message.Id,
                _ => Selected?.Message.Id
                     ?? (searching || folder is null || !_lastSelected.TryGetValue(folder.Id, out var last) ? null : last.Selected),
            };
            // A rebuilt list starts with nothing checked.
            ClearChecked();
            _rows = new ObservableCollection<MessageRow>(loaded);
            var view = new ListCollectionView(_rows);
            // Grouping is also needed for pins on top and for the reminders list, not only for a
            // chosen grouping.
            if (settings.GroupBy != MessageGrouping.None || settings.Pinned == PinnedPlacement.Top ||
                folder?.Role == FolderRole.Reminders)
                view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(MessageRow.Group)));
            Items = view;
            Selected = selectedId is { } id ? _rows.FirstOrDefault(r => r.Message.Id == id) : null;
            HeldNotice = null;
        }
        else
        {
            // Merged in place, so the selection and scroll survive; while new rows
            // are held out, the held ones are counted.
            var selectedId = Selected?.Message.Id;
            var held = 0;
            // A put-back row always comes in, as does an appended one outside the pinned group.
            CollectionMerge.MergeFrom(_rows, loaded, r => r.Message.Id, HoldNewRows
                ? (MessageRow r, bool isAppend) => { if (IsPutBack(r) || isAppend && r.Group != MessageRow.PinnedGroup) return true; held++; return false; }
                : null);
            // The notice counts only the rows this merge held out.
            HeldNotice = held > 0 ? $"{held:N0} new" : null;
            RestoreSelection(selectedId);
        }

        PruneChecked();
        SelectPutBack();
    }

    private IReadOnlyList<MessageSummary> Search(string text, MailFolder? folder, (long FolderId, string Search, IReadOnlyList<uint> Uids)? server)
    {
        // The cache search is capped at MaxSearchResults. The server's extra hits are added after
        // the cap, so the list can go past it.
        var all = _cache.Search(MailSearch.Parse(text), folder?.Id, MaxSearchResults).ToList();
        // The server's hits for this same text and folder that the cache search missed.
        if (server is { } found && found.Search == text && folder?.Id == found.FolderId)
        {
            var known = all.Select(m => m.Id).ToHashSet();
            all.AddRange(_cache.GetByUids(found.FolderId, found.Uids).Where(m => !known.Contains(m.Id)));
        }
        // Search results are always newest first, whatever the folder sort.
        return all.OrderByDescending(m => m.Date).ToList();
    }

    /// <summary>
    /// Pinned rows the page window didn't load, so Separate placement can list
    /// every pin at the top instead of only the ones that happened to sort high.
    /// </summary>
    private IReadOnlyList<MessageSummary> PinnedBeyond(MailFolder folder, IReadOnlyList<MessageSummary> loaded)
    {
        var have = loaded.Select(MessageKey.Of).ToHashSet();
        // Hashed keys can't be looked up by Message-ID, so pins under them aren't fetched here.
        var missing = _pins.GetPinned(folder.AccountId).Where(k => !have.Contains(k) && !MessageKey.IsHash(k)).ToList();
        return missing.Count == 0 ? [] : _cache.GetByMessageIds(folder.Id, missing);
    }

    /// <summary>The folder account's local messages of this kind, as list rows.</summary>
    private IReadOnlyList<MessageSummary> LocalRows(MailFolder folder, LocalMailKind kind) =>
        _localMail.List(kind).Where(m => m.AccountId == folder.AccountId)
            .Select(m => LocalMail.ToSummary(m, folder.Id)).ToList();

    /// <summary>Messages with a reminder, for this account or for all of them, that
    /// the cache can still find.</summary>
    private IReadOnlyList<MessageSummary> ReminderRows(MailFolder folder) =>
        _reminderStore.GetAll().Where(r => (ReminderFolder.IsAll(folder) || r.AccountId == folder.AccountId)
                                           && !MessageKey.IsHash(r.MessageKey))
            .Select(r => _cache.FindByMessageId(r.AccountId, r.MessageKey)).OfType<MessageSummary>().ToList();

    // --- display -------------------------------------------------------------

    private List<MessageRow> ToRows(IReadOnlyList<MessageSummary> messages, ViewSettings settings, bool showFolder, bool withAccount = false, bool byDue = false)
    {
        var now = DateTime.Now;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var folders = _cache.GetFolders().ToDictionary(f => f.Id);
        if (_folder is { } shown) folders[shown.Id] = shown;   // may not be in the cache yet
        var pins = new Dictionary<string, IReadOnlySet<string>>();
        var reminders = _reminderStore.GetAll().ToDictionary(r => (r.AccountId, r.MessageKey));
        var accountAddresses = withAccount ? _accounts.GetAll().ToDictionary(a => a.Id, a => a.EmailAddress) : null;
        // Messages from a folder the cache doesn't know are left out.
        var rows = messages.Where(m => folders.ContainsKey(m.FolderId)).Select(m =>
        {
            var folder = folders[m.FolderId];
            var key = MessageKey.Of(m);
            // Each account's pins are read once per call and reused for its other rows.
            var pinned = pins.TryGetValue(folder.AccountId, out var set) ? set : pins[folder.AccountId] = _pins.GetPinned(folder.AccountId);
            string? context = !showFolder ? null
                : accountAddresses is { Count: > 1 } && accountAddresses.TryGetValue(folder.AccountId, out var address) && address != ""
                    ? $"{folder.Name} · {address}"
                    : folder.Name;
            return MessageRow.Create(m, folder, settings, pinned.Contains(key), reminders.GetValueOrDefault((folder.AccountId, key)), now, culture, context, byDue);
        });
        // OrderByDescending is stable, so pinned and unpinned rows each keep their incoming order.
        return (settings.Pinned != PinnedPlacement.Top || byDue
             ? rows : rows.OrderByDescending(r => r.IsPinned)).ToList();   // pins first only where they're grouped on top, never over due order
    }
}
