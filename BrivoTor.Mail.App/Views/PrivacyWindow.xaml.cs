using System.Windows;
using BrivoTor.Mail.App.Services;

namespace BrivoTor.Mail.App.Views;

/// <summary>What the usage report sends, value by value as the next one would carry it, and the switch that
/// stops it.</summary>
public partial class PrivacyWindow : Window
{
    public PrivacyWindow(UsageReporter usage, UpdateService updates)
    {
        InitializeComponent();
        DataContext = updates;
        // The values show the report as built now; the rest of the window binds to the update
        // service.
        Values.DataContext = usage.Current();
        Explanation.Text = $"When {Branding.ProductName} checks for updates it can send one short, anonymous line: which version "
            + "is running on which Windows, its theme, preset and update setting, whether it was just installed or updated, and how "
            + "many times it crashed or hit an error. It carries nothing you wrote or received, no account, and nothing that tells "
            + "this PC apart. This is the next one:";
        // The explanation and values still show; this note only adds that nothing is sent.
        if (!updates.CanReportUsage)
        {
            Unavailable.Text = "This build sends no usage report.";
            Unavailable.Visibility = Visibility.Visible;
        }
    }
}
