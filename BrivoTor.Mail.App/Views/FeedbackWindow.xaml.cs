using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Views;

/// <summary>
/// A letter from here to the people who made it. This is not a support
/// form: there is no account here, and none is asked for - the letter goes
/// out as an ordinary email from an account that's already configured, with
/// our address in it so there's a way back.
/// </summary>
public partial class FeedbackWindow : Window
{
    private readonly IMailSender _sender;
    private readonly IOutboxSender _outbox;
    private readonly Account? _from;
    private bool _sent;

    public FeedbackWindow(IAccountStore accounts, BrivoTor.Mail.App.Services.Provider provider, IMailSender sender, IOutboxSender outbox)
    {
        InitializeComponent();
        _sender = sender;
        _outbox = outbox;
        // May be null with no suitable account; Send then stays disabled.
        _from = FeedbackRule.AccountFor(accounts.GetAll(), provider.Defaults?.EmailDomain);

        Invitation.Text = $"What do you think of {Branding.ProductName}? What works, what doesn't, what's missing?";
        FromHint.Text = _from is null
            ? "Add an email account first: your feedback is sent as an email from it."
            : $"Sent from {_from.EmailAddress}. If we have a question, we'll reply there.";

        Loaded += (_, _) => Body.Focus();

        Body.KeyDown += (_, e) =>
        {
            // Ctrl+Enter sends, the way the compose window does.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control && SendButton.IsEnabled)
            {
                Send();
                e.Handled = true;
            }
        };
        UpdateSendButton();
    }

    // Send waits until there are words to send and an account to send from,
    // rather than erroring after the fact.
    private void Body_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdateSendButton();

    /// <summary>
    /// Whitespace alone doesn't count as something to send.
    /// </summary>
    private void UpdateSendButton() => SendButton.IsEnabled = _from is not null && Body.Text.Trim().Length > 0;

    private void Send_Click(object sender, RoutedEventArgs e) => Send();

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Send()
    {
        try
        {
            // Send through the outbox, not the sender directly, so a slow or
            // flaky connection doesn't leave this window stuck on "Sending" -
            // it goes out in the background and this window closes at once.
            var draft = new Draft(
                _from!.Id,
                Branding.FeedbackEmail,
                "",
                "",
                $"Feedback on {Branding.ProductName} {Branding.Version}",
                Body.Text,
                false,
                [],
                null,
                null,
                null);
            // Only queued here, with no copy kept; the outbox sends it afterwards.
            _sender.Send(draft, DraftSource.None, null, keepRecord: false);
            // Set before Close, so OnClosing doesn't ask about discarding what was just sent.
            _sent = true;
            _outbox.Send(_from.Id);
            Close();
        }
        catch (MailException e)
        {
            // Stays open with the words intact: losing a letter is worse
            // than an extra click.
            Status.Text = $"Not sent. {e.Message}";
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Asks only when there are words that haven't gone out.
        if (!_sent && Body.Text.Trim().Length > 0
            && MessageBox.Show(this, "Close without sending your feedback?", "Give feedback",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
        }
        base.OnClosing(e);
    }
}
