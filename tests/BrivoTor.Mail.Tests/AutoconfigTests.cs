/*
 * Feeds Autoconfig.Parse client-config XML built by the Server and Config helpers. The tests check
 * which incoming block becomes the candidate, how username placeholders are filled in, and when a
 * page gives no candidate at all.
 */
using BrivoTor.Mail.Core.Accounts;

namespace BrivoTor.Mail.Tests;

public class AutoconfigTests
{
    /// <summary>
    /// Writes one server block. A null user leaves out the username element, so Parse falls back to
    /// its own default.
    /// </summary>
    private static string Server(string kind, string type, string host, string port, string socket, string auth, string? user) =>
        $"<{kind} type=\"{type}\"><hostname>{host}</hostname><port>{port}</port><socketType>{socket}</socketType>"
        + $"<authentication>{auth}</authentication>{(user is null ? "" : $"<username>{user}</username>")}</{kind}>";

    /// <summary>
    /// Wraps the blocks in a clientConfig root whose display short name is blank, which the first
    /// test shows comes back as a null ProviderName.
    /// </summary>
    private static string Config(params string[] servers) =>
        "<?xml version=\"1.0\"?><clientConfig version=\"1.1\"><emailProvider id=\"x.com\"><displayShortName> </displayShortName>"
        + string.Concat(servers) + "</emailProvider></clientConfig>";

    /// <summary>
    /// One SMTP block on port 587 with STARTTLS, shared by the tests, whose username is the
    /// full-address placeholder.
    /// </summary>
    private static readonly string Smtp = Server("outgoingServer", "smtp", "smtp.x.com", "587", "STARTTLS", "password-cleartext", "%EMAILADDRESS%");

    [Fact]
    public void The_first_whole_block_that_takes_a_password_is_picked_over_an_earlier_oauth_one()
    {
        var found = Autoconfig.Parse(Config(
            Server("incomingServer", "pop3", "pop.x.com", "995", "SSL", "password-cleartext", null),
            Server("incomingServer", "imap", "oauth.x.com", "993", "SSL", "OAuth2", null),
            Server("incomingServer", "IMAP", "bad.x.com", "0", "SSL", "password-cleartext", null),
            Server("incomingServer", "imap", "plain.x.com", "143", "plain", "password-cleartext", null),
            Server("incomingServer", "imap", "imap.x.com", "993", "ssl", "password-encrypted", "%EMAILLOCALPART%-%EMAILDOMAIN%"),
            Smtp), "Sam@X.com", DiscoverySource.Provider)!;

        Assert.Equal(new ServerEndpoint("imap.x.com", 993, TransportSecurity.SslOnConnect), found.Imap);
        Assert.Equal(new ServerEndpoint("smtp.x.com", 587, TransportSecurity.StartTls), found.Smtp);
        Assert.Equal(("Sam-x.com", false, true, (string?)null), (found.Username, found.OAuthOnly, found.UsernameIsStated, found.ProviderName));
    }

    [Fact]
    public void An_oauth_only_block_is_still_offered_but_marked_and_a_missing_username_means_the_address()
    {
        var found = Autoconfig.Parse(Config(
            Server("incomingServer", "imap", "imap.x.com", "993", "SSL", "OAuth2", null), Smtp), "sam@x.com", DiscoverySource.Server)!;

        // With only an OAuth2 block, it is still returned with OAuthOnly set. Since there is no
        // username element, the address is used and UsernameIsStated is false.
        Assert.Equal(("sam@x.com", true, false), (found.Username, found.OAuthOnly, found.UsernameIsStated));
    }

    /// <summary>
    /// A port out of range, a non-numeric port, an empty host and an unknown socket type each leave
    /// no usable incoming block.
    /// </summary>
    [Theory]
    [InlineData("imap.x.com", "70000", "SSL")]
    [InlineData("imap.x.com", "abc", "SSL")]
    [InlineData("", "993", "SSL")]
    [InlineData("imap.x.com", "993", "TLS")]
    public void No_usable_incoming_block_means_no_candidate(string host, string port, string socket) =>
        Assert.Null(Autoconfig.Parse(Config(Server("incomingServer", "imap", host, port, socket, "password-cleartext", null), Smtp),
            "sam@x.com", DiscoverySource.Provider));

    /// <summary>
    /// Plain HTML, truncated XML, and a clientConfig with no provider all give null rather than an
    /// exception.
    /// </summary>
    [Theory]
    [InlineData("<html><body>Not found</body></html>")]
    [InlineData("<clientConfig><emailProvider>")]
    [InlineData("<clientConfig version=\"1.1\"/>")]
    public void A_page_that_is_not_a_sound_client_config_gives_nothing(string xml) =>
        Assert.Null(Autoconfig.Parse(xml, "sam@x.com", DiscoverySource.Provider));

    /// <summary>
    /// Inserting a DOCTYPE with an internal entity makes Parse return null.
    /// </summary>
    [Fact]
    public void A_config_carrying_a_document_type_is_refused() =>
        Assert.Null(Autoconfig.Parse(Config(Server("incomingServer", "imap", "imap.x.com", "993", "SSL", "plain", null), Smtp)
            .Replace("<clientConfig", "<!DOCTYPE clientConfig [<!ENTITY e \"x\">]><clientConfig"), "sam@x.com", DiscoverySource.Provider));
}
