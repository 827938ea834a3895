using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Navigation;

using BrivoTor.Mail.App.Services;

namespace BrivoTor.Mail.App.Views;

public partial class AboutWindow : Window
{
    /// <summary>
    /// These are factories rather than instances because a closed WPF window cannot be shown again,
    /// so each click needs a new one.
    /// </summary>
    private readonly Func<LicenseWindow> _licenseWindow;
    private readonly Func<UpdateCheckWindow> _updateCheckWindow;
    private readonly Func<PrivacyWindow> _privacyWindow;
    private readonly SupportOpener _support;

    public AboutWindow(UpdateService updates, Func<LicenseWindow> licenseWindow, SupportOpener support,
        Func<UpdateCheckWindow> updateCheckWindow, Func<PrivacyWindow> privacyWindow)
    {
        _licenseWindow = licenseWindow;
        _updateCheckWindow = updateCheckWindow;
        _privacyWindow = privacyWindow;
        _support = support;
        InitializeComponent();
        DataContext = updates;
        Title = $"About {Branding.ProductName}";
        Product.Text = Branding.ProductName;
        // The build date is optional. With none, only "Version x" appears; otherwise the long date
        // format ("D") is appended after a middle dot.
        Version.Text = Branding.BuildDate is { } date ? $"Version {Branding.Version} · Built {date:D}" : $"Version {Branding.Version}";
        Copyright.Text = Branding.Copyright;
        WebsiteText.Text = Branding.Website;
        // The Uri constructor throws here if Website is not an absolute URI string.
        WebsiteLink.NavigateUri = new Uri(Branding.Website);
        // When support cannot be opened, the address is shown as plain text instead of a clickable
        // hyperlink.
        if (support.CanOpen)
        {
            var link = new Hyperlink(new Run(Branding.SupportEmail));
            link.Click += Support_Click;
            SupportText.Inlines.Add(link);
        }
        else SupportText.Text = Branding.SupportEmail;
        Phone.Text = Branding.SupportPhone;
        DataFolder.Text = $"Data folder: {AppPaths.Data}";
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        var license = _licenseWindow();
        license.Owner = this;
        license.ShowDialog();
    }

    private void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        var check = _updateCheckWindow();
        check.Owner = this;
        check.ShowDialog();
    }

    private void Privacy_Click(object sender, RoutedEventArgs e)
    {
        var privacy = _privacyWindow();
        privacy.Owner = this;
        privacy.ShowDialog();
    }

    /// <summary>
    /// About closes once support has been handed off.
    /// </summary>
    private void Support_Click(object sender, RoutedEventArgs e)
    {
        _support.Open();
        Close();
    }

    private void Logs_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first so the shell has something to open even before any log
        // exists. It does nothing if the folder is already there.
        Directory.CreateDirectory(Log.Folder);
        Process.Start(new ProcessStartInfo(Log.Folder) { UseShellExecute = true });
    }

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute hands the URL to the default browser. Handled stops the hyperlink from
        // trying to navigate inside the window.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
