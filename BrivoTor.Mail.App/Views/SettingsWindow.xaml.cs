using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrivoTor.Mail.App.ViewModels;

namespace BrivoTor.Mail.App.Views;

/// <summary>
/// The settings window. The sections on the left-hand list are Appearance, Message
/// List, Notifications, Accounts, Synchronisation, Updates, and Default App.
///
/// Each section is its own panel; only the selected section's panel is shown.
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow(SettingsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    /// <summary>Raised when the user asks to open the Accounts screen from Settings.</summary>
    public event Action? AccountsRequested;

    private void OpenAccounts_Click(object sender, RoutedEventArgs e)
        => AccountsRequested?.Invoke();

    /// <summary>
    /// Select a named section. Called when the window is opened from elsewhere;
    /// defaults to Appearance.
    /// </summary>
    public void ShowSection(string name)
    {
        // Items are matched by their Content as text; a name with no match selects the first item.
        Sections.SelectedItem = Sections.Items.OfType<ListBoxItem>()
            .FirstOrDefault(i => (string)i.Content == name)
            ?? Sections.Items[0]; // Default to Appearance.
    }

    private void Sections_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes can arrive while the window is still being built, before every panel
        // exists.
        if (!IsInitialized)
        {
            return;
        }

        // Same order as the items in Sections: the selected index picks the panel, so a new
        // section needs its panel at the same place.
        var panels = new[] { AppearancePanel, MessageListPanel, NotificationsPanel, AccountsPanel, SyncPanel, UpdatesPanel, DefaultAppPanel };
        for (var i = 0; i < panels.Length; i++)
        {
            panels[i].Visibility = i == Sections.SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
