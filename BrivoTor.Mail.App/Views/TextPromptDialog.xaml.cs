using System.Windows;
using System.Windows.Controls;

namespace BrivoTor.Mail.App.Views;

/// <summary>Asks for one line of text: a new folder's name, a new name for a folder or a look.</summary>
public partial class TextPromptDialog : Window
{
    /// <summary>
    /// Accepts any text until Ask puts the real check in place.
    /// </summary>
    Func<string, string?> _problem = _ => null;

    public TextPromptDialog() => InitializeComponent();

    /// <summary>The text typed, trimmed, or null when the user cancels. <paramref name="problem"/> says why
    /// a text won't do, or null when it will; it is shown as the user types, and OK waits for it.</summary>
    public string? Ask(string title, string label, string initial, string okText, Func<string, string?> problem)
    {
        Title = title;
        Heading.Text = title;
        Prompt.Content = label;
        OkButton.Content = okText;
        _problem = problem;
        Input.Text = initial;
        Loaded += (_, _) =>
        {
            Input.Focus();
            Input.SelectAll();
        };
        // Setting Input.Text raises TextChanged only when the text changes, so OK's state is set
        // here as well.
        Validate();
        return ShowDialog() == true ? Input.Text.Trim() : null;
    }

    private void Input_TextChanged(object sender, TextChangedEventArgs e) => Validate();

    private void Validate()
    {
        var text = Input.Text.Trim();
        // Empty text gets no message, only a disabled OK, and the check is never called with it.
        var problem = text.Length == 0 ? null : _problem(text);
        Problem.Text = problem;
        Problem.Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;
        OkButton.IsEnabled = text.Length > 0 && problem == null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
