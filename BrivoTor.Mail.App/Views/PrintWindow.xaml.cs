using System.Windows;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Views;

/// <summary>Prints a message laid out by <see cref="PrintLayout"/>: the page renders for paper, and once it
/// has loaded the browser's print dialog opens over it, with its preview.</summary>
public partial class PrintWindow : Window
{
    public PrintWindow()
    {
        InitializeComponent();
        Placement.OverMainWindow(this);
        // Subscribed before Show sets any content, so the first load of the page is caught.
        Body.PageLoaded += ShowPrintUI;
    }

    /// <summary>Shows the print dialog for <paramref name="content"/>, whose Html is already the print layout;
    /// <paramref name="allowRemote"/> lets its remote pictures load.</summary>
    public void Show(MessageSummary message, MessageContent content, bool allowRemote)
    {
        Title = "Print: " + Subjects.Display(message.Subject);
        Body.AllowRemoteContent = allowRemote;
        Body.Message = content;
        Show();
    }

    /// <summary>Once: a later render (a theme change) is no reason to ask again.</summary>
    private void ShowPrintUI()
    {
        // Unsubscribed before asking, so a later PageLoaded opens no second print dialog.
        Body.PageLoaded -= ShowPrintUI;
        Body.ShowPrintUI();
    }

    /// <summary>Esc.</summary>
    private void Close_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) => Close();
}
