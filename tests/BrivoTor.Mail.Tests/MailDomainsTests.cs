/*
 * Checks the static host and address helpers of MailDomains: loopback detection, domain
 * containment, base-domain extraction, splitting addresses and accepting service-record targets.
 * Each test calls the helpers directly with literal inputs, so the tests share no state and can
 * run in any order.
 */
using BrivoTor.Mail.Core.Accounts;

namespace BrivoTor.Mail.Tests;

public class MailDomainsTests
{
    [Theory]
    [InlineData("localhost", true)]
    [InlineData("127.0.0.1", true)]
    [InlineData("127.8.9.10", true)]
    [InlineData("::1", true)]
    [InlineData("[::1]", true)]
    [InlineData("128.0.0.1", false)]
    [InlineData("mail.example.com", false)]
    public void Only_this_machine_counts_as_loopback(string host, bool loopback) =>
        Assert.Equal(loopback, MailDomains.IsLoopback(host));

    [Fact]
    public void A_host_is_under_its_own_domain_but_not_a_lookalike()
    {
        // Mixed case and a trailing root dot still count as under example.com.
        Assert.True(MailDomains.IsUnder("imap.Example.com.", "example.com"));
        Assert.True(MailDomains.IsUnder("example.com", "example.com"));
        // notexample.com ends with the same characters but not at a label boundary, so a plain
        // suffix match would not be enough here.
        Assert.False(MailDomains.IsUnder("notexample.com", "example.com"));
    }

    /// <summary>
    /// The co.uk case shows the base domain is not simply the last two labels when the public
    /// suffix has two parts.
    /// </summary>
    [Theory]
    [InlineData("mail.example.com", "example.com")]
    [InlineData("imap.example.co.uk", "example.co.uk")]
    [InlineData("example.com", "example.com")]
    public void Base_domain_is_the_registrable_part(string host, string expected) =>
        Assert.Equal(expected, MailDomains.BaseDomain(host));

    [Fact]
    public void Addresses_split_into_domain_and_local_part()
    {
        Assert.Equal("example.com", MailDomains.DomainOf("Sam@Example.COM"));
        Assert.Null(MailDomains.DomainOf("no-at-sign"));
        Assert.Equal("sam", MailDomains.LocalPartOf("sam@example.com"));
    }

    [Fact]
    public void Service_records_are_trusted_only_within_the_domain()
    {
        Assert.True(MailDomains.AcceptsSrvTarget("imap.example.com", "example.com"));
        // A service-record target outside the account's domain is refused, so the server found
        // this way must lie under that domain.
        Assert.False(MailDomains.AcceptsSrvTarget("imap.attacker.net", "example.com"));
    }
}
