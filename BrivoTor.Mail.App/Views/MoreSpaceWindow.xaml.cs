/*
 * Lets the user choose how many extra gigabytes to ask for, previews the new storage and message
 * limits with the monthly price, and then either sends a request mail to support or opens a new
 * message to support. Load must run before the window is shown, because Refresh and the buttons do
 * nothing until account, quota and pricing are set. The caller reads Outcome and Gigabytes after
 * the dialog closes, and Outcome stays Cancelled unless a send or the email choice completes.
 */
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using System;
using System.Windows;

namespace BrivoTor.Mail.App.Views;

public partial class MoreSpaceWindow : Window
{
    private readonly IMailSender sender;
    private readonly IOutboxSender outbox;
    private readonly Composer composer;
    private Account? account;
    private MailboxQuota? quota;
    private StoragePricing? pricing;

    /// <summary>
    /// Starts at 1, and Step keeps it between 1 and MoreSpaceRule.MaxGigabytes.
    /// </summary>
    public int Gigabytes { get; private set; } = 1;

    public enum Result
    {
        Cancelled,
        /// <summary>The request went to support.</summary>
        Sent,
        /// <summary>The user chose to email support instead, and a new message was opened.</summary>
        EmailingSupport
    }

    public Result Outcome { get; private set; } = Result.Cancelled;

    public MoreSpaceWindow(IMailSender sender, IOutboxSender outbox, Composer composer)
    {
        InitializeComponent();
        this.sender = sender;
        this.outbox = outbox;
        this.composer = composer;
    }

    public void Load(Account account, MailboxQuota quota, StoragePricing pricing)
    {
        this.account = account;
        this.quota = quota;
        this.pricing = pricing;
        AccountAddress.Text = account.EmailAddress;
        Pricing.Text = $"Space is added in steps of 1 GB. Each GB is "
            + $"{MoreSpaceRule.Money(pricing.PricePerGigabyte)} a month"
            + (pricing.MessagesPerGigabyte > 0
                ? $" and raises your message allowance by {pricing.MessagesPerGigabyte:N0} messages."
                : ".")
            + $" Support sets it up and replies to you.";
        Refresh();
    }

    private void Less_Click(object sender, RoutedEventArgs e) => Step(-1);
    private void More_Click(object sender, RoutedEventArgs e) => Step(+1);

    private void Step(int by)
    {
        // Clamp keeps the count in range; for example, pressing Less at 1 gives 0, which clamps
        // back to 1.
        Gigabytes = Math.Clamp(Gigabytes + by, 1, MoreSpaceRule.MaxGigabytes);
        Refresh();
    }

    private void Refresh()
    {
        // Both are loaded together in Load before the window opens.
        if (quota?.Storage is not { } storage || pricing is null)
            return;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        Amount.Text = $"{Gigabytes} GB";
        // The buttons are disabled at the same ends as the clamp, so the user sees no step that
        // would do nothing.
        LessButton.IsEnabled = Gigabytes > 1;
        MoreButton.IsEnabled = Gigabytes < MoreSpaceRule.MaxGigabytes;
        SpaceLine.Text = "Space: "
            + ByteSizeConverter.Format(storage.Limit, culture) + " → "
            + ByteSizeConverter.Format(MoreSpaceRule.NewStorageLimit(storage, Gigabytes), culture);

        // A null result clears and hides the Messages line; otherwise the old and new message
        // limits are shown side by side.
        var messages = MoreSpaceRule.NewMessageLimit(quota!.Messages, pricing, Gigabytes);
        MessagesLine.Text = messages is null
            ? ""
            : $"Messages: {quota.Messages!.Limit:N0} → {messages.Value:N0}";
        MessagesLine.Visibility = messages is null ? Visibility.Collapsed : Visibility.Visible;

        Total.Text = $"{MoreSpaceRule.Money(MoreSpaceRule.MonthlyPrice(pricing, Gigabytes))} a month";
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        if (account is null || quota is null || pricing is null)
            return;
        var price = MoreSpaceRule.Money(MoreSpaceRule.MonthlyPrice(pricing, Gigabytes));
        // The confirmation defaults to Cancel, and any answer but OK returns before a draft is
        // built.
        if (MessageBox.Show(
                this, $"Ask for {Gigabytes} GB more mailbox space, for {price} a month? "
                + $"Support will reply at {account.EmailAddress}.",
                "More mailbox space", MessageBoxButton.OKCancel, MessageBoxImage.Question,
                MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;
        try
        {
            var draft = MoreSpaceRule.Request(account, quota, pricing, Gigabytes,
                Branding.SupportEmail, Branding.ProductName, Branding.Version);
            // The draft is passed to the sender and then the account's outbox is sent; a
            // MailException from either keeps the window open and shows the reason.
            this.sender.Send(draft, DraftSource.None, null, true);
            outbox.Send(account.Id);
            Outcome = Result.Sent;
            Close();
        }
        catch (MailException exception)
        {
            Status.Text = "Not sent. " + exception.Message;
            Status.Visibility = Visibility.Visible;
        }
    }

    private void EmailSupport_Click(object sender, RoutedEventArgs e)
    {
        if (account is null)
            return;
        composer.New(account.Id,
            to: Branding.SupportEmail + "; ",
            cc: "",
            bcc: "",
            subject: "Mailbox space for " + account.EmailAddress,
            body: "");
        // EmailingSupport makes MailboxSpaceWindow close itself as well.
        Outcome = Result.EmailingSupport;
        Close();
    }
}
