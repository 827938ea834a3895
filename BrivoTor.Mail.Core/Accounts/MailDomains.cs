using System.Net;

namespace BrivoTor.Mail.Core.Accounts;

/// <summary>
/// What an address or a host name says about where its mail lives. Domains are compared
/// lowercase, without a trailing dot.
/// </summary>
public static class MailDomains
{
    // Second-level labels under which a country code's registrable domain takes three labels.
    private static readonly HashSet<string> SecondLevels = ["co", "com", "net", "org", "ac", "gov", "edu", "ne", "or"];

    /// <summary>
    /// First labels of Microsoft consumer domains, for IsMicrosoftAddress.
    /// </summary>
    private static readonly HashSet<string> MicrosoftNames = ["outlook", "hotmail", "live", "msn", "passport", "windowslive"];

    /// <summary>The domain of an address, lowercase; null when it has none.</summary>
    public static string? DomainOf(string? email)
    {
        // Uses the last @, so an @ inside the local part does not move the domain. A null address
        // gives -1.
        var at = email?.LastIndexOf('@') ?? -1;
        if (at < 0) return null;
        var domain = Normal(email![(at + 1)..]);
        // A blank domain, or one holding a space, counts as none.
        return domain.Length > 0 && !domain.Contains(' ') ? domain : null;
    }

    /// <summary>What stands before the domain; the whole text when there is no @.</summary>
    public static string LocalPartOf(string email)
    {
        var at = email.LastIndexOf('@');
        return (at < 0 ? email : email[..at]).Trim();
    }

    /// <summary>True when the host is the domain or one of its subdomains.</summary>
    public static bool IsUnder(string host, string domain)
    {
        host = Normal(host);
        domain = Normal(domain);
        // The added dot stops lookalikes: notexample.com is not under example.com. An empty domain
        // matches nothing.
        return domain.Length > 0 && (host == domain || host.EndsWith("." + domain, StringComparison.Ordinal));
    }

    /// <summary>The registrable part of a host: mail.example.com → example.com, imap.example.co.uk → example.co.uk.</summary>
    public static string BaseDomain(string host)
    {
        host = Normal(host);
        // An IP address is returned whole instead of being cut into labels.
        if (IPAddress.TryParse(host, out _)) return host;
        var labels = host.Split('.');
        if (labels.Length <= 2) return host;
        // imap.example.co.uk has two letters in "uk" and "co" before it, so three labels are kept.
        // mail.example.com keeps two.
        var take = labels[^1].Length == 2 && SecondLevels.Contains(labels[^2]) ? 3 : 2;
        return string.Join('.', labels[^Math.Min(take, labels.Length)..]);
    }

    /// <summary>
    /// Whether a service record's target may be trusted for the domain (RFC 6186 §6): it must
    /// sit within the domain's own registrable domain.
    /// </summary>
    public static bool AcceptsSrvTarget(string host, string domain) => IsUnder(host, BaseDomain(domain));

    /// <summary>Which big host an MX name belongs to, or null for anyone else.</summary>
    public static MailHost? ClassifyMx(string host) =>
        IsUnder(host, "google.com") || IsUnder(host, "googlemail.com") ? MailHost.Google
        : IsUnder(host, "yahoodns.net") || IsUnder(host, "yahoo.com") ? MailHost.Yahoo
        : IsUnder(host, "outlook.com") || IsUnder(host, "hotmail.com") ? MailHost.Microsoft
        : null;

    /// <summary>The usual names of a domain's IMAP server, best first.</summary>
    public static IReadOnlyList<ServerEndpoint> ImapGuesses(string domain) =>
    [
        new("imap." + Normal(domain), 993, TransportSecurity.SslOnConnect),
        new("mail." + Normal(domain), 993, TransportSecurity.SslOnConnect),
        new("imap." + Normal(domain), 143, TransportSecurity.StartTls),
        new("mail." + Normal(domain), 143, TransportSecurity.StartTls),
    ];

    /// <summary>The usual names of a domain's submission server, best first.</summary>
    public static IReadOnlyList<ServerEndpoint> SmtpGuesses(string domain) =>
    [
        new("smtp." + Normal(domain), 465, TransportSecurity.SslOnConnect),
        new("mail." + Normal(domain), 465, TransportSecurity.SslOnConnect),
        new("smtp." + Normal(domain), 587, TransportSecurity.StartTls),
        new("mail." + Normal(domain), 587, TransportSecurity.StartTls),
    ];

    /// <summary>Microsoft's own consumer addresses: outlook.com, hotmail.co.uk, live.fr and the like.</summary>
    public static bool IsMicrosoftAddress(string domain)
    {
        // Matches live.com and hotmail.co.uk, but not msn.example.com, whose middle label is not a
        // second level.
        var labels = Normal(domain).Split('.');
        return labels.Length is 2 or 3 && MicrosoftNames.Contains(labels[0])
            && (labels.Length == 2 || SecondLevels.Contains(labels[1]));
    }

    /// <summary>This machine: localhost, 127.0.0.0/8 or ::1.</summary>
    public static bool IsLoopback(string host)
    {
        // Brackets are stripped so "[::1]" parses as IPv6.
        host = Normal(host).Trim('[', ']');
        return host == "localhost" || (IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address));
    }

    /// <summary>
    /// Drops the trailing dot of a fully qualified name, so "Example.com." equals "example.com".
    /// </summary>
    private static string Normal(string text) => text.Trim().TrimEnd('.').ToLowerInvariant();
}
