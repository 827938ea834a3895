using System.ComponentModel;
using System.Windows;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Views;

/// <summary>One move between accounts while it runs: how far it has got, and the button that stops it.
/// Closing the window stops it too; what was moved by then stays moved.</summary>
public partial class TransferWindow : Window
{
    /// <summary>
    /// Set once the move has ended or its cancel has gone out, so the close and the cancel each
    /// happen at most once.
    /// </summary>
    bool _finished;

    public TransferWindow()
    {
        InitializeComponent();
        Placement.OverMainWindow(this);
    }

    /// <summary>Cancelled by the Cancel button, or by closing the window before the move ends.</summary>
    public CancellationTokenSource Cancellation { get; } = new();

    public void Describe(MailFolder target, string accountAddress, int count)
    {
        Heading.Text = $"Moving {(count == 1 ? "1 message" : $"{count:N0} messages")} to {target.Name}"
            + (accountAddress.Length > 0 ? $" ({accountAddress})" : "");
        Report(new TransferProgress(0, count, []));
    }

    public void Report(TransferProgress p)
    {
        // A floor of 1 keeps the bar's range above its minimum when the move has no messages.
        Bar.Maximum = Math.Max(p.Total, 1);
        Bar.Value = p.Done;
        Count.Text = $"{p.Done:N0} of {p.Total:N0}";
    }

    /// <summary>The move has ended, one way or another.</summary>
    public void Finish()
    {
        if (_finished) return; // already closed by the person
        // Set before Close so that OnClosing takes the move as ended and does not cancel it.
        _finished = true;
        Close();
    }

    /// <summary>
    /// OnClosing does the cancelling, so a plain Close is all the button needs.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        // Only a close the person starts gets here unfinished, and that close cancels the token.
        if (!_finished)
        {
            _finished = true;
            Cancellation.Cancel();
        }
        base.OnClosing(e);
    }
}
