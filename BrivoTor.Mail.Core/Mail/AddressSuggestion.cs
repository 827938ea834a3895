namespace BrivoTor.Mail.Core.Mail;

/// <summary>
/// One line of the address completion list: a name and address this machine already knows,
/// and whether the list may forget it at the user's request. That last flag is what tells a
/// remembered correspondent apart from a contact: only the former can be removed from the
/// suggestions.
/// </summary>
public sealed record AddressSuggestion(string Name, string Address, bool CanForget = true)
{
    /// <summary>
    /// Only the name and address carry over; the CanForget flag is not part of the result.
    /// </summary>
    public EmailAddress ToEmailAddress()
        => new(Name, Address);
}
