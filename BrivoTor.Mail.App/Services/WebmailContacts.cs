using System.Net;
using System.Net.Http.Headers;
using BrivoTor.Mail.Core.Contacts;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Downloads a provider's webmail address book as vCards.
///
/// The request goes through HttpClient: over HTTPS, to the one URL the
/// provider keeps for this, carrying the same log-in the webmail form
/// itself posts.
/// </summary>
public sealed class WebmailContacts
{
    // Far more than any address book needs. The response has to land in
    // memory before it can be turned into contacts, so the cap is what
    // keeps a page that answers with something else entirely from
    // becoming a problem.
    private const int MaxSize = 16 * 1024 * 1024;

    // One for the whole process: there's no per-account knob to turn.
    //
    // UseCookies is off because every request carries the log-in itself;
    // no session is kept between calls.
    //
    // AllowAutoRedirect is off because a redirect off this page is never
    // the address book.
    private static readonly HttpClient Http = Create();

    private static HttpClient Create()
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            UseCookies = false,
            AllowAutoRedirect = false
        })
        {
            // HttpClient's default is 100 seconds; thirty is still more than
            // these pages ever take.
            Timeout = TimeSpan.FromSeconds(30),
            MaxResponseContentBufferSize = MaxSize
        };

        var version = typeof(WebmailContacts).Assembly.GetName().Version?.ToString(3) ?? "0";
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("LorveVia", version));
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/vcard"));
        return client;
    }

    /// <summary>
    /// The address book on this page, as the UTF-8 text of a vCard.
    /// </summary>
    /// <exception cref="WebmailImportException"></exception>
    public async Task<string> FetchAsync(WebmailSource webmail, string providerName, string username,
        string password, string accountAddress, CancellationToken ct)
    {
        // A moved page shows up here no differently to a page that's gone
        // away altogether.
        string unreachable = $"{providerName}'s {webmail.Label} webmail couldn't be reached right now. Try again in a few minutes.";

        // The log-in is never sent over anything but HTTPS, whatever URL was
        // handed over.
        if (webmail.Url.Scheme != Uri.UriSchemeHttps)
        {
            // Nothing is sent for a non-HTTPS URL. The caller sees the same message as for an
            // unreachable page.
            throw new WebmailImportException(unreachable);
        }

        HttpResponseMessage response;
        // When ct itself is cancelled, OperationCanceledException passes through unchanged, so the
        // caller sees a cancellation rather than an import failure.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, webmail.Url)
            {
                Content = new FormUrlEncodedContent(
                [
                    new("username", username),
                    new("password", password)
                ])
            };

            // ResponseContentRead rather than ResponseHeadersRead, so the whole
            // body is read — and capped by MaxSize — inside this try-block.
            response = await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // HttpClient's timeout arrives looking exactly like the user
            // cancelling.
            Log.Info($"Webmail import: {webmail.Url.Host} didn't answer in time");
            throw new WebmailImportException(unreachable);
        }
        catch (HttpRequestException ex) when (ex.HttpRequestError == HttpRequestError.ConfigurationLimitExceeded)
        {
            // Every other network failure below says try again. This one doesn't:
            // the response is larger than MaxSize, so trying again would just meet
            // the same wall.
            Log.Info($"Webmail import: {webmail.Url.Host} answered with more than {MaxSize / 1024 / 1024} MB");
            throw new WebmailImportException($"The address book in {providerName}'s {webmail.Label} webmail is too large to import.");
        }
        catch (HttpRequestException ex)
        {
            // The detail reaches the log, and only the log.
            Log.Info($"Webmail import: {webmail.Url.Host} couldn't be reached ({ex.HttpRequestError})");
            throw new WebmailImportException(unreachable);
        }

        // The response is disposed on every path below, including each throw.
        using (response)
        {
            // refused marks a definite answer from the provider, as opposed to the page being
            // unreachable, and is set only for 401 and 403.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new WebmailImportException(
                    $"{providerName} webmail didn't accept the password saved for {accountAddress}. Check it in Settings › Accounts.",
                    refused: true);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                Log.Info($"Webmail import: {webmail.Url.Host} answered 403");
                throw new WebmailImportException(
                    $"{providerName} webmail wouldn't let this PC in. Try again later.",
                    refused: true);
            }

            // Media types are case-insensitive, so "Text/VCard" still matches. A missing
            // Content-Type gives null and falls into the error below.
            var mediaType = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant();

            // A page that answers 200 with HTML isn't an address book, and
            // parsing it would import contacts who don't exist.
            if (!response.IsSuccessStatusCode ||
                mediaType is not ("text/vcard" or "text/x-vcard" or "text/directory" or "text/plain"))
            {
                Log.Info($"Webmail import: {webmail.Url.Host} answered {(int)response.StatusCode} {mediaType ?? "(no content type)"}");
                throw new WebmailImportException(unreachable);
            }

            // The body is already buffered by ResponseContentRead, so this only decodes it. The
            // charset comes from the Content-Type header if one is given, and UTF-8 is used
            // otherwise.
            return await response.Content.ReadAsStringAsync(ct);
        }
    }
}
