using System.Windows;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Views;

/// <summary>The non-modal Headers window, a selectable-text view of the message's raw header section
/// or its whole source.</summary>
public partial class HeadersWindow : Window
{
    public HeadersWindow()
    {
        InitializeComponent();
        Placement.OverMainWindow(this);
    }

    /// <summary>Shows <paramref name="text"/>, or the message's raw <paramref name="source"/>, under a caption naming that and its line count.</summary>
    public void Show(string subject, string text, bool source)
        => Show((source ? "Source" : "Headers") + ": " + Subjects.Display(subject),
            $"{text.Split('\n').Length:N0} lines, as received", text, wrap: !source);

    public void Show(string title, string caption, string text, bool wrap = true)
    {
        Title = title;
        Caption.Text = caption;
        // The source view arrives here with wrapping off; headers wrap.
        WrapBox.IsChecked = wrap;
        Headers.Text = text;
        // Non-modal, so the caller carries on. Focus goes to the text once the window is shown.
        Show();
        Headers.Focus();
    }

    /// <summary>
    /// Copies all the text, whatever is selected.
    /// </summary>
    private void CopyAll_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(Headers.Text);

    /// <summary>Esc.</summary>
    private void Close_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) => Close();
}
