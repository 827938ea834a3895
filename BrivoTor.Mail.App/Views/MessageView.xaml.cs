/*
 * Opens the drop menu and makes the first click on an address box focus it and select all of its
 * text.
 */
using BrivoTor.Mail.App.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrivoTor.Mail.App.Views;

public partial class MessageView : UserControl
{
    public MessageView() => InitializeComponent();

    private void DropMenu_Click(object sender, RoutedEventArgs e) => DropMenu.Open(sender);

    private void Address_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var box = (TextBox)sender;
        if (box.IsKeyboardFocusWithin)
            return;
        box.Focus();
        box.SelectAll();
        // Handling the left click stops the TextBox from placing the caret over the selection; the
        // right-click handler leaves the event unhandled so the context menu still opens.
        e.Handled = true;
    }

    private void Address_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var box = (TextBox)sender;
        if (box.IsKeyboardFocusWithin)
            return;
        box.Focus();
        box.SelectAll();
    }

    private void Address_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        ((sender as TextBox)?.DataContext as AddressItem)?.Refresh();
    }
}
