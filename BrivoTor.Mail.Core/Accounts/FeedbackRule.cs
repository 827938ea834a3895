namespace BrivoTor.Mail.Core.Accounts;

/// <summary>
/// Which account a feedback link should carry: the one the support rule picks for the
/// provider, otherwise the first account.
/// </summary>
public static class FeedbackRule
{
    /// <summary>
    /// Falls back to the first account, or null for an empty list.
    /// </summary>
    public static Account? AccountFor(IReadOnlyList<Account> accounts, string? providerDomain)
        => SupportRule.AccountFor(accounts, providerDomain) ?? accounts.FirstOrDefault();
}
