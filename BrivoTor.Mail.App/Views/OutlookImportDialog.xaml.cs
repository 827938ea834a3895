using System.ComponentModel;
using System.Windows;
using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.Core.Contacts;

namespace BrivoTor.Mail.App.Views;

/// <summary>Runs the Outlook import while the user waits, and says what went wrong when it fails.
/// Cancel, or closing the window, stops a run that's under way.</summary>
public partial class OutlookImportDialog : Window
{
    private readonly OutlookImportViewModel _vm;

    public OutlookImportDialog(OutlookImportViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        // Setting DialogResult closes the dialog, so Ask returns the view model's Result once the
        // import is done.
        vm.Done += () => DialogResult = true;
    }

    /// <summary>What the import added and updated, or null when it was cancelled.</summary>
    public ImportPlan? Ask() => ShowDialog() == true ? _vm.Result : null;

    protected override void OnClosing(CancelEventArgs e)
    {
        // A finished import keeps its result; only a run still going is cancelled on the way out.
        if (DialogResult != true && _vm.ImportCommand.IsRunning) _vm.ImportCancelCommand.Execute(null);
        base.OnClosing(e);
    }
}
