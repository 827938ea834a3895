using System.Windows;
using System.Windows.Input;
using BrivoTor.Mail.App.Controls;
using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.Core.Contacts;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Views;

/// <summary>
/// Pick some of my own contacts to add to a field.
///
/// <para>A message can go to a long list of people at once, and typing each
/// address by hand is slow and easy to get wrong - so this shows everyone I
/// have talked to (and anyone I saved on purpose), in the same order the
/// To: box suggests them in.</para>
///
/// <para>The list is checkboxes rather than selection, because this is a
/// dialog you come back to: three from 'Work', then again to pick up
/// someone's other address. The search box is where the keyboard starts, so
/// the common case is two or three letters, then Down into the list.</para>
/// </summary>
public partial class ContactPickerDialog : Window
{
    private readonly IContactStore _contacts;
    private List<PickRow> _rows = [];

    public ContactPickerDialog(IContactStore contacts)
    {
        InitializeComponent();
        _contacts = contacts;
        Loaded += (_, _) => SearchBox.Focus();
    }

    /// <summary>
    /// The chosen people, or null if cancelled. A display name only comes
    /// along if I actually have one - a bare address is just its address.
    /// </summary>
    public IReadOnlyList<EmailAddress>? Ask()
    {
        // One row per address, so a contact with two addresses shows twice; an empty name becomes
        // null so the address goes out bare.
        _rows = _contacts.GetAll().SelectMany(c => c.Addresses.Select(a => new PickRow(c.Name.Length > 0 ? c.Name : null, a))).ToList();
        foreach (PickRow row in _rows)
        {
            // Checking or unchecking any row recounts and re-enables Add.
            row.PropertyChanged += (_, _) => CountChosen();
        }
        // Empty is for having no contacts at all; NoMatch covers a search that hides every row.
        Empty.Visibility = _rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        Filter();
        CountChosen();
        // Read from all rows, not the filtered list, so people checked before a search changed are
        // still added.
        return ShowDialog() == true
            ? _rows.Where(r => r.IsChecked).Select(r => new EmailAddress(r.Name, r.Address)).ToList()
            : null;
    }

    /// <summary>The same rows, narrowed: a name, or the whole address.</summary>
    private void Filter()
    {
        string query = SearchBox.Text.Trim();
        // The hint reads the untrimmed text: spaces alone hide it but still match everyone.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var rows = _rows
            .Where(r => query.Length == 0
                || (r.Name?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                || r.Address.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();
        List.ItemsSource = rows;
        NoMatch.Visibility = _rows.Count > 0 && rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CountChosen()
    {
        int chosen = _rows.Count(r => r.IsChecked);
        Chosen.Text = chosen switch
        {
            0 => "",
            1 => "1 chosen",
            _ => $"{chosen} chosen",
        };
        // Add stays off at zero, so an accepted dialog always returns at least one address.
        AddButton.IsEnabled = chosen > 0;
    }

    private void Search_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => Filter();

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // With an empty box Escape isn't handled here and goes on as usual.
            case Key.Escape when SearchBox.Text.Length > 0:
                SearchBox.Clear();
                break;
            case Key.Down when List.Items.Count > 0:
                // The first row may have no container yet; then focus stays put, though the key is
                // still handled.
                if (List.ItemContainerGenerator.ContainerFromIndex(0) is System.Windows.Controls.ListBoxItem first)
                {
                    first.Focus();
                }
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    // Clicking a row - anywhere in it, not just the box - flips its check,
    // which is what the size of the row is asking for.
    private void Row_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is System.Windows.Controls.ListBoxItem { DataContext: PickRow row })
        {
            row.IsChecked = !row.IsChecked;
        }
    }

    private void List_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Space with a row focused flips it, the keyboard twin of a click.
        if (e.Key == Key.Space
            && Keyboard.FocusedElement is System.Windows.Controls.ListBoxItem { DataContext: PickRow row })
        {
            row.IsChecked = !row.IsChecked;
            e.Handled = true;
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
