using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Sync;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;

namespace BrivoTor.Mail.Imap;

// Opening an authenticated connection to a server. Every protocol client opens the same way --
// ConnectAsync, then AuthenticateAsync -- and this is the one place that does it, including the
// security setting and the dispose-on-failure.
//
// IMAP and SMTP both derive from MailKit.MailService, so one helper serves them both.
internal static class MailConnection
{
    /// <summary>
    /// Owns the client on failure: any exception from connecting or signing in, cancellation
    /// included, disposes it before rethrowing. A caller only ever gets back a client that is
    /// connected and authenticated.
    /// </summary>
    public static async Task<T> ConnectAsync<T>(T client, ServerEndpoint server, string username,
                                                string password, CancellationToken ct) where T : MailService
    {
        try
        {
            // Any setting other than SslOnConnect means StartTls. There is no plain-text choice
            // here.
            var socketOptions = server.Security == TransportSecurity.SslOnConnect
                ? SecureSocketOptions.SslOnConnect
                : SecureSocketOptions.StartTls;

            // Set before ConnectAsync, because both SSL-on-connect and STARTTLS negotiate TLS
            // inside that call.
            client.ServerCertificateValidationCallback = Validation(server.Host);
            await client.ConnectAsync(server.Host, server.Port, socketOptions, ct);

            await client.AuthenticateAsync(username, password, ct);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// These two bits only say that revocation couldn't be checked. For example, a status of
    /// exactly these bits masks to 0 and is accepted, while adding NotTimeValid leaves a bit set
    /// and is rejected.
    /// </summary>
    private const X509ChainStatusFlags CouldNotCheckRevocation = X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation;

    // A local bridge reached on the loopback address is a program running on the user's own
    // machine, presenting a certificate of its own making, so its certificate is accepted.
    // Every other host is checked in full: only a chain whose sole problem is that revocation
    // could not be checked is accepted besides a fully valid one.
    public static RemoteCertificateValidationCallback Validation(string host) =>
        MailDomains.IsLoopback(host)
            ? (_, _, _, _) => true
            : (_, _, chain, errors) => AcceptsCertificate(errors, chain?.ChainStatus ?? []);


    // Pure rather than inlined, so it can be tested on its own. The revocation-status-unknown bits
    // are masked out, which is what makes "no CRL distribution point" and "OCSP responder
    // unreachable" acceptable; an empty chain status with chain errors is rejected.
    public static bool AcceptsCertificate(SslPolicyErrors errors, IReadOnlyCollection<X509ChainStatus> chainStatus) => errors switch
    {
        SslPolicyErrors.None => true,
        SslPolicyErrors.RemoteCertificateChainErrors => chainStatus.Count > 0
            && chainStatus.All(s => (s.Status & ~CouldNotCheckRevocation) == 0),
        _ => false,
    };

    /// <summary>
    /// A TLS handshake failure counts as unreachable too, so callers keep work locally rather than
    /// report it as a hard error.
    /// </summary>
    public static bool IsUnreachable(Exception ex) =>
        ex is SocketException or IOException or SslHandshakeException or TimeoutException;

    public static string Unreachable(ServerEndpoint server) =>
        $"You're offline: couldn't reach {server.Host}. Try again when you're connected.";

    // What a person is shown. The exception is kept too (Details) -- it is worth having and
    // worth not shoving in their face.
    //
    // `clock` is injectable only so a test can pin the answer to a date; production leaves it
    // unset and gets the PC's own clock, which is what the message is ABOUT.
    public static string Describe(Exception ex, ServerEndpoint server, DateTime? clock = null)
    {
        // Order matters. The loopback handshake case must come before the certificate cases, which
        // would blame a certificate that policy accepts. The clock case must come before the
        // untrusted case, because a not-yet-valid certificate is also non-null.
        switch (ex)
        {
            case AuthenticationException:
                if (KnownProviders.IsGmail(server.Host))
                    return "Gmail rejected the sign-in. Gmail needs an App Password, not your usual password (2-Step Verification must be on). Make one at https://myaccount.google.com/apppasswords";
                if (KnownProviders.IsYahoo(server.Host))
                    return "Yahoo rejected the sign-in. Yahoo needs an app password, not your usual password. Generate one under Account Security at https://login.yahoo.com/account/security";

                return "The username or password was rejected.";

            case SslHandshakeException when MailDomains.IsLoopback(server.Host):
                // The validation policy above accepts a local bridge's certificate, so a
                // failure on this host did not come from the certificate; the port and security
                // setting are what can be checked.
                return "Your provider's program on this PC answered, but a secure connection to it couldn't be made. Check that the port and security setting here match the program's own settings.";

            case SslHandshakeException ssl when StartsAfter(ssl.ServerCertificate, clock ?? DateTime.Now) is { } from:
                // A certificate whose start date is still ahead of this PC's clock: the clock is
                // what the user can fix.
                return WrongClock(server.Host, from, clock ?? DateTime.Now);

            case SslHandshakeException ssl when ssl.ServerCertificate is not null:
                return $"The security certificate of {server.Host} isn't trusted by this PC, so the app didn't sign in. Ask your provider.";

            case SslHandshakeException:
                return $"A secure connection to {server.Host} couldn't be established. Check the port and security setting.";

            case SocketException:
                if (MailDomains.IsLoopback(server.Host))
                    return "Your email provider's settings say to connect through a program running on this PC, and nothing is answering. Install and start the program your provider supplies (often called a bridge), then try again, or ask your provider.";
                return $"Couldn't reach {server.Host}:{server.Port}.";

            // An empty or null response text falls through to the exception's own message.
            case ImapCommandException { ResponseText: { Length: > 0 } text }:
                return "The server refused: " + text;

            default:
                return ex.Message;
        }
    }

    // The certificate's start of validity, if and only if the clock sits before it; null otherwise,
    // and null when no certificate was passed.
    public static DateTime? StartsAfter(X509Certificate certificate, DateTime now) =>
        certificate is null ? null : new X509Certificate2(certificate).NotBefore is (var from) && from > now
            ? from : null;

    public static string WrongClock(string host, DateTime from, DateTime now) =>
        $"The security certificate of {host} isn't valid until {from:d MMMM yyyy}, but this PC's clock says {now:d MMMM yyyy}. " + "Fix the date and time in Windows settings, then try again.";

    // What goes in the expander. Everything after the first lines is for the person who comes
    // back with a screenshot: the whole chain of exceptions, outermost first.
    public static string Details(Exception ex, ServerEndpoint server, DateTimeOffset at)
    {
        var lines = new List<string>
        {
            $"Server: {server.Host}:{server.Port}, {(server.Security == TransportSecurity.SslOnConnect ? "SSL/TLS" : "STARTTLS")}",
            $"At: {at.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
        };

        // Outermost first, and only the first line is unprefixed. A MailException wrapping a
        // SocketException gives two lines, the second starting "  Caused by: ".
        for (Exception? e = ex; e is not null; e = e.InnerException)
            lines.Add((e == ex ? "" : "  Caused by: ") + e.GetType().FullName + ": " + e.Message.Trim());

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Both parts use the real clock.
    /// </summary>
    public static AccountProblem Problem(Exception ex, ServerEndpoint server) =>
        new(Describe(ex, server), Details(ex, server, DateTimeOffset.Now));
}
