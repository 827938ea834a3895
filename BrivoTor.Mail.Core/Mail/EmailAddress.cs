namespace BrivoTor.Mail.Core.Mail;

/// <summary>
/// One address as it appears in a header — a display name and the mailbox
/// it names. Address is the identity; Name is decoration attached by the
/// sender and may be empty.
/// </summary>
public sealed record EmailAddress(string Name, string Address)
{
    /// <summary>
    /// <c>"Name &lt;address&gt;"</c> when a name exists, otherwise the bare
    /// address.
    /// </summary>
    public string Display
        => string.IsNullOrWhiteSpace(Name) ? Address : $"{Name} <{Address}>";
}
