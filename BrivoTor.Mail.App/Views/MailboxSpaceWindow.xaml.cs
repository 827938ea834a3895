/*
 * Fills a window with a mailbox's storage and message quota, a hint keyed to the fullest limit,
 * and per-folder usage, all taken from the report given to Load. The More space click reads that
 * stored report and does nothing until Load has run. A sent request from the More space dialog
 * rewrites the hint and hides the button, while choosing to email support closes this window as
 * well.
 */
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.Core.Mail;
using System.Windows;
using System.Windows.Controls;

namespace BrivoTor.Mail.App.Views;

public partial class MailboxSpaceWindow : Window
{
    private readonly Provider provider;
    private readonly System.Func<MoreSpaceWindow> moreSpaceWindow;
    private MailboxSpaceReport? report;

    public MailboxSpaceWindow(Provider provider, System.Func<MoreSpaceWindow> moreSpaceWindow)
    {
        InitializeComponent();
        this.provider = provider;
        this.moreSpaceWindow = moreSpaceWindow;
    }

    public void Load(MailboxSpaceReport report)
    {
        this.report = report;
        AccountAddress.Text = report.AccountAddress;
        AccountAddress.Visibility = report.ShowAccountAddress ? Visibility.Visible : Visibility.Collapsed;

        // The button shows only when the report has an account and MoreSpaceRule offers extra
        // space for it under the provider defaults and this quota.
        MoreSpaceButton.Visibility = report.Account is not null
            && MoreSpaceRule.Offered(report.Account, provider.Defaults, report.Quota)
                ? Visibility.Visible : Visibility.Collapsed;

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        ShowLimit(StorageRow, StorageText, report.Quota.Storage,
            u => $"{ByteSizeConverter.Format(u.Used, culture)} of {ByteSizeConverter.Format(u.Limit, culture)} ({u.Percent}%)");
        ShowLimit(MessagesRow, MessagesText, report.Quota.Messages,
            u => $"{u.Used:N0} of {u.Limit:N0} ({u.Percent}%)");

        // When no fullest limit is reported, the hint falls back to the Ok wording and the
        // secondary colour.
        var fullest = report.Quota.Fullest?.Level ?? QuotaLevel.Ok;
        Hint.Text = fullest switch
        {
            QuotaLevel.Full => "Your mailbox is full, so new mail may be refused until you make room. Delete messages you don't need, then empty Trash.",
            QuotaLevel.Warning => "Your mailbox is nearly full. Delete messages you don't need, then empty Trash, to make room.",
            _ => "Deleted messages still take space until Trash is emptied."
        };
        Hint.SetResourceReference(Control.ForegroundProperty,
            fullest == QuotaLevel.Full ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");

        FolderList.ItemsSource = report.Folders;
        Usage.Visibility = report.Folders.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MoreSpace_Click(object sender, RoutedEventArgs e)
    {
        // Needs a loaded report, an account and storage pricing from the provider defaults; if any
        // one is missing, the click does nothing.
        if (report is not { } loaded || loaded.Account is not { } account || provider.Defaults?.Storage is not { } pricing)
            return;
        var window = moreSpaceWindow();
        window.Owner = this;
        window.Load(account, loaded.Quota, pricing);
        window.ShowDialog();
        // A cancelled dialog leaves this window as it was.
        switch (window.Outcome)
        {
            case MoreSpaceWindow.Result.Sent:
                Hint.Text = $"Your request for {window.Gigabytes} GB more was sent to "
                    + $"{provider.Defaults.Name} support; they'll reply at {account.EmailAddress}.";
                Hint.SetResourceReference(Control.ForegroundProperty, "TextFillColorSecondaryBrush");
                MoreSpaceButton.Visibility = Visibility.Collapsed;
                break;
            case MoreSpaceWindow.Result.EmailingSupport:
                Close();
                break;
        }
    }

    /// <summary>
    /// A missing limit collapses its row and empties its text, so describe is called only with a
    /// non-null use.
    /// </summary>
    private static void ShowLimit(Grid row, TextBlock text, QuotaUse? use,
        System.Func<QuotaUse, string> describe)
    {
        row.Visibility = use is null ? Visibility.Collapsed : Visibility.Visible;
        row.DataContext = use;
        text.Text = use is null ? "" : describe(use);
    }
}
