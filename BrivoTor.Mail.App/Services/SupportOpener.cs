using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Takes "Get help" to a new message: Support addressed, the recent log already attached, and the
/// account that will send it. The menu, the button under the search box, and Settings all go
/// through this rather than naming an address or an account themselves.
/// </summary>
public sealed class SupportOpener(Composer composer, IAccountStore accounts, Provider provider)
{
    /// <summary>Three days of log: the error that needs showing is rarely the last event in the file.</summary>
    public const int LogDays = 3;

    /// <summary>Whose mail goes: the account the support rule picks for this build.</summary>
    public Account? Account => SupportRule.AccountFor(accounts.GetAll(), provider.Defaults?.EmailDomain);

    /// <summary>Nothing sends until an account exists, so the offer waits for one.</summary>
    public bool CanOpen => accounts.GetAll().Count > 0;

    public void Open()
    {
        var log = Log.Recent(LogDays);
        // An empty log adds no attachment at all rather than an empty file.
        var attachments = log.Length > 0
            ? (IReadOnlyList<ComposeAttachment>)[new ComposeAttachment($"{Branding.ProductName} log.txt", System.Text.Encoding.UTF8.GetBytes(log))]
            : [];

        var subject = "Help with " + Branding.ProductName + " " + Branding.Version;
        // The "; " after the address means any recipient added next goes after a separator.
        composer.New(Account?.Id, Branding.SupportEmail + "; ", "", "", subject, "", attachments);
    }
}
