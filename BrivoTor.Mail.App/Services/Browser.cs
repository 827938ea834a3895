using System.Diagnostics;
using System.Windows;

namespace BrivoTor.Mail.App.Services;

public static class Browser
{
    /// <summary>Only http and https get this far — a message's HTML can plant a link with any scheme, and
    /// handing <c>file:</c> or <c>ms-settings:</c> to the shell is more useful to an attacker than the
    /// address bar is to the person reading it.</summary>
    public static void Open(string uri)
    {
        // Relative or unparsable strings and any other scheme are dropped without notice. The
        // shell gets the parsed AbsoluteUri, not the raw text.
        if (Uri.TryCreate(uri, UriKind.Absolute, out var target)
            && target.Scheme is "http" or "https")
            Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
    }
}
