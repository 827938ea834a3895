using System.Windows;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Message boxes owned by the window in front.
/// </summary>
public static class Dialogs
{
    /// <summary>The app's window that's active right now, or null when none is.</summary>
    public static Window? ActiveWindow() =>
        Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);

    /// <summary>
    /// Shows the message box over the active window, or unowned when there is none.
    /// </summary>
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons = MessageBoxButton.OK,
                                        MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        var owner = ActiveWindow();
        return owner is null
            ? MessageBox.Show(text, caption, buttons, icon, defaultResult)
            : MessageBox.Show(owner, text, caption, buttons, icon, defaultResult);
    }
}
