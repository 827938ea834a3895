using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.App.Views;

/// <summary>The People page: the contacts on the left, the one being worked on to the right, saved as it's
/// typed. Opened beside the main window, at the size it was last left.</summary>
public partial class PeopleWindow : Window
{
    private readonly PeopleViewModel _vm;
    private readonly ISettingsStore _settings;

    public PeopleWindow(PeopleViewModel vm, ISettingsStore settings)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        _settings = settings;
        // After the form has been laid out, so the boxes it shows can take the caret.
        vm.FocusName += () => Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => NameBox.Focus());
        vm.FocusLastAddress += () => Dispatcher.BeginInvoke(DispatcherPriority.Loaded, FocusLastAddress);
        // On opening, the caret is in the search box.
        Loaded += (_, _) => SearchBox.Focus();

        // Only the size and maximized state come back; OverMainWindow sets the position each time.
        var saved = settings.Load<WindowPlacement>(SettingKeys.PeopleWindow);
        Width = saved.Width;
        Height = saved.Height;
        if (saved.Maximized)
            WindowState = WindowState.Maximized;
        Placement.OverMainWindow(this);
    }

    /// <summary>"Save as contact…": a new contact with this name and address, ready to finish.</summary>
    public void ShowNew(string name, string address) => _vm.NewFrom(name, address);

    /// <summary>Goes to one contact.</summary>
    public void Select(string contactId) => _vm.Select(contactId);

    private void FocusLastAddress()
    {
        // Only the last address row, and only once its container and box exist; otherwise focus
        // stays where it is.
        if (AddressList.Items.Count > 0
            && AddressList.ItemContainerGenerator.ContainerFromIndex(AddressList.Items.Count - 1) is ContentPresenter row
            && row.ContentTemplate?.FindName("AddressBox", row) is TextBox box)
            box.Focus();
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e) => _vm.SetSelection(List.SelectedItems);

    private void DropMenu_Click(object sender, RoutedEventArgs e) => DropMenu.Open(sender);

    protected override void OnClosing(CancelEventArgs e)
    {
        // The contact being edited is saved before the window goes.
        _vm.SaveNow();
        // Left and Top are dropped, so the saved placement never carries a position.
        _settings.Save(SettingKeys.PeopleWindow, Placement.Capture(this) with { Left = null, Top = null });
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The store's Changed event would keep a closed window's page alive.
        _vm.Detach();
        base.OnClosed(e);
    }
}
