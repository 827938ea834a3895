/*
 * Modal host for the account setup view model. Ask shows the dialog and returns whatever result
 * the view model's Finished event stored, or a Cancelled result if the window closed first.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

using BrivoTor.Mail.App.ViewModels;

namespace BrivoTor.Mail.App.Views;

public partial class AccountSetupWindow : Window
{
    private readonly AccountSetupViewModel _vm;
    /// <summary>
    /// The default is Cancelled with no account, so closing the window without Finished reports a
    /// cancel.
    /// </summary>
    private AccountSetupResult _result = new(SetupOutcome.Cancelled, null, "");

    public AccountSetupWindow(AccountSetupViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        vm.Finished += result =>
        {
            _result = result;
            DialogResult = true;
        };
        Loaded += (_, _) => EmailBox.Focus();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AccountSetupViewModel.Step))
                Dispatcher.BeginInvoke(() => (vm.Step == SetupStep.Name ? (UIElement)NameBox : vm.Step == SetupStep.Sync ? DoneButton : EmailBox).Focus());
        };
        Closing += (_, _) => vm.Cancel();
    }

    public AccountSetupResult Ask()
    {
        ShowDialog();
        return _result;
    }

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password cannot be data-bound, so each change is copied into the view model
        // by hand.
        _vm.Password = PasswordInput.Password;
    }

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
