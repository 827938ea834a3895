namespace BrivoTor.Mail.Core.Accounts;

/// <summary>Which account writes to the provider's support: the first one at the provider's own domain.</summary>
public static class SupportRule
{
    public static Account? AccountFor(IReadOnlyList<Account> accounts, string? providerDomain)
    {
        // Normalised like DomainOf's output, lowercase with no trailing dot, so the two compare
        // equal.
        var domain = providerDomain?.Trim().TrimEnd('.').ToLowerInvariant();
        if (domain is not { Length: > 0 }) return null;
        // The lowest SortOrder wins. OrderBy is stable, so accounts with the same SortOrder keep
        // their list order.
        return accounts.OrderBy(a => a.SortOrder)
            .FirstOrDefault(a => MailDomains.DomainOf(a.EmailAddress) == domain);
    }
}
