/*
 * Dialog around the accounts view model. Add runs the setup wizard, then either records a
 * signed-in account and closes, or opens the advanced form prefilled with the wizard's draft and
 * password. The password boxes are copied into the view model on every change, and they are
 * cleared when the view model empties them.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.Core.Accounts;

namespace BrivoTor.Mail.App.Views;

public partial class AccountsWindow : Window
{
    private readonly Func<AccountSetupWindow> _setupWindow;

    public AccountsViewModel ViewModel { get; }

    public AccountsWindow(AccountsViewModel vm, Func<AccountSetupWindow> setupWindow)
    {
        _setupWindow = setupWindow;
        InitializeComponent();
        DataContext = ViewModel = vm;
        vm.PropertyChanged += (_, e) =>
        {
            // A FormTitle change is the signal that the form was reloaded. An empty password in
            // the view model means the unbindable box must be cleared to match.
            if (e.PropertyName != nameof(AccountsViewModel.FormTitle)) return;
            if (vm.ImapPassword == "") ImapPasswordInput.Clear();
            if (vm.SmtpPassword == "") SmtpPasswordInput.Clear();
        };
        // Saved closes the dialog with a true result.
        vm.Saved += () => DialogResult = true;
    }

    public void BeginAdd(Account draft, string password)
    {
        ViewModel.BeginAdd(draft);
        // The password is set after BeginAdd, so any clearing triggered by the form reset above
        // cannot wipe it.
        ImapPasswordInput.Password = password;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // If the user declines to discard pending edits, nothing changes.
        if (!ViewModel.ConfirmDiscard()) return;
        var setup = _setupWindow();
        setup.Owner = this;
        var result = setup.Ask();
        // SignedIn and Advanced both rely on the wizard supplying an Account. Any other outcome
        // leaves this window as it was.
        if (result.Outcome == SetupOutcome.SignedIn)
        {
            ViewModel.Added(result.Account!);
            DialogResult = true;
        }
        else if (result.Outcome == SetupOutcome.Advanced)
        {
            BeginAdd(result.Account!, result.Password);
        }
    }

    private void ImapPasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        ViewModel.ImapPassword = ImapPasswordInput.Password;
    }

    private void SmtpPasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        ViewModel.SmtpPassword = SmtpPasswordInput.Password;
    }

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
