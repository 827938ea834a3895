using System.Windows;
using BrivoTor.Mail.App.Services;

namespace BrivoTor.Mail.App.Views;

/// <summary>Looks for a new version as it opens, says what it found, and offers to restart into one that's
/// ready.</summary>
public partial class UpdateCheckWindow : Window
{
    public UpdateCheckWindow(UpdateService updates)
    {
        InitializeComponent();
        DataContext = updates;
        Loaded += (_, _) =>
        {
            // Checks on opening only when the command allows it now.
            if (updates.CheckCommand.CanExecute(true)) updates.CheckCommand.Execute(true);
        };
    }
}
