using System.Xml;
using System.Xml.Linq;

namespace BrivoTor.Mail.Core.Accounts;

/// <summary>
/// Mozilla autoconfig, the document Thunderbird has been fed for two decades.
///
/// Hermetic: a string comes in, a candidate comes out.
///
/// Validation is product behaviour, not wire conformance: a provider page that names a port
/// nobody can connect to is worse than no page, because discovery stops at it.
/// </summary>
public static class Autoconfig
{
    /// <summary>
    /// Counted in characters, not bytes: 262,144 of them. A longer document throws XmlException and
    /// parses to null.
    /// </summary>
    public const int MaxBytes = 256 * 1024;

    public static ServerCandidate? Parse(string xml, string email, DiscoverySource source)
    {
        XDocument doc;
        try
        {
            // A document with a DOCTYPE fails to load and gives null. With no resolver, nothing
            // outside the string is read.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxBytes
            };
            using var reader = XmlReader.Create(new StringReader(xml), settings);
            doc = XDocument.Load(reader);
        }
        catch (XmlException) { return null; }

        // Elements are matched by local name, so any namespace is accepted.
        if (doc.Root is not { Name.LocalName: "clientConfig" } config) return null;
        var provider = config.Elements().FirstOrDefault(e => e.Name.LocalName == "emailProvider");
        if (provider is null) return null;

        // Both blocks are required, and a page offering only one of them gives no candidate.
        var imap = Pick(Servers(provider, "incomingServer", "imap"));
        var smtp = Pick(Servers(provider, "outgoingServer", "smtp"));
        if (imap is null || smtp is null) return null;

        // Empty and whitespace are absent, not blank.
        var displayShortName = provider.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "displayShortName")?.Value.Trim();

        // OAuthOnly is true when either chosen block lacks a password method.
        return new ServerCandidate(
            imap.Value.Endpoint,
            smtp.Value.Endpoint,
            Username(imap.Value.Pattern, email),
            source,
            string.IsNullOrEmpty(displayShortName) ? null : displayShortName,
            OAuthOnly: !imap.Value.PasswordApplies || !smtp.Value.PasswordApplies)
        { UsernameIsStated = !string.IsNullOrEmpty(imap.Value.Pattern) };
    }

    /// <summary>
    /// The type attribute is compared ignoring case, so "IMAP" matches "imap".
    /// </summary>
    private static IEnumerable<XElement> Servers(XElement provider, string element, string type)
        => provider.Elements()
            .Where(e => e.Name.LocalName == element
                && string.Equals((string?)e.Attribute("type"), type, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The whole block is one choice, never a merge of fields across blocks: two servers
    /// advertising different security levels must not become one risk decision.
    /// The first block that lets us in with a password; otherwise the first OAuth2-only block.
    /// PasswordApplies is false when the chosen block only offers OAuth2.
    /// </summary>
    private static (ServerEndpoint Endpoint, string Pattern, bool PasswordApplies)? Pick(IEnumerable<XElement> servers)
    {
        (ServerEndpoint, string, bool)? oauthOnly = null;
        foreach (var server in servers)
        {
            var host = Text(server, "hostname");
            var security = Text(server, "socketType")?.ToUpperInvariant() switch
            {
                "SSL" => TransportSecurity.SslOnConnect,
                "STARTTLS" => TransportSecurity.StartTls,
                _ => (TransportSecurity?)null
            };
            // A block with no host, with a socketType other than SSL or STARTTLS (plain included),
            // or with a port outside 1–65535 is skipped.
            if (string.IsNullOrEmpty(host) || security is null
                || !int.TryParse(Text(server, "port"), out var port) || port is < 1 or > 65535)
                continue;

            var authentication = server.Elements()
                .Where(e => e.Name.LocalName == "authentication")
                .Select(e => e.Value.Trim())
                .ToList();
            var endpoint = new ServerEndpoint(host, port, security.Value);

            // A password method wins at once, even over an earlier OAuth2-only block.
            if (authentication.Any(m => m
                is "password-cleartext" or "password-encrypted" or "plain" or "secure"))
                return (endpoint, Text(server, "username")!, true);

            // Only the first OAuth2-only block is kept, matched on "OAuth2" exactly. A block with
            // neither kind of method is ignored.
            oauthOnly ??= authentication.Contains("OAuth2")
                ? (endpoint, Text(server, "username")!, false)
                : null;
        }
        return oauthOnly;
    }

    private static string? Text(XElement server, string name)
        => server.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();

    private static string Username(string? pattern, string email)
    {
        // With no username element, the login is the whole address.
        if (string.IsNullOrEmpty(pattern)) return email;
        return pattern
            .Replace("%EMAILADDRESS%", email, StringComparison.OrdinalIgnoreCase)
            .Replace("%EMAILLOCALPART%", MailDomains.LocalPartOf(email), StringComparison.OrdinalIgnoreCase)
            .Replace("%EMAILDOMAIN%", MailDomains.DomainOf(email) ?? "", StringComparison.OrdinalIgnoreCase);
    }
}
