using System.ComponentModel;
using System.Windows;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.App.ViewModels;

namespace BrivoTor.Mail.App.Views;

/// <summary>Runs the import of the provider's webmail address book while the user waits, and says what went
/// wrong when it fails. Cancel, or closing the window, stops a run that's under way.</summary>
public partial class WebmailImportDialog : Window
{
    private readonly WebmailImportViewModel _vm;

    public WebmailImportDialog(WebmailImportViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        // Setting DialogResult closes the window, and Ask reads success from it.
        vm.Done += () => DialogResult = true;
        Title = $"Import from {vm.ProviderName} webmail";
        Heading.Text = Title;
        Explanation.Text = $"Adds the contacts from {vm.ProviderName} webmail to People. "
            + "Someone already here is updated rather than added twice. It reads:";
    }

    /// <summary>What the import did, or null when it was cancelled.</summary>
    public WebmailImportResult? Ask() => ShowDialog() == true ? _vm.Result : null;

    protected override void OnClosing(CancelEventArgs e)
    {
        // A close after success must not cancel. Any other close while the import runs stops the
        // import.
        if (DialogResult != true && _vm.ImportCommand.IsRunning) _vm.ImportCancelCommand.Execute(null);
        base.OnClosing(e);
    }
}
