using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>
/// One send-capable address: an account paired with an address that may
/// deliver as that account (its own address, or a configured alias /
/// send-as).
/// </summary>
public sealed record Sender(Account Account, EmailAddress Address)
{
    /// <summary>The address to send from.</summary>
    public string Display => Address.Display;

    /// <summary>Whether this is the account's own address (vs an alias).</summary>
    public bool IsOwn => string.Equals(Address.Address, Account.EmailAddress,
        StringComparison.OrdinalIgnoreCase);
}
