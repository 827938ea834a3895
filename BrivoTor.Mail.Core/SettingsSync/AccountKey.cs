using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.Core.SettingsSync;

/// <summary>
/// The stable identity synced settings are stored under for an account.
///
/// <para>
/// <c>&lt;domain&gt;/&lt;login&gt;</c>, both lowercase. When the provider's
/// domain is known and the IMAP host is under it, that domain is used;
/// otherwise the host's base domain. A login ending in <c>@domain</c> is
/// stored without that suffix.
/// </para>
/// </summary>
public static class AccountKey
{
    public static string Of(Account account, string? providerDomain) =>
        Of(account.Imap.Host, account.Username, providerDomain);

    public static string Of(string imapHost, string username, string? providerDomain)
    {
        // Trailing dot and case are dropped, so "Example.COM." and "example.com" give the same
        // key; a blank domain counts as unknown.
        var domain = providerDomain?.Trim().TrimEnd('.').ToLowerInvariant();
        var baseDomain = domain is { Length: > 0 } d && MailDomains.IsUnder(imapHost, d)
            ? d
            : MailDomains.BaseDomain(imapHost);

        var login = username.Trim().ToLowerInvariant();
        var suffix = "@" + baseDomain;
        if (login.EndsWith(suffix, StringComparison.Ordinal))
        {
            login = login[..^suffix.Length];
        }

        return baseDomain + "/" + login;
    }

    /// <summary>
    /// A key contains a slash; a plain account id doesn't.
    /// </summary>
    public static bool IsKey(string accountIdOrKey) => accountIdOrKey.Contains('/');
}

/// <summary>
/// Builds the id↔key mapping once, in both directions.
/// </summary>
public sealed class AccountKeyMap
{
    private readonly Dictionary<string, string> _keyOf = [];
    private readonly Dictionary<string, string> _idOf = [];

    public AccountKeyMap(IEnumerable<Account> accounts, string? providerDomain)
    {
        // First wins, in presentation order, when two accounts map to one key.
        foreach (var account in accounts.OrderBy(a => a.SortOrder))
        {
            var key = AccountKey.Of(account, providerDomain);
            // A later account with the same key gets no entry in either map, so KeyOf returns null
            // for it.
            if (_idOf.TryAdd(key, account.Id))
            {
                _keyOf[account.Id] = key;
            }
        }
    }

    public string? KeyOf(string accountId) => _keyOf.GetValueOrDefault(accountId);

    /// <summary>Null for a key that isn't one of these accounts.</summary>
    public string? IdOf(string key) => _idOf.GetValueOrDefault(key);
}

/// <summary>
/// Which account's mailbox keeps the synced settings.
/// </summary>
public static class SyncAccountRule
{
    /// <summary>
    /// Null when <paramref name="typed"/> names an account of the provider's
    /// domain, otherwise the message to show instead. A login without a domain
    /// is matched as if it had the provider's domain.
    /// </summary>
    public static string? Validate(
        IReadOnlyList<Account> accounts,
        string typed,
        string? providerDomain,
        out Account? match)
    {
        match = null;

        var domain = providerDomain?.Trim().TrimEnd('.').ToLowerInvariant();
        if (domain is not { Length: > 0 })
        {
            return "Sync isn't available in this copy of the app.";
        }

        var address = typed.Trim().ToLowerInvariant();
        if (address.Length == 0)
        {
            return "Enter the address of the mailbox that should keep your settings.";
        }

        // Exact match: an address at a subdomain of the provider's domain is rejected.
        if (MailDomains.DomainOf(address) != domain)
        {
            return $"That isn't an @{domain} address.";
        }

        // Accepts either the account's address or its login with the domain added; the first
        // matching account in list order wins.
        match = accounts.FirstOrDefault(a =>
            MailDomains.IsUnder(a.Imap.Host, domain)
            && (a.EmailAddress.Trim().ToLowerInvariant() == address
                || Login(a, domain) == address));

        return match is not null
            ? null
            : $"No account for {address} is set up here. Add it in Accounts first.";
    }

    /// <summary>
    /// A disabled sync has no sync account, even if AccountId is still set.
    /// </summary>
    public static bool IsSyncAccount(SyncSettings settings, string accountId) =>
        settings.Enabled && settings.AccountId == accountId;

    /// <summary>
    /// The account's login, lowercase, with the domain appended when it was
    /// written without one.
    /// </summary>
    private static string Login(Account account, string domain)
    {
        var login = account.Username.Trim().ToLowerInvariant();
        return login.Contains('@') ? login : login + "@" + domain;
    }
}
