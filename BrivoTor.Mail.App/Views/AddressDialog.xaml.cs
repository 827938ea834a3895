/*
 * Modal editor for an identity's address, display name and signature. On each edit, the caller's
 * problem function checks the trimmed address, and Ask returns the trimmed values or null on
 * cancel.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using BrivoTor.Mail.Core.Accounts;

namespace BrivoTor.Mail.App.Views;

public partial class AddressDialog : Window
{
    /// <summary>
    /// A placeholder first entry that stands for no signature and maps back to null.
    /// </summary>
    const string Default = "(Default)";
    /// <summary>
    /// The function returns a message describing what is wrong with an address, or null when it is
    /// acceptable.
    /// </summary>
    Func<string, string?> _problem = _ => null;

    public AddressDialog() => InitializeComponent();

    /// Null when the user cancels.
    public Identity? Ask(string title, string okText, Identity initial,
        IReadOnlyList<string> signatureNames, Func<string, string?> problem)
    {
        Title = title;
        Heading.Text = title;
        OkButton.Content = okText;
        _problem = problem;
        AddressBox.Text = initial.Address;
        NameBox.Text = initial.Name;
        // The row is hidden with fewer than two signatures, but the list is still filled so the
        // initial choice is kept.
        SignatureRow.Visibility = signatureNames.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
        SignatureBox.ItemsSource = signatureNames.Prepend(Default).ToList();
        // A null signature name, or one missing from the list, falls back to the Default entry.
        SignatureBox.SelectedItem = initial.SignatureName is { } s && signatureNames.Contains(s) ? s : Default;
        Loaded += (_, _) => (initial.Address.Length == 0 ? AddressBox : NameBox).Focus();
        // Validating before the dialog shows means OK starts disabled when the initial address is
        // empty.
        Validate();
        return ShowDialog() == true
            ? new Identity(NameBox.Text.Trim(), AddressBox.Text.Trim(), SignatureBox.SelectedItem is Default ? null : (string)SignatureBox.SelectedItem!)
            : null;
    }

    private void Input_TextChanged(object sender, TextChangedEventArgs e) => Validate();

    private void Validate()
    {
        var address = AddressBox.Text.Trim();
        // An empty address skips the callback, so no message is shown, yet OK stays disabled
        // below.
        var problem = address.Length == 0 ? null : _problem(address);
        Problem.Text = problem;
        Problem.Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;
        OkButton.IsEnabled = address.Length > 0 && problem == null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
