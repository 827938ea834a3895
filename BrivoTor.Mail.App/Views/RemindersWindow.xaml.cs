using System.Windows;
using System.Windows.Input;
using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Views;

/// <summary>
/// Things that need the user's attention: reminders that have come due, which
/// can be opened with a double click.
/// </summary>
public partial class RemindersWindow : Window
{
    private readonly RemindersViewModel _vm;

    public RemindersWindow(RemindersViewModel vm, Func<MessageWindow> messageWindow)
    {
        InitializeComponent();
        DataContext = _vm = vm;

        // Each open request builds a new window from the factory, so several messages can be open
        // side by side.
        vm.OpenRequested += message =>
        {
            var window = messageWindow();
            window.Show(message);
        };
    }

    /// <summary>Called when a reminder comes due: update the list and come forward.</summary>
    public void ShowDue(IReadOnlyList<Reminder> due)
    {
        _vm.Update(due);
        Show();
        // Activate alone does not restore a minimized window, so bring it back to normal first.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    private void List_DoubleClick(object sender, MouseButtonEventArgs e)
        => _vm.TryOpen();
}
