using System.Windows;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.App.Views;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Runs the long-running mail transfers (moving messages) and shows a window for each, open
/// from the moment the person asks until it finishes. Several can be open at once. The
/// operations themselves are the IMailTransfer's affair; this is what makes the wait visible
/// and cancellable.
/// </summary>
public sealed class Transfers(IMailTransfer transfer, Func<TransferWindow> windows, IAccountStore accounts)
{
    /// <summary>The ids of messages being moved, until it ends; a second move would race the first for the same messages.</summary>
    private readonly HashSet<long> _inFlight = [];

    public async Task MoveAsync(IReadOnlyList<MessageSummary> messages, MailFolder target, Action<IReadOnlyList<MessageSummary>> moved)
    {
        // Messages already moving are dropped; if none are left, the person is told and nothing
        // starts.
        messages = messages.Where(m => !_inFlight.Contains(m.Id)).ToList();
        if (messages.Count == 0)
        {
            Dialogs.Show("Those messages are already being moved.", "Move messages",
                MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
            return;
        }
        // Marked before the first await. The set has no locking, and the Progress callbacks post
        // to the context captured when the reporter is built.
        foreach (var m in messages)
        {
            _inFlight.Add(m.Id);
        }

        var window = windows();
        var whose = accounts.GetAll().FirstOrDefault(a => a.Id == target.AccountId)?.EmailAddress ?? "";
        window.Describe(target, whose, messages.Count);
        window.Show();

        try
        {
            var reporter = new Progress<TransferProgress>(p =>
            {
                window.Report(p);
                // Freed as each batch lands, so those messages can be moved again before the whole
                // transfer ends.
                foreach (var m in p.Moved)
                {
                    _inFlight.Remove(m.Id);
                }
                // Tell the caller as each batch lands, not only at the end.
                moved(p.Moved);
            });
            await transfer.MoveAsync(messages, target, reporter, window.Cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // Whatever had not been moved is still in the old folder.
        }
        catch (MailException ex)
        {
            MessageBox.Show(window, ex.Message, "Move messages", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Every remaining id is released whatever the outcome, so unmoved messages can be
            // tried again.
            foreach (var m in messages)
            {
                _inFlight.Remove(m.Id);
            }
            window.Finish();
        }
    }
}
