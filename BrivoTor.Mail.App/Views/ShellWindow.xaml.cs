using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using BrivoTor.Mail.App.Controls;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.App.Views;

/// <summary>
/// The main window: the folder pane, the message list and the reading pane, with the menus, banners and
/// status line around them. It opens the app's other windows and starts sync once it is up.
/// </summary>
public partial class ShellWindow : Window
{
    private readonly ShellViewModel vm;
    private readonly FolderCommands commands;
    private readonly IAccountStore accounts;
    private readonly ICredentialStore credentials;
    private readonly Provider provider;
    private readonly PeopleOpener people;
    private readonly ReminderScheduler reminders;
    private readonly Func<MessageWindow> messageWindows;
    private readonly Func<SettingsWindow> settingsWindows;
    private readonly Func<AccountsWindow> accountsWindows;
    private readonly Func<AccountSetupWindow> setupWindows;
    private readonly Func<AboutWindow> aboutWindows;
    private readonly Func<FeedbackWindow> feedbackWindows;
    private readonly Func<MailboxSpaceWindow> spaceWindows;

    private readonly Debouncer shownSoon;
    /// <summary>
    /// Rows loaded since the last report, handed to the view model in one batch.
    /// </summary>
    private List<MessageRow> shown = [];
    /// <summary>
    /// The layout last built, so ArrangeList rebuilds only when it changes; the chosen columns
    /// compare by list reference.
    /// </summary>
    private (bool Columns, IReadOnlyList<ColumnSetting>? Chosen) listLayout;
    private FilteringPanel? filtering;
    /// <summary>
    /// Where a press on a row began; null when the press was elsewhere or on a button in the row.
    /// </summary>
    private Point? dragFrom;
    private DragCardAdorner? dragCard;
    /// <summary>
    /// The folder node highlighted under a drag.
    /// </summary>
    private TreeNode? dropTarget;

    public ShellWindow(ShellViewModel vm, FolderCommands commands, IMailCache mail, IAccountStore accounts,
        ICredentialStore credentials, Provider provider, NewMailAlerts alerts, PeopleOpener people, ReminderScheduler reminders,
        Func<MessageWindow> messageWindows, Func<SettingsWindow> settingsWindows, Func<AccountsWindow> accountsWindows,
        Func<AccountSetupWindow> setupWindows, Func<AboutWindow> aboutWindows, Func<FeedbackWindow> feedbackWindows,
        Func<MailboxSpaceWindow> spaceWindows)
    {
        this.vm = vm;
        this.commands = commands;
        this.accounts = accounts;
        this.credentials = credentials;
        this.provider = provider;
        this.people = people;
        this.reminders = reminders;
        this.messageWindows = messageWindows;
        this.settingsWindows = settingsWindows;
        this.accountsWindows = accountsWindows;
        this.setupWindows = setupWindows;
        this.aboutWindows = aboutWindows;
        this.feedbackWindows = feedbackWindows;
        this.spaceWindows = spaceWindows;
        InitializeComponent();
        DataContext = vm;
        Title = Branding.ProductName;
        // Rows loaded in a burst, as when scrolling, are reported once 100 ms pass without
        // another; a fresh list then starts the next batch.
        shownSoon = new Debouncer(TimeSpan.FromMilliseconds(100), () =>
        {
            vm.Messages.Shown(shown);
            shown = [];
        });

        var placed = vm.LoadWindowPlacement();
        if (placed is not null)
        {
            Width = placed.Width;
            Height = placed.Height;
            // A saved position is used only when both coordinates exist and the window would be on
            // screen; otherwise it opens where the system puts it.
            if (placed is { Left: { } left, Top: { } top } && Placement.IsOnScreen(left, top, placed.Width, placed.Height))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left;
                Top = top;
            }
            // Maximized after the size is set, so the saved size is the one it restores to.
            if (placed.Maximized)
                WindowState = WindowState.Maximized;
        }

        Arrange();
        vm.View.PropertyChanged += (_, _) => Arrange();
        Themes.Changed += Arrange;   // a new text size: the preview lines' height follows
        ShowUnreadOnTaskbar();
        vm.View.PropertyChanged += (_, _) => ShowUnreadOnTaskbar();
        vm.Folders.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FolderPaneViewModel.InboxUnread)) ShowUnreadOnTaskbar();
        };
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ShellViewModel.IsReading)) Arrange();
            else if (e.PropertyName == nameof(ShellViewModel.FilteringFor)) ShowFiltering();
        };
        vm.Messages.PropertyChanged += (_, e) =>
        {
            // A selection made by the view model, not by a click, still ends up in view.
            if (e.PropertyName == nameof(MessageListViewModel.Selected) && vm.Messages.Selected is { } selected)
                List.ScrollIntoView(selected);
        };
        vm.Reading.MoveRequested += async message =>
        {
            var folder = commands.PickMoveTarget(
                $"Move \"{Subjects.Display(message.Subject)}\"", "Choose the folder to move it to.",
                mail.GetFolder(message.FolderId));
            // The list and the page change only when a folder was picked and the move succeeded.
            if (folder is not null && await vm.Reading.MoveOpenMessageAsync(folder))
            {
                // A transfer to another account tells the list nothing; it drops the row as a move within one does.
                vm.Messages.OnMessagesChanged(message.FolderId);
                vm.CloseFullPage();
            }
        };
        alerts.OpenInboxRequested += accountId =>
        {
            vm.ShowInbox(accountId);
            BringToFront();
        };
        vm.LookTip.OpenRequested += () => OpenSettings("Appearance");

        // Sync starts once the window is up, after a first account where there is none yet.
        Loaded += (_, _) =>
        {
            // Where simple setup signed in or was cancelled, sync starts below as usual.
            if (!vm.HasAccounts && SetUpFirstAccount())
                return;   // the accounts window has started it
            vm.StartSyncAsync().LogFaults("Starting sync failed");
        };
    }

    /// <summary>The label of a message list column, in the list's header and in Settings.</summary>
    public static string ColumnName(MessageColumn column) => column switch
    {
        MessageColumn.Status => "Status",
        MessageColumn.Correspondent => "From / To",
        MessageColumn.Recipients => "To",
        MessageColumn.Subject => "Subject",
        MessageColumn.Date => "Date",
        MessageColumn.Size => "Size",
        _ => column.ToString(),
    };

    /// <summary>Out of the taskbar and in front: a second launch, or a click on a new-mail notice.</summary>
    public void BringToFront()
    {
        // Restored from the taskbar first; Show brings back a hidden window, then Activate puts it
        // in front.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Placement is saved while the window still has its size and state.
        vm.SaveWindowPlacement(Placement.Capture(this));
        ((App)Application.Current).KeepDraftsAtSessionEnd(); // the shutdown that follows answers no compose window's question: drafts kept as at sign-out
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        Application.Current.Shutdown(); // the app's other windows go with the main one
    }

    /// <summary>The Inboxes' unread count on the taskbar button, while Settings asks for it.</summary>
    private void ShowUnreadOnTaskbar()
    {
        // With the setting off the badge goes, just as with no unread mail.
        var count = vm.View.Settings.TaskbarBadge ? vm.Folders.InboxUnread : 0;
        TaskbarItemInfo ??= new TaskbarItemInfo();
        if (count == 0) { TaskbarItemInfo.Overlay = null; return; }

        // Past 99 the label stops growing: 150 unread shows "99+". Two or more characters get size
        // 8, one gets 11, so the text fits the circle.
        var label = count > 99 ? "99+" : count.ToString(CultureInfo.CurrentCulture);
        var text = new FormattedText(label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"),
            label.Length > 1 ? 8 : 11, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var badge = new DrawingGroup();
        using (var dc = badge.Open())
        {
            // A circle of radius 8 at (8, 8) fills a 16 by 16 square; the text is centered by half
            // its measured width and height.
            dc.DrawEllipse(Brushes.Crimson, null, new Point(8, 8), 8, 8);
            dc.DrawText(text, new Point(8 - text.Width / 2, 8 - text.Height / 2));
        }
        TaskbarItemInfo.Overlay = new DrawingImage(badge);
    }

    // --- layout ------------------------------------------------------------------------------

    /// <summary>
    /// Puts the panes where the settings say: the folder pane, and the reader right of the list, below it,
    /// nowhere, or over the whole of it while a message is open full page.
    /// </summary>
    private void Arrange()
    {
        var s = vm.View.Settings;
        // Collapsing sets the width to zero but keeps FolderPaneWidth, so expanding returns to it.
        FolderColumn.Width = new GridLength(s.FolderPaneCollapsed ? 0 : s.FolderPaneWidth);
        Tree.Visibility = FolderSplitter.Visibility = s.FolderPaneCollapsed ? Visibility.Collapsed : Visibility.Visible;

        // While a message is open full page, neither right nor bottom applies, whatever the
        // setting.
        bool reading = vm.IsReading;
        bool right = !reading && s.ReadingPane == ReadingPanePosition.Right;
        bool bottom = !reading && s.ReadingPane == ReadingPanePosition.Bottom;
        // Right: the list keeps its saved width and the reader takes the rest. Bottom: the list
        // keeps its saved height. Otherwise the list takes all and the reader's column and row are
        // zero.
        ListColumn.Width = right ? new GridLength(s.MessageListWidth) : new GridLength(1, GridUnitType.Star);
        ReaderColumn.Width = right ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        ListRow.Height = bottom ? new GridLength(s.MessageListHeight) : new GridLength(1, GridUnitType.Star);
        ReaderRow.Height = bottom ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // The splitter goes in column or row 1 and the reader in 2; an unused axis goes back to 0.
        Grid.SetColumn(ReaderSplitter, right ? 1 : 0);
        Grid.SetRow(ReaderSplitter, bottom ? 1 : 0);
        Grid.SetColumn(ReaderPane, right ? 2 : 0);
        Grid.SetRow(ReaderPane, bottom ? 2 : 0);
        ReaderSplitter.ResizeDirection = right ? GridResizeDirection.Columns : GridResizeDirection.Rows;
        // NaN lets the splitter stretch along its other axis; 5 is its thickness.
        ReaderSplitter.Width = right ? 5 : double.NaN;
        ReaderSplitter.Height = bottom ? 5 : double.NaN;
        ReaderSplitter.Visibility = right || bottom ? Visibility.Visible : Visibility.Collapsed;
        // Full page needs the reader visible although no splitter is.
        ReaderPane.Visibility = right || bottom || reading ? Visibility.Visible : Visibility.Collapsed;
        ListPane.Visibility = reading ? Visibility.Collapsed : Visibility.Visible;

        // Top padding of each row: Compact 1, Roomy 7, anything else 4.
        Resources["RowPadding"] = new Thickness(6, s.Density switch { Density.Compact => 1, Density.Roomy => 7, _ => 4 }, 6, 0);
        // A line is taken as 1.4 times the font size: two lines at 12 give 33.6.
        Resources["PreviewHeight"] = s.PreviewLines * FontSize * 1.4;
        // Runs every time, but ArrangeList returns early when nothing it uses has changed.
        ArrangeList();
    }

    /// <summary>
    /// Columns or stacked rows: Classic has columns while the list is wide enough for them.
    /// </summary>
    private void ArrangeList()
    {
        var s = vm.View.Settings;
        // Classic turns to columns once the list is as wide as all columns together: widths 80,
        // 200 and 300 need 580.
        bool columns = s.Layout == ListLayout.Columns
            || s.Layout == ListLayout.Classic && List.ActualWidth >= s.Columns.Sum(c => c.Width);
        // A resize that keeps the same answer rebuilds nothing.
        if (listLayout == (columns, s.Columns)) return;
        listLayout = (columns, s.Columns);

        ColumnHeader.Children.Clear();
        if (!columns)
        {
            List.ItemTemplate = (DataTemplate)Resources["StackedRow"];
            return;
        }
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        foreach (var column in s.Columns)
        {
            ColumnHeader.Children.Add(new TextBlock { Text = ColumnName(column.Column), Width = column.Width, FontWeight = FontWeights.SemiBold });
            // The Status cell shows the whole row through the StatusCell template; the others are
            // text.
            var cell = new FrameworkElementFactory(column.Column == MessageColumn.Status ? typeof(ContentPresenter) : typeof(TextBlock));
            cell.SetValue(WidthProperty, column.Width);
            if (column.Column == MessageColumn.Status)
            {
                // A binding without a path hands the cell the row itself.
                cell.SetBinding(ContentPresenter.ContentProperty, new Binding());
                cell.SetValue(ContentPresenter.ContentTemplateProperty, Resources["StatusCell"]);
            }
            else
            {
                cell.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                // The 8 on the right keeps trimmed text off the next column.
                cell.SetValue(TextBlock.PaddingProperty, new Thickness(0, 0, 8, 0));
                // Date, and any column without its own case here, shows the date text.
                cell.SetBinding(TextBlock.TextProperty, column.Column switch
                {
                    MessageColumn.Correspondent => new Binding(nameof(MessageRow.Correspondent)),
                    MessageColumn.Recipients => new Binding("Message.ToDisplay"),
                    MessageColumn.Subject => new Binding(nameof(MessageRow.Subject)),
                    MessageColumn.Size => new Binding("Message.Size") { Converter = (IValueConverter)FindResource("ByteSize") },
                    _ => new Binding(nameof(MessageRow.DateText)),
                });
            }
            row.AppendChild(cell);
        }
        List.ItemTemplate = new DataTemplate { VisualTree = row };
    }

    private void List_SizeChanged(object sender, SizeChangedEventArgs e) => ArrangeList();

    private void Splitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        var s = vm.View.Settings;
        // The folder splitter saves the folder pane width; the reader splitter saves the list
        // width with the reader right, otherwise the list height.
        vm.View.Settings = sender == FolderSplitter ? s with { FolderPaneWidth = FolderColumn.ActualWidth }
            : s.ReadingPane == ReadingPanePosition.Right ? s with { MessageListWidth = ListColumn.ActualWidth }
            : s with { MessageListHeight = ListRow.ActualHeight };
    }

    // --- the message list --------------------------------------------------------------------

    /// <summary>The checked rows while any are checked, else the selected ones.</summary>
    private IReadOnlyList<MessageRow> Chosen() => vm.Messages.Checkboxes && vm.Messages.CheckedCount > 0
        ? vm.Messages.CheckedRows
        : List.SelectedItems.Cast<MessageRow>().ToList();

    private static MessageRow RowOf(object sender) => (MessageRow)((FrameworkElement)sender).DataContext;

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e) => vm.Messages.SelectedCount = List.SelectedItems.Count;

    private void List_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape acts only while rows are checked; any key not named here stays unhandled for the
        // list's own keyboard handling.
        if (e.Key == Key.Delete) vm.Messages.Act(MessageAction.Delete, Chosen());
        else if (e.Key == Key.Enter) OpenSelected(inWindow: false);
        else if (e.Key == Key.Escape && vm.Messages.CheckedCount > 0) vm.Messages.ClearChecked();
        else return;
        e.Handled = true;
    }

    /// <summary>Near the end of the loaded rows, the next chunk; scrolled down, new rows wait rather than push the list.</summary>
    private void List_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Any scroll away from the top holds new rows back.
        vm.Messages.HoldNewRows = e.VerticalOffset > 0;
        // Within two viewport heights of the end: extent 5000, viewport 500 and offset 4000 sum to
        // 5000, enough to load more.
        if (e.VerticalOffset + 2 * e.ViewportHeight >= e.ExtentHeight)
            vm.Messages.NearEnd();
    }

    private void HeldNotice_Click(object sender, RoutedEventArgs e)
    {
        vm.Messages.HoldNewRows = false;
        if (List.Items.Count > 0) List.ScrollIntoView(List.Items[0]);
    }

    private void Row_Loaded(object sender, RoutedEventArgs e)
    {
        shown.Add(RowOf(sender));
        shownSoon.Trigger();
    }

    private void Row_MouseEnter(object sender, MouseEventArgs e) => vm.Messages.Hovered(RowOf(sender));

    private void Row_MouseLeave(object sender, MouseEventArgs e) => vm.Messages.DisarmDelete();

    private void Row_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected(inWindow: false);

    private void Check_Click(object sender, RoutedEventArgs e)
    {
        // Shift-click checks a range ending at this row; a plain click toggles this one only.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) vm.Messages.CheckRange(RowOf(sender));
        else vm.Messages.ToggleChecked(RowOf(sender));
    }

    private void Flag_Click(object sender, RoutedEventArgs e) => vm.Messages.Act(MessageAction.Flag, [RowOf(sender)]);

    private void HoverAction_Click(object sender, RoutedEventArgs e)
    {
        var button = (FrameworkElement)sender;
        vm.Messages.HoverActionCommand.Execute(new[] { button.DataContext, button.Tag });
    }

    private void Act_Click(object sender, RoutedEventArgs e) => vm.Messages.Act((MessageAction)((FrameworkElement)sender).Tag, Chosen());

    private void Move_Click(object sender, RoutedEventArgs e)
    {
        var rows = Chosen();
        if (rows.Count == 0) return;
        var folder = commands.PickMoveTarget(rows.Count == 1 ? $"Move \"{rows[0].Subject}\"" : $"Move {rows.Count:N0} messages",
            "Choose the folder to move them to.", vm.Messages.Folder);
        if (folder is not null) vm.Messages.Move(rows, folder);
    }

    /// <summary>Full page where the reading pane is set to it, else in a window of its own; a draft opens for editing.</summary>
    private void OpenSelected(bool inWindow) => vm.OpenSelectedAsync(message =>
    {
        // inWindow always opens a window; otherwise full page only when the reading pane is set to
        // full page.
        if (!inWindow && vm.View.Settings.ReadingPane == ReadingPanePosition.FullPage) vm.OpenFullPage();
        else messageWindows().Show(message);
    }).LogFaults("Opening the message failed");

    // Dragging rows onto a folder moves them there.
    private void List_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        dragFrom = (e.OriginalSource as DependencyObject)?.FindAncestor<ListBoxItem>() is not null
            && (e.OriginalSource as DependencyObject)?.FindAncestor<System.Windows.Controls.Primitives.ButtonBase>() is null
            ? e.GetPosition(List) : null;

    private void List_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (dragFrom is not { } from || e.LeftButton != MouseButtonState.Pressed) return;
        var moved = e.GetPosition(List) - from;
        // A drag starts only once the pointer passes the system minimum on either axis.
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // Cleared first, so one press starts at most one drag, even when none starts below.
        dragFrom = null;
        var rows = Chosen().ToArray();
        if (rows.Length == 0 || !vm.Messages.CanMove) return;

        dragCard = DragCardAdorner.Show(Root, rows.Length == 1 ? rows[0].Subject : $"{rows.Length:N0} messages", "Drop on a folder to move");
        // DoDragDrop returns only when the drag ends; the card and highlight go however it ends.
        try { DragDrop.DoDragDrop(List, new DataObject(typeof(MessageRow[]), rows), DragDropEffects.Move); }
        finally
        {
            dragCard?.Remove();
            dragCard = null;
            SetDropTarget(null);
        }
    }

    private void Root_PreviewDragOver(object sender, DragEventArgs e)
    {
        // Only message drags; the card follows the pointer anywhere in the window.
        if (!e.Data.GetDataPresent(typeof(MessageRow[]))) return;
        dragCard?.MoveTo(e.GetPosition(Root));
        // None by default; Tree_DragOver runs after this tunneling handler and sets Move over a
        // folder that takes it.
        e.Effects = DragDropEffects.None;
    }

    private void Tree_DragOver(object sender, DragEventArgs e)
    {
        var node = (e.OriginalSource as DependencyObject)?.FindAncestor<TreeViewItem>()?.DataContext as TreeNode;
        // Only a selectable folder that exists on the server, in the tree or among favorites,
        // takes a drop.
        SetDropTarget(e.Data.GetDataPresent(typeof(MessageRow[])) && FolderOf(node) is { Selectable: true, IsVirtual: false } ? node : null);
        e.Effects = dropTarget is null ? DragDropEffects.None : DragDropEffects.Move;
        e.Handled = true;
    }

    private void Tree_DragLeave(object sender, DragEventArgs e) => SetDropTarget(null);

    private void Tree_Drop(object sender, DragEventArgs e)
    {
        // The target is the highlighted node, the one Tree_DragOver last accepted.
        var target = FolderOf(dropTarget);
        SetDropTarget(null);
        if (target is not null && e.Data.GetData(typeof(MessageRow[])) is MessageRow[] rows)
            vm.Messages.Move(rows, target);
    }

    private void SetDropTarget(TreeNode? node)
    {
        if (dropTarget is not null) dropTarget.IsDropTarget = false;
        dropTarget = node;
        if (node is not null) node.IsDropTarget = true;
    }

    // --- the folder pane ---------------------------------------------------------------------

    private static MailFolder? FolderOf(TreeNode? node) => node switch
    {
        FolderNode folder => folder.Folder,
        FavoriteNode favorite => favorite.Folder,
        _ => null,
    };

    private static TreeNode NodeOf(object sender) => (TreeNode)((FrameworkElement)sender).DataContext;

    /// <summary>
    /// Only for folder and favorite nodes; an account node has no folder.
    /// </summary>
    private static MailFolder FolderAt(object sender) => FolderOf(NodeOf(sender))!;

    /// <summary>
    /// An account node gives its own id, any other node its folder's account.
    /// </summary>
    private static string AccountAt(object sender) => NodeOf(sender) is AccountNode account ? account.AccountId : FolderAt(sender).AccountId;

    /// <summary>The Outbox and the reminder lists are no folders on the server, so they have no folder menu.</summary>
    private void Folder_ContextMenuOpening(object sender, ContextMenuEventArgs e) => e.Handled = NodeOf(sender).IsVirtual;

    /// <summary>Mailbox space where the server reports it, and the provider's spam filtering for its own accounts.</summary>
    private void AccountMenu_Opened(object sender, RoutedEventArgs e)
    {
        var accountId = AccountAt(sender);
        foreach (var item in ((ContextMenu)sender).Items.OfType<MenuItem>())
        {
            // Items are told apart by Tag: "space" shows with a space report, "filtering" with an
            // account to filter for.
            if (item.Tag is "space")
                item.Visibility = vm.Folders.SpaceReport(accountId) is null ? Visibility.Collapsed : Visibility.Visible;
            else if (item.Tag is "filtering")
                item.Visibility = FilteringAccount(accountId) is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private Account? FilteringAccount(string accountId) => FilteringRule.AccountFor(commands.FoldersOf(accountId).FirstOrDefault(),
        accounts.GetAll(), provider.Defaults?.EmailDomain, provider.Defaults?.Filtering);

    private void NewFolder_Click(object sender, RoutedEventArgs e) =>
        commands.NewFolderAsync(AccountAt(sender), NodeOf(sender) is AccountNode ? null : FolderAt(sender)).LogFaults("Creating a folder failed");

    private void Rename_Click(object sender, RoutedEventArgs e) => commands.RenameAsync(FolderAt(sender)).LogFaults("Renaming a folder failed");

    private void MoveFolder_Click(object sender, RoutedEventArgs e) => commands.MoveAsync(FolderAt(sender)).LogFaults("Moving a folder failed");

    private void DeleteFolder_Click(object sender, RoutedEventArgs e) => commands.DeleteAsync(FolderAt(sender)).LogFaults("Deleting a folder failed");

    private void MarkAllRead_Click(object sender, RoutedEventArgs e) =>
        commands.MarkAllRead(NodeOf(sender) is AccountNode account ? commands.FoldersOf(account.AccountId) : [FolderAt(sender)])
            .LogFaults("Marking all as read failed");

    private void DeleteAll_Click(object sender, RoutedEventArgs e) => commands.DeleteAll(FolderAt(sender)).LogFaults("Deleting all failed");

    private void SyncAccount_Click(object sender, RoutedEventArgs e) => commands.SyncAccount(AccountAt(sender));

    private void ClearCache_Click(object sender, RoutedEventArgs e) => commands.ClearCacheAsync(AccountAt(sender)).LogFaults("Clearing downloaded mail failed");

    private void Favorite_Click(object sender, RoutedEventArgs e) => vm.Folders.ToggleFavorite(FolderAt(sender));

    private void UnreadHidden_Click(object sender, RoutedEventArgs e) => vm.Folders.ToggleUnreadHidden(NodeOf(sender));

    private void MailboxSpace_Click(object sender, RoutedEventArgs e)
    {
        if (vm.Folders.SpaceReport(AccountAt(sender)) is not { } report) return;
        var window = Owned(spaceWindows());
        window.Load(report);
        window.ShowDialog();
    }

    private void Filtering_Click(object sender, RoutedEventArgs e)
    {
        if (FilteringAccount(AccountAt(sender)) is { } account) vm.OpenFiltering(account);
    }

    /// <summary>The provider's filtering page, signed in as the account, while FilteringFor is set.</summary>
    private void ShowFiltering()
    {
        // The old panel is removed and disposed before any new one, and also when filtering
        // closes.
        FilteringHost.Content = null;
        filtering?.Dispose();
        filtering = null;
        // Nothing is shown without an account or without a sign-in page in the provider defaults.
        if (vm.FilteringFor is not { } account || FilteringRule.SignInUrl(provider.Defaults?.Filtering) is not { } signIn) return;

        filtering = new FilteringPanel(signIn);
        filtering.Done += () => vm.CloseFilteringCommand.Execute(null);
        FilteringHost.Content = filtering;
        // A missing password signs in with an empty one.
        filtering.SignIn(account.Username, credentials.GetPassword(account.Id) ?? "");
    }

    private void Problems_Click(object sender, MouseButtonEventArgs e)
    {
        if (vm.HasProblems) vm.ShowConnectionDetails();
    }

    // --- menus -------------------------------------------------------------------------------

    private void NewMail_Click(object sender, RoutedEventArgs e) => vm.NewMail();

    private void Reply_Click(object sender, RoutedEventArgs e) => vm.ReplyOrForwardAsync(forward: false, all: false).LogFaults("Replying failed");

    private void ReplyAll_Click(object sender, RoutedEventArgs e) => vm.ReplyOrForwardAsync(forward: false, all: true).LogFaults("Replying failed");

    private void Forward_Click(object sender, RoutedEventArgs e)
    {
        // Forwarding uses the selected row only; as attachment takes every chosen message.
        if (vm.Messages.Selected is { } row) vm.ForwardAsync(row.Message).LogFaults("Forwarding failed");
    }

    private void ForwardAsAttachment_Click(object sender, RoutedEventArgs e) =>
        vm.ForwardAsAttachmentAsync(Chosen().Select(r => r.Message).ToList()).LogFaults("Forwarding failed");

    private void OpenInWindow_Click(object sender, RoutedEventArgs e) => OpenSelected(inWindow: true);

    private void Print_Click(object sender, RoutedEventArgs e) => vm.PrintSelectedAsync().LogFaults("Printing failed");

    private void Headers_Click(object sender, RoutedEventArgs e) => vm.ViewHeadersAsync().LogFaults("Showing the headers failed");

    private void Source_Click(object sender, RoutedEventArgs e) => vm.ViewSourceAsync().LogFaults("Showing the source failed");

    private void Authentication_Click(object sender, RoutedEventArgs e) => vm.AnalyzeSelectedAsync().LogFaults("Checking the sender failed");

    private void SendOutbox_Click(object sender, RoutedEventArgs e) => vm.SendOutboxNowAsync().LogFaults("Sending the Outbox failed");

    private void Reminders_Click(object sender, RoutedEventArgs e) => reminders.Show();

    private void People_Click(object sender, RoutedEventArgs e) => people.Open();

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings(null);

    // From an account's menu, the window opens on that account.
    private void Accounts_Click(object sender, RoutedEventArgs e) =>
        OpenAccounts(this, ((FrameworkElement)sender).DataContext is AccountNode node ? window => window.ViewModel.Select(node.AccountId) : null);

    private void About_Click(object sender, RoutedEventArgs e) => Owned(aboutWindows()).ShowDialog();

    private void Feedback_Click(object sender, RoutedEventArgs e) => Owned(feedbackWindows()).ShowDialog();

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    // --- the other windows -------------------------------------------------------------------

    private T Owned<T>(T window) where T : Window
    {
        window.Owner = this;
        return window;
    }

    private void OpenSettings(string? section)
    {
        var window = Owned(settingsWindows());
        // Opened from Settings, the accounts window is owned by the settings window.
        window.AccountsRequested += () => OpenAccounts(window);
        if (section is not null) window.ShowSection(section);
        window.ShowDialog();
    }

    /// <summary>The accounts window; changed accounts restart sync, and a new one's Inbox opens. True when sync restarted.</summary>
    private bool OpenAccounts(Window owner, Action<AccountsWindow>? begin = null)
    {
        var window = accountsWindows();
        window.Owner = owner;
        begin?.Invoke(window);
        window.ShowDialog();
        // Nothing changed: sync keeps running and no Inbox opens.
        if (!window.ViewModel.HasChanges) return false;
        vm.RestartSyncAsync().LogFaults("Restarting sync failed");
        if (window.ViewModel.AddedAccountId is { } added) vm.ShowInbox(added);
        return true;
    }

    /// <summary>At first run, with no account yet: setting one up, or the full form where the simple setup can't. True when that started sync.</summary>
    private bool SetUpFirstAccount()
    {
        var result = Owned(setupWindows()).Ask();
        // Signed in: its Inbox opens, and false is returned so the caller starts sync.
        if (result.Outcome == SetupOutcome.SignedIn) vm.ShowInbox(result.Account!.Id);
        // The advanced path opens the accounts form filled with what setup gathered; true only
        // when that form changed accounts and restarted sync.
        return result.Outcome == SetupOutcome.Advanced && OpenAccounts(this, window => window.BeginAdd(result.Account!, result.Password));
    }
}

/// <summary>
/// Whether a row's message is among those the list names: in its checked set, or the one whose delete is armed.
/// </summary>
public sealed class HasIdConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values is [var named, long id] && (named is IReadOnlySet<long> set ? set.Contains(id) : Equals(named, id));

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
