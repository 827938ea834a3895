using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows.Controls;
using BrivoTor.Mail.App.Controls;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Accounts;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrivoTor.Mail.App.Views;

/// <summary>
/// The provider's message filtering panel, embedded under Settings.
///
/// <para>We sign in with a POST of `username`/`password` to the panel's
/// sign-in address, and the page then shows the account's filters.</para>
/// 
/// <para>Navigation follows FilteringRule's confinement rule: reaching the
/// end of the panel closes it, and anything off the panel's host is
/// cancelled and, if the user asked for it, opened in the browser.</para>
/// </summary>
public partial class FilteringPanel : System.Windows.Controls.UserControl
{
    private readonly Uri _signIn;
    private bool _closed;

    public FilteringPanel(Uri signIn)
    {
        InitializeComponent();
        _signIn = signIn;
    }

    /// <summary>Closing the panel after a save or a cancel: back to Mail.</summary>
    public event Action? Done;

    public void SignIn(string username, string password)
    {
        Tasks.LogFaults(SignInAsync(username, password), "Signing in to the filtering panel failed");
    }

    public void Dispose()
    {
        // Set before disposing so a sign-in still awaiting initialization returns instead of using
        // Web.
        _closed = true;
        Web.Dispose();
    }

    // Sign in as a form POST, submitting the sign-in form as a resource
    // request on the next navigation.
    private async Task SignInAsync(string username, string password)
    {
        try
        {
            // Dispose may run while initialization is awaited, and Web must not be touched after
            // that.
            if (!await InitializeAsync() || _closed)
            {
                return;
            }
            CoreWebView2 core = Web.CoreWebView2;
            // Form encoding escapes the credentials, so "a b&c" is sent as "a+b%26c".
            byte[] body = await new FormUrlEncodedContent([
                new KeyValuePair<string, string>("username", username),
                new KeyValuePair<string, string>("password", password),
            ]).ReadAsByteArrayAsync();
            // Without this header the server would not read the body as form fields.
            CoreWebView2WebResourceRequest request = core.Environment.CreateWebResourceRequest(
                _signIn.AbsoluteUri, "POST", new MemoryStream(body), "Content-Type: application/x-www-form-urlencoded");
            core.NavigateWithWebResourceRequest(request);
        }
        catch (Exception e)
        {
            Log.Warn("Couldn't sign in to the filtering panel", e);
        }
    }

    // Private profile, host objects and DevTools off, a navigation guard,
    // and links out go to the browser.
    private async Task<bool> InitializeAsync()
    {
        try
        {
            CoreWebView2Environment environment = await WebViews.EnvironmentAsync();
            var options = environment.CreateCoreWebView2ControllerOptions();
            // In private mode the session's cookies and storage are not kept after it ends.
            options.IsInPrivateModeEnabled = true;
            await Web.EnsureCoreWebView2Async(environment, options);
        }
        catch (Exception e)
        {
            Log.Warn("Couldn't start WebView2 for the filtering panel", e);
            return false;
        }

        CoreWebView2 core = Web.CoreWebView2;
        core.ProcessFailed += (_, e) => Log.Error(
            $"The filtering panel's browser process failed: {e.ProcessFailedKind}, {e.Reason}, exit code {e.ExitCode}");

        CoreWebView2Settings settings = core.Settings;
        settings.AreDevToolsEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = true;
        settings.IsReputationCheckingRequired = false;

        Web.ZoomFactor = TextScale.Current;
        Web.DefaultBackgroundColor = WebViews.Background(Themes.Web());

        core.NavigationStarting += OnNavigationStarting;
        core.NewWindowRequested += (_, e) =>
        {
            // Marking it handled stops WebView2 from opening its own window. Script-opened windows
            // are dropped.
            e.Handled = true;
            if (e.IsUserInitiated)
            {
                OpenInBrowser(e.Uri);
            }
        };
        return true;
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // An address that cannot be parsed is refused rather than loaded.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? target))
        {
            e.Cancel = true;
            return;
        }
        // Checked before the host test, since the end address may be on the panel's own host and
        // would otherwise just load.
        if (FilteringRule.IsDone(_signIn, target))
        {
            e.Cancel = true;
            // Deferred so Done handlers, which may dispose the panel, run after this event
            // returns.
            Dispatcher.BeginInvoke(() => Done?.Invoke());
            return;
        }
        // Plain HTTP on the same host is cancelled too.
        if (target.Scheme == Uri.UriSchemeHttps
            && string.Equals(target.Host, _signIn.Host, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        e.Cancel = true;
        if (e.IsUserInitiated)
        {
            OpenInBrowser(e.Uri);
        }
    }

    private static void OpenInBrowser(string uri)
    {
        // Only http and https reach the shell, so other schemes are never launched.
        if (Uri.TryCreate(uri, UriKind.Absolute, out Uri? link)
            && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
        {
            Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
