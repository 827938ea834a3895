namespace BrivoTor.Mail.Core.Accounts;

/// <summary>The big consumer providers whose servers are known without asking anyone.</summary>
public static class KnownProviders
{
    /// <summary>
    /// Implicit TLS on 993 and 465, with no storage, webmail or filtering entries.
    /// </summary>
    public static readonly ProviderDefaults Gmail = new()
    {
        Name = "Gmail",
        EmailDomain = "gmail.com",
        Imap = new("imap.gmail.com", 993, TransportSecurity.SslOnConnect),
        Smtp = new("smtp.gmail.com", 465, TransportSecurity.SslOnConnect),
    };

    public static readonly ProviderDefaults Yahoo = new()
    {
        Name = "Yahoo Mail",
        EmailDomain = "yahoo.com",
        Imap = new("imap.mail.yahoo.com", 993, TransportSecurity.SslOnConnect),
        Smtp = new("smtp.mail.yahoo.com", 465, TransportSecurity.SslOnConnect),
    };

    /// <summary>The provider an address's own domain belongs to, if it is one of these.</summary>
    public static ProviderDefaults? ByAddressDomain(string domain) => domain.Trim().ToLowerInvariant() switch
    {
        "gmail.com" or "googlemail.com" => Gmail,
        "yahoo.com" or "ymail.com" or "rocketmail.com" => Yahoo,
        var d when d.StartsWith("yahoo.", StringComparison.Ordinal) => Yahoo,
        _ => null,
    };

    /// <summary>
    /// Matches either Google address domain and any of their subdomains.
    /// </summary>
    public static bool IsGmail(string host) => MailDomains.IsUnder(host, "gmail.com") || MailDomains.IsUnder(host, "googlemail.com");

    /// <summary>
    /// Only yahoo.com and its subdomains, unlike ByAddressDomain, which also takes every yahoo.*
    /// domain.
    /// </summary>
    public static bool IsYahoo(string host) => MailDomains.IsUnder(host, "yahoo.com");
}
