/*
 * Checks sign-ins with AccountVerifier against the local servers described by TestServers, and
 * finds servers with AccountDiscovery without any network lookup. A null result from VerifyAsync
 * means both servers accepted the sign-in. Any other result is a problem whose Message names the
 * server that failed and whose PasswordRejected flag tells a wrong password apart from a server
 * that could not be reached.
 */
using System.Net;
using System.Net.Sockets;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Imap;

namespace BrivoTor.Mail.Tests;

/// <summary>Checking a sign-in against the local servers, and finding servers without the internet.</summary>
public class AccountCheckTests
{
    [Fact]
    public async Task A_right_password_passes_and_a_wrong_one_is_rejected()
    {
        var verifier = new AccountVerifier();
        // All three checks use the same account and password. Only the IMAP password passed in, or
        // the separate SMTP one, differs.
        var account = TestServers.Account("conf2", startTls: true);
        var password = TestServers.Password("conf2");

        // One after another they would wait out each server's delay after a failed sign-in.
        var checks = await Task.WhenAll(
            verifier.VerifyAsync(account, password, CancellationToken.None),
            verifier.VerifyAsync(account, "wrong", CancellationToken.None),
            verifier.VerifyAsync(account, password, CancellationToken.None, smtpPassword: "wrong"));

        Assert.Null(checks[0]);
        // The prefix of the Message tells which side refused, so a wrong IMAP password and a wrong
        // SMTP password can be told apart.
        Assert.True(checks[1]!.PasswordRejected);
        Assert.StartsWith("Incoming (IMAP)", checks[1]!.Message);
        Assert.True(checks[2]!.PasswordRejected);
        Assert.StartsWith("Outgoing (SMTP)", checks[2]!.Message);
    }

    [Fact]
    public async Task A_port_where_nothing_answers_is_not_a_rejected_password()
    {
        // The with copy keeps the conf2 credentials but points IMAP at a port where nothing
        // listens. A refused connection there must not count as a wrong password.
        var account = TestServers.Account("conf2") with { Imap = new(TestServers.Host, ClosedPort(), TransportSecurity.SslOnConnect) };

        var problem = await new AccountVerifier().VerifyAsync(account, TestServers.Password("conf2"), CancellationToken.None);

        Assert.False(problem!.PasswordRejected);
        Assert.Contains("nothing is answering", problem.Message);
    }

    /// <summary>A local port that was free a moment ago, so a connection to it is refused.</summary>
    internal static int ClosedPort()
    {
        // Port 0 makes the operating system pick a free port. Stopping the listener frees it
        // again, so a connection made soon afterwards is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task Addresses_known_without_a_lookup_are_answered_at_once()
    {
        var own = new ProviderDefaults
        {
            Name = "Brivo", EmailDomain = "brivotor.test",
            Imap = new("imap.brivotor.test", 993, TransportSecurity.SslOnConnect),
            Smtp = new("smtp.brivotor.test", 587, TransportSecurity.StartTls),
        };
        var discovery = new AccountDiscovery(own);
        var progress = new Progress<string>();

        // The spaces around the address are trimmed for the username. The servers come from the
        // ProviderDefaults given to AccountDiscovery.
        var builtIn = (await discovery.LookUpAsync(" me@brivotor.test ", progress, default)).Found!;
        Assert.Equal((own.Imap, own.Smtp, "me@brivotor.test", DiscoverySource.BuiltIn),
            (builtIn.Imap, builtIn.Smtp, builtIn.Username, builtIn.Source));

        var gmail = (await discovery.LookUpAsync("me@googlemail.com", progress, default)).Found!;
        Assert.Equal((KnownProviders.Gmail.Imap, DiscoverySource.KnownAddress), (gmail.Imap, gmail.Source));

        // For this address the lookup returns a Problem instead of servers.
        var outlook = await discovery.LookUpAsync("me@hotmail.co.uk", progress, default);
        Assert.Null(outlook.Found);
        Assert.NotNull(outlook.Problem);

        // Text with no domain gives the shared DiscoveryResult.Nothing instance, checked by
        // reference, from both the lookup and the guess.
        Assert.Same(DiscoveryResult.Nothing, await discovery.LookUpAsync("no domain", progress, default));
        Assert.Same(DiscoveryResult.Nothing, await discovery.GuessAsync("no domain", progress, default));
    }
}
