using System.Windows;
using System.Windows.Controls;

namespace BrivoTor.Mail.App.Views;

/// <summary>A confirmation that takes typing a word, for what can't be taken back: the button that does it
/// stays off until the word is there.</summary>
public partial class TypedConfirmDialog : Window
{
    string _word = "";

    public TypedConfirmDialog() => InitializeComponent();

    /// <summary>True once the user has typed <paramref name="word"/> and clicked <paramref name="buttonText"/>.</summary>
    public bool Ask(string title, string text, string buttonText, string word)
    {
        Title = title;
        Heading.Text = title;
        Explanation.Text = text;
        Prompt.Content = $"Type {word} to confirm";
        ConfirmButton.Content = buttonText;
        _word = word;
        // Focus waits for Loaded because the box cannot take focus before the window is shown.
        Loaded += (_, _) => Input.Focus();
        return ShowDialog() == true;
    }

    /// <summary>
    /// Surrounding spaces are ignored, but case is not: the word must match exactly.
    /// </summary>
    private void Input_TextChanged(object sender, TextChangedEventArgs e) =>
        ConfirmButton.IsEnabled = Input.Text.Trim() == _word;

    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
