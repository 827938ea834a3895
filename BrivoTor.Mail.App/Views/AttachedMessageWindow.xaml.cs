/*
 * Window that shows an attached message through its view model. It is placed over the main window
 * and closed by the Close command.
 */
using System.Windows;
using System.Windows.Input;

using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.App.ViewModels;

namespace BrivoTor.Mail.App.Views;

public partial class AttachedMessageWindow : Window
{
    public AttachedMessageWindow(AttachedMessageViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Placement.OverMainWindow(this);
    }

    private void Close_Executed(object sender, ExecutedRoutedEventArgs e) => Close();
}
