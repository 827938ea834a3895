/*
 * Attachment bar control whose drop button opens DropMenu, passing the clicked button.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrivoTor.Mail.App.Views;

public partial class AttachmentBar : UserControl
{
    public AttachmentBar() => InitializeComponent();

    private void DropMenu_Click(object sender, RoutedEventArgs e) => DropMenu.Open(sender);
}
