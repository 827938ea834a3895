using BrivoTor.Mail.Core.Accounts;

namespace BrivoTor.Mail.Core.Contacts;

/// <summary>
/// A webmail contact export offered over https. <see cref="Source"/> names the
/// webmail it comes from.
/// </summary>
public sealed record WebmailSource(string Source, Uri Url)
{
    /// <summary>The display name for it — "Squirrelmail", "Roundcube".</summary>
    public string Label => ContactSources.Label(Source);
}

/// <summary>
/// Which webmail contact exports a provider's discovery allows, and which accounts
/// they may feed. Only https URLs are offered.
/// </summary>
public static class WebmailImportRule
{
    /// <summary>
    /// The accounts a provider's webmail imports may feed: those whose IMAP host is
    /// that provider's domain or one of its subdomains, in their sort order.
    /// </summary>
    public static IReadOnlyList<Account> EligibleAccounts(
        IReadOnlyList<Account> accounts, string? providerDomain)
    {
        // Trailing dot and case are dropped so " Example.COM. " and "example.com" match the same
        // hosts.
        var domain = providerDomain?.Trim().TrimEnd('.').ToLowerInvariant();
        // A null or blank domain yields no accounts rather than matching every account.
        if (domain is not { Length: > 0 })
        {
            return Array.Empty<Account>();
        }
        // OrderBy is stable, so accounts with equal SortOrder keep their input order.
        return accounts.Where(a => MailDomains.IsUnder(a.Imap.Host, domain)).OrderBy(a => a.SortOrder).ToList();
    }

    /// <summary>
    /// The webmail exports worth reading — Roundcube's and Squirrelmail's, each only
    /// when its URL is https.
    /// </summary>
    public static IReadOnlyList<WebmailSource> Offered(WebmailImports? webmail)
    {
        // Roundcube is always listed before Squirrelmail.
        var offered = new List<WebmailSource>();
        if (Https(webmail?.Roundcube) is { } roundcube)
        {
            offered.Add(new WebmailSource("roundcube", roundcube));
        }
        if (Https(webmail?.Squirrelmail) is { } squirrelmail)
        {
            offered.Add(new WebmailSource("squirrelmail", squirrelmail));
        }
        return offered;
    }

    /// <summary>
    /// The webmail entries left out for not being https — named, so the account
    /// dialog can say what was ignored.
    /// </summary>
    public static IReadOnlyList<string> Rejected(WebmailImports? webmail) =>
        new[] { webmail?.Squirrelmail, webmail?.Roundcube }
            .OfType<string>().Where(u => u.Trim().Length > 0 && Https(u) is null).ToList();

    private static Uri? Https(string? url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null;
}
