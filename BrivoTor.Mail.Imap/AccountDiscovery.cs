using System.Net.Http;
using DnsClient;
using DnsClient.Protocol;
using BrivoTor.Mail.Core.Accounts;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// Finding an email address's mail servers with no help from the user, trying the sources in
/// best-first order. Each potentially-slow lookup is given up after a few seconds, so a broken
/// network or a broken provider only ever makes the app ask for the details to be typed in,
/// never makes the app hang.
/// </summary>
public sealed class AccountDiscovery : IAccountDiscovery
{
    /// <summary>How long any one fetch or probe may take.</summary>
    static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The whole of <see cref="LookUpAsync"/>, however many of the steps below are behind it.
    /// </summary>
    static readonly TimeSpan LookUpTimeout = TimeSpan.FromSeconds(20);

    /// <summary>One client shared by every lookup.</summary>
    static readonly HttpClient Http = CreateHttp();

    /// <summary>
    /// One resolver shared by every lookup, without a cache so each lookup sees current records.
    /// </summary>
    static readonly LookupClient Dns = new(new LookupClientOptions
    {
        Timeout = TimeSpan.FromSeconds(3), Retries = 1, UseCache = false
    });

    readonly ProviderDefaults? provider;

    public AccountDiscovery(ProviderDefaults? provider) => this.provider = provider;

    public async Task<DiscoveryResult> LookUpAsync(string email, IProgress<string> progress,
        CancellationToken ct)
    {
        email = email.Trim();
        string? domain = MailDomains.DomainOf(email);
        // A trimmed address without a domain returns Nothing before any network call.
        if (domain == null) return DiscoveryResult.Nothing;

        // The configured provider and then the fixed list are checked first, without any network;
        // the domain must match exactly.
        if (provider is { } mine && domain == mine.EmailDomain)
            return new DiscoveryResult(
                new ServerCandidate(mine.Imap, mine.Smtp, email, DiscoverySource.BuiltIn, mine.Name),
                null, null);

        if (KnownProviders.ByAddressDomain(domain) is { } known)
            return new DiscoveryResult(
                new ServerCandidate(known.Imap, known.Smtp, email, DiscoverySource.KnownAddress, known.Name),
                null, null);

        // Microsoft's own consumer addresses sit nowhere a lookup could find, so rather than
        // labour the whole list of lookups below only to give up, say so at once.
        if (MailDomains.IsMicrosoftAddress(domain))
            return new DiscoveryResult(null, MicrosoftConsumer, null);

        // The whole lookup is given up after LookUpTimeout.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Linked to the caller's token, so either the caller or the 20-second limit ends every
        // step below.
        timeout.CancelAfter(LookUpTimeout);
        var token = timeout.Token;
        try
        {
        // Sources run one after another; the first that gives an answer ends the lookup.
        progress.Report("Finding your mail server…");

        // A thunderbird.net answer names the domain's own servers without the domain's own
        // software having to put anything there at all.
        if (await FromIspdbAsync(domain, email, DiscoverySource.Provider, token) is { } answer)
            return answer;

        // Then the domain's own AutoConfig documents, at either of the two usual addresses.
        foreach (var url in new[]
                 {
                     "https://autoconfig." + domain + "/mail/config-v1.1.xml?emailaddress="
                         + Uri.EscapeDataString(email),
                     "https://" + domain + "/.well-known/autoconfig/mail/config-v1.1.xml"
                 })
            if (await FromAutoconfigAsync(url, email, DiscoverySource.Server, token) is { } fromServer)
                return fromServer;

        // Up first, where the details a domain publishes itself are: an organisation that has
        // gone to SRV records at all has usually done so for its mail, and without them its
        // mail is usually hosted with someone else entirely, which the MX lookup below finds.
        progress.Report("Looking up " + domain + "…");
        // All five lookups start together, so they take about as long as the slowest rather than
        // their sum; DNS errors come back as empty results.
        var imapSecure = SrvAsync("_imaps._tcp." + domain, token);
        var imap = SrvAsync("_imap._tcp." + domain, token);
        var submissionSecure = SrvAsync("_submissions._tcp." + domain, token);
        var submission = SrvAsync("_submission._tcp." + domain, token);
        var mx = MxAsync(domain, token);
        await Task.WhenAll(imapSecure, imap, submissionSecure, submission, mx);

        ServerCandidate? suggestion = null;
        // For each protocol the implicit-TLS record wins over the STARTTLS one.
        var imapServer = Endpoint(await imapSecure, TransportSecurity.SslOnConnect)
            ?? Endpoint(await imap, TransportSecurity.StartTls);
        var smtpServer = Endpoint(await submissionSecure, TransportSecurity.SslOnConnect)
            ?? Endpoint(await submission, TransportSecurity.StartTls);

        // Both rather than one, and taken as the answer only where both hosts are accepted as
        // targets for the domain; otherwise the pair is only offered as a suggestion.
        if (imapServer != null && smtpServer != null)
        {
            var found = new ServerCandidate(imapServer, smtpServer, email, DiscoverySource.ServiceRecords);
            if (MailDomains.AcceptsSrvTarget(imapServer.Host, domain)
                && MailDomains.AcceptsSrvTarget(smtpServer.Host, domain))
                return new DiscoveryResult(found, null, null);
            suggestion = found;
        }

        // The most preferred mail server says who hosts the domain's mail.
        var host = await mx;
        // Google and Yahoo hosting map to those providers' fixed servers; Microsoft hosting ends
        // the lookup with an explanation and no servers.
        if (host != null)
            switch (MailDomains.ClassifyMx(host))
            {
                case MailHost.Google:
                    return new DiscoveryResult(Hosted(KnownProviders.Gmail, email), null, null);
                case MailHost.Yahoo:
                    return new DiscoveryResult(Hosted(KnownProviders.Yahoo, email), null, null);
                case MailHost.Microsoft:
                    return new DiscoveryResult(null, MicrosoftHosted(domain), null);
            }

        // Otherwise the mail host's own domain may have a thunderbird.net entry of its own.
        if (host != null && MailDomains.BaseDomain(host) is var baseDomain && baseDomain != domain
            && await FromIspdbAsync(baseDomain, email, DiscoverySource.KnownProvider, token)
                is { } ofProvider)
            return ofProvider;

        // An SRV pair whose hosts were not accepted is still offered here as a suggestion.
        return new DiscoveryResult(null, null, suggestion);
        }
        // Running out of time looks, to the caller, exactly like finding nothing.
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the internal time limit is swallowed; a cancellation by the caller propagates.
            return DiscoveryResult.Nothing;
        }
    }

    /// <summary>
    /// Not bound by LookUpTimeout: every probe runs at once under its own StepTimeout, and a probe
    /// throws only when the caller cancels.
    /// </summary>
    public async Task<DiscoveryResult> GuessAsync(string email, IProgress<string> progress,
        CancellationToken ct)
    {
        email = email.Trim();
        string? domain = MailDomains.DomainOf(email);
        if (domain == null) return DiscoveryResult.Nothing;

        progress.Report("Trying the usual server names…");

        var imapGuesses = MailDomains.ImapGuesses(domain);
        var smtpGuesses = MailDomains.SmtpGuesses(domain);
        var imapProbes = imapGuesses.Select(
            server => ProbeAsync(new ImapClient(), server, ct)).ToList();
        var smtpProbes = smtpGuesses.Select(
            server => ProbeAsync(new SmtpClient(), server, ct)).ToList();
        await Task.WhenAll(imapProbes.Concat(smtpProbes));

        // The first answering guess in list order wins, not the first to answer, so the result
        // does not depend on timing.
        var imap = FirstAnswered(imapGuesses, imapProbes);
        var smtp = FirstAnswered(smtpGuesses, smtpProbes);
        if (imap != null && smtp != null)
            return new DiscoveryResult(
                new ServerCandidate(imap, smtp, email, DiscoverySource.Guessed), null, null);

        if (imap == null && smtp == null) return DiscoveryResult.Nothing;
        // With one side answering, the other is assumed on the same host at the implicit-TLS
        // ports, 993 for IMAP or 465 for submission, and offered only as a suggestion.
        var answering = imap ?? smtp!;
        return new DiscoveryResult(null, null, new ServerCandidate(
            imap ?? new ServerEndpoint(answering.Host, 993, TransportSecurity.SslOnConnect),
            smtp ?? new ServerEndpoint(answering.Host, 465, TransportSecurity.SslOnConnect),
            email, DiscoverySource.Guessed));
    }

    /// One discovery's answer, found on a domain's thunderbird.net entry.
    static Task<DiscoveryResult?> FromIspdbAsync(string domain, string email,
        DiscoverySource source, CancellationToken ct)
        => FromAutoconfigAsync(
            "https://autoconfig.thunderbird.net/v1.1/" + Uri.EscapeDataString(domain),
            email, source, ct);

    /// One AutoConfig document, wherever it was fetched from in the end.
    static async Task<DiscoveryResult?> FromAutoconfigAsync(string url, string email,
        DiscoverySource source, CancellationToken ct)
    {
        // A failed fetch and a document the parser rejects both give null, so the caller moves on
        // to the next source.
        if (await FetchAsync(url, ct) is not { } xml
            || Autoconfig.Parse(xml, email, source) is not { } answer)
            return null;
        return new DiscoveryResult(answer, null, null);
    }

    /// A URL's document as text, or <c>null</c> if it did not answer, answered with an error,
    /// or sent more than <see cref="MaxDocumentSize"/> bytes.
    static async Task<string?> FetchAsync(string url, CancellationToken ct)
    {
        using var step = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each fetch gets its own limit on top of the caller's token.
        step.CancelAfter(StepTimeout);
        try
        {
            using var response = await Http.GetAsync(url,
                HttpCompletionOption.ResponseHeadersRead, step.Token);
            if (!response.IsSuccessStatusCode) return null;

            using var stream = await response.Content.ReadAsStreamAsync(step.Token);
            // Read at most one byte past the limit, so an oversized document is recognised and
            // dropped without being held in memory whole.
            var buffer = new byte[MaxDocumentSize + 1];
            var read = 0;
            // A read may return fewer bytes than asked, so reading continues until the buffer is
            // full or the stream ends.
            while (read < buffer.Length)
            {
                var chunk = await stream.ReadAsync(buffer.AsMemory(read), step.Token);
                if (chunk == 0) break;
                read += chunk;
            }
            // With the limit at 262,144 bytes, a document of exactly that size is kept; 262,145
            // read means it was larger, and it is dropped.
            return read > MaxDocumentSize ? null : System.Text.Encoding.UTF8.GetString(buffer, 0, read);
        }
        catch (Exception error) when (error is HttpRequestException or IOException
            || error is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // A step timeout counts as no answer; the caller's own cancellation propagates.
            return null;
        }
    }

    /// Longer than any honest settings document comes close to.
    const int MaxDocumentSize = 256 * 1024;

    /// One service's SRV record: a lowest priority wins, then a greater weight. A single record
    /// of dot alone is how a domain says it offers none of that service at all.
    static async Task<(string Host, int Port)?> SrvAsync(string name, CancellationToken ct)
    {
        var records = await QueryAsync(name, QueryType.SRV, ct);
        // Priority 10 beats 20 whatever the weights; among equal priorities the greatest weight is
        // taken.
        if (records.OfType<SrvRecord>().OrderBy(r => r.Priority).ThenByDescending(r => r.Weight)
            .FirstOrDefault() is not { Target: var target } record || target.Value is "." or "")
            return null;
        // The trailing root dot is dropped: "imap.example.org." becomes "imap.example.org".
        return (target.Value.TrimEnd('.'), record.Port);
    }

    /// The domain's most preferred mail server, or <c>null</c> if it has none.
    static async Task<string?> MxAsync(string domain, CancellationToken ct)
    {
        var records = await QueryAsync(domain, QueryType.MX, ct);
        // The lowest preference value wins; a null MX of "." means the domain takes no mail.
        if (records.OfType<MxRecord>().OrderBy(r => r.Preference).FirstOrDefault()
            is not { Exchange: var host } record || host.Value is "." or "")
            return null;
        return host.Value.TrimEnd('.');
    }

    /// A record type's records, or none at all: a name that does not exist, one with none of
    /// that type, failing all, or timing out are the same "not answered".
    static async Task<IReadOnlyList<DnsResourceRecord>> QueryAsync(string name, QueryType type,
        CancellationToken ct)
    {
        try
        {
            var response = await Dns.QueryAsync(name, type, QueryClass.IN, ct);
            // An error response code such as NXDOMAIN yields no records rather than an exception.
            return response.HasError ? [] : response.Answers;
        }
        // A timeout counts as no answer; the caller's own cancellation does not.
        catch (Exception error) when (error is DnsResponseException
            || error is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return [];
        }
    }

    static ServerEndpoint? Endpoint((string Host, int Port)? srv, TransportSecurity security)
        => srv is var (host, port) ? new ServerEndpoint(host, port, security) : null;

    static ServerCandidate Hosted(ProviderDefaults servers, string email)
        => new(servers.Imap, servers.Smtp, email, DiscoverySource.KnownProvider, servers.Name);

    /// <summary>
    /// Whether a mail server answers at all: connect, then disconnect politely, all within
    /// <see cref="StepTimeout"/>. The client is disposed either way.
    /// </summary>
    static async Task<bool> ProbeAsync(MailService client, ServerEndpoint server,
        CancellationToken ct)
    {
        using var _ = client;
        using var step = CancellationTokenSource.CreateLinkedTokenSource(ct);
        step.CancelAfter(StepTimeout);
        try
        {
            var secure = server.Security == TransportSecurity.SslOnConnect
                ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
            // Each probed host's certificate is judged against that host's own name.
            client.ServerCertificateValidationCallback = MailConnection.Validation(server.Host);
            await client.ConnectAsync(server.Host, server.Port, secure, step.Token);
            // Disconnecting with QUIT must also finish within the step for the probe to count.
            await client.DisconnectAsync(quit: true, step.Token);
            return true;
        }
        catch (Exception error) when (error is not OperationCanceledException
            || !ct.IsCancellationRequested)
        {
            // Refused, timed out, no TLS, unresolvable or not a mail server at all: one guess
            // that answers is all anyone is after.
            return false;
        }
    }

    /// <summary>
    /// probes must line up index for index with guesses and be complete already; Result is read
    /// only after WhenAll.
    /// </summary>
    static ServerEndpoint? FirstAnswered(IReadOnlyList<ServerEndpoint> guesses,
        IReadOnlyList<Task<bool>> probes)
        => guesses.Where((_, i) => probes[i].Result).FirstOrDefault();

    /// Why a domain whose mail is hosted by Microsoft 365 cannot be set up here.
    static string MicrosoftHosted(string domain) =>
        "Mail for " + domain + " is hosted by Microsoft 365, which only lets mail programs "
        + "sign in through Microsoft's own sign-in page. This app doesn't support that yet. "
            + "Try another email address, or ask your provider.";

    /// <summary>
    /// Outlook.com, Hotmail and Live, where the lookups are worth skipping: an account whose mail
    /// lives with Microsoft publishes servers that let no one in but Microsoft's own apps.
    /// </summary>
    const string MicrosoftConsumer =
        "Outlook.com, Hotmail and Live addresses can't be used here yet: Microsoft only lets "
        + "mail programs sign in through its own sign-in page, which this app doesn't support. "
        + "Try another email address.";

    static HttpClient CreateHttp()
    {
        // Redirects are followed, but no more than three, and no request outlives StepTimeout.
        var handler = new SocketsHttpHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 3 };
        var http = new HttpClient(handler) { Timeout = StepTimeout };
        // The user agent carries the assembly's three-part version, or "0" when it has none.
        var version = typeof(AccountDiscovery).Assembly.GetName().Version?.ToString(3) ?? "0";
        http.DefaultRequestHeaders.UserAgent.Add(
            new System.Net.Http.Headers.ProductInfoHeaderValue("BrivoTorMail", version));
        http.DefaultRequestHeaders.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/xml"));
        return http;
    }
}
