using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Sync;
using System.Windows;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// The technical details of a failure, in a window someone can select and
/// copy — for pasting into an email to support.
/// </summary>
public sealed class ConnectionDetails(Func<HeadersWindow> windows)
{
    private static string Text(IEnumerable<(string Name, AccountProblem Problem)> problems)
    {
        var details = problems.Select(p => string.Join(Environment.NewLine, p.Name, p.Problem.Message, "", p.Problem.Details));
        return $"{Branding.ProductName} {Branding.Version} on Windows {Environment.OSVersion.Version}{Environment.NewLine}{Environment.NewLine}" +
               string.Join(Environment.NewLine + Environment.NewLine, details);
    }

    public void Show(IEnumerable<(string Name, AccountProblem Problem)> problems) =>
        windows().Show("Connection details", "For support: Copy all, and paste it into an email to " + Branding.SupportEmail + ".", Text(problems));
}
