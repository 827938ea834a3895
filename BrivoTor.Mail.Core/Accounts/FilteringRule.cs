using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Core.Accounts;

/// <summary>
/// Which account signs into a webmail's built-in rule editor, and what counts as the sign-in
/// having worked. A host only ever belongs to the provider that owns it.
/// </summary>
public static class FilteringRule
{
    public static Account? AccountFor(MailFolder? folder, IReadOnlyList<Account> accounts, string? providerDomain, string? filteringUrl)
    {
        // A missing folder, or an editor URL that is relative or not HTTPS, yields no account.
        if (folder is null || SignInUrl(filteringUrl) is null) return null;

        // Case and a trailing dot are dropped before comparing, and blank input yields null.
        var provider = providerDomain?.Trim().TrimEnd('.').ToLowerInvariant();
        if (provider is not { Length: > 0 }) return null;

        // Only the folder's own account is checked, and no other account is tried in its place.
        var account = accounts.FirstOrDefault(a => a.Id == folder.AccountId);
        if (account is null) return null;

        // The account belongs to the provider only if its address, its mail host and, when the
        // username carries a domain, that domain all point at the provider.
        var belongs = MailDomains.DomainOf(account.EmailAddress) == provider
            && (MailDomains.IsUnder(account.Imap.Host, provider)
                && (MailDomains.DomainOf(account.Username) ?? provider) == provider);
        return belongs ? account : null;
    }

    /// <summary>Only absolute HTTPS URLs are accepted.</summary>
    public static Uri? SignInUrl(string? url)
        => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null;

    /// <summary>
    /// True when navigation lands back over HTTPS on the sign-in host and path with the
    /// query ?done=1.
    /// </summary>
    public static bool IsDone(Uri signIn, Uri navigated)
        => navigated.Scheme == Uri.UriSchemeHttps
            && string.Equals(navigated.Host, signIn.Host, StringComparison.OrdinalIgnoreCase)
            && navigated.AbsolutePath == signIn.AbsolutePath
            && navigated.Query == "?done=1";
}
