using System.Text.RegularExpressions;

using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;

using MimeKit;
using MimeKit.Cryptography;

namespace BrivoTor.Mail.Imap;

/// <summary>Reads sender authentication verdicts out of a message — with results, or from spam rules.</summary>
internal static partial class AuthenticationHeaders
{
  private const string SpamFilter = "your mail server's spam filter";

  /// <summary>
  /// Order matters: the first kind is the one read alone in provider-owned folders, and earlier
  /// kinds come first when verdicts are compared.
  /// </summary>
  static readonly string[] SpamHeaders = ["X-BrivoTor-Spam-Report", "X-Spam-Report", "X-Spam-Status"];

  /// <summary>Parses the message's own authentication verdict — its results, or the spam rules in its report.</summary>
  /// <param name="providerServer">
  /// Whether <paramref name="message"/> was read from a provider-owned folder. Its Authentication-Results header is
  /// then ignored, and a report of the first spam header kind, when present, is read on its own.
  /// </param>
  public static MessageAuthentication Read(MimeMessage message, bool providerServer = false)
  {
    if (!providerServer)
    {
      // Only the first Authentication-Results header is used; if it fails to parse, the result is
      // None and spam reports are not tried.
      var header = message.Headers.FirstOrDefault(h => h.Id == HeaderId.AuthenticationResults);

      if (header is not null)
      {
        return AuthenticationResults.TryParse(header.RawValue, out var results)
          ? FromResults(results)
          : MessageAuthentication.None;
      }
    }

    return FromSpamRules(message, providerServer);
  }

  private static MessageAuthentication FromResults(AuthenticationResults results)
  {
    // Without a service identifier, the first Office 365 identifier found in the results names the
    // server.
    var server = results.AuthenticationServiceIdentifier ?? results.Results.Select(r => r.Office365AuthenticationServiceIdentifier).FirstOrDefault(id => id is not null);

    return new(
      server,
      Method("spf", ["mailfrom", "helo"]),
      Method("dkim", ["d", "i"]),
      Method("dmarc", ["from"]));

    AuthCheck? Method(string method, string[] domains)
    {
      // Sorting on the bool puts pass results first, so any passing result of a method wins over
      // failing ones; ties keep header order.
      var result = results.Results
        .Where(r => r.Method.Equals(method, StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(r => r.Result.Equals("pass", StringComparison.OrdinalIgnoreCase))
        .FirstOrDefault();

      return result is null ? null : new(result.Result, Domain(result, domains), result.ToString());
    }
  }

  /// <summary>The part after the last <c>@</c>, whichever named property carries the address.</summary>
  private static string? Domain(AuthenticationMethodResult result, string[] names)
  {
    var value = names.Select(n => result.Properties.FirstOrDefault(p => p.Property.Equals(n, StringComparison.OrdinalIgnoreCase))?.Value)
      .FirstOrDefault(v => !string.IsNullOrEmpty(v));

    return value is null ? null : value[(value.LastIndexOf('@') + 1)..];
  }

  /// <summary>
  /// Reads the verdicts from the rule names in a spam report, for mail whose server recorded no results itself.
  /// Of several report kinds, the first whose DMARC did not pass decides; otherwise the first one.
  /// </summary>
  private static MessageAuthentication FromSpamRules(MimeMessage message, bool providerServer)
  {
    var reports = SpamHeaders.Select(name => message.Headers.Where(h => h.Field.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList()).Where(h => h.Count > 0).ToList();

    // In a provider-owned folder, a report of the first kind is read on its own.
    if (providerServer
        && reports is [var appended, ..]
        && appended[0].Field.Equals(SpamHeaders[0], StringComparison.OrdinalIgnoreCase))
    {
      reports = [appended];
    }

    // Without a report, or with a report header repeated, there is no single verdict to read.
    if (reports.Count == 0 || reports.Any(h => h.Count > 1))
    {
      return MessageAuthentication.None;
    }

    var verdicts = reports.Select(h => FromSpamHeader(h[0], message)).ToList();

    // Example: if the first report passes DMARC and the second does not, the second is returned.
    return verdicts.FirstOrDefault(a => !a.DmarcPassed) ?? verdicts[0];
  }

  private static MessageAuthentication FromSpamHeader(Header header, MimeMessage message)
  {
    // Rule names such as SPF_PASS, DKIM_VALID_AU or DMARC_PASS, wherever they appear in the header.
    var rules = RuleName().Matches(header.Value).Select(m => m.Value).Distinct().ToList();

    // Only a single From mailbox gives a domain; none or several leave it null.
    var from = message.From.Mailboxes.ToList() is [{ } sender] ? MailDomains.DomainOf(sender.Address) : null;
    var dkim = Dkim(rules, from);
    var spf = Spf(rules);
    var dmarc = Dmarc(rules, rules.Contains("DKIM_VALID_AU"), from);

    return spf is not null || dkim is not null || dmarc is not null
      ? new(SpamFilter, spf, dkim, dmarc)
      : MessageAuthentication.None;
  }

  /// <summary>
  /// Prefixes match case-sensitively, as the rule names are uppercase.
  /// </summary>
  private static List<string> Of(List<string> rules, string prefix, string? except = null)
    => rules.Where(r => r.StartsWith(prefix, StringComparison.Ordinal) && (except is null || !r.StartsWith(except, StringComparison.Ordinal))).ToList();

  /// <summary>SPF_PASS, SPF_FAIL, … — not the SPF_HELO_* rules.</summary>
  private static AuthCheck? Spf(List<string> rules)
  {
    var matches = Of(rules, "SPF_", except: "SPF_HELO_");

    // The first rule whose suffix is a known result decides: SPF_SOFTFAIL gives softfail.
    var result = matches.Select(r => r["SPF_".Length..].ToLowerInvariant())
      .FirstOrDefault(w => w is "pass" or "fail" or "none" or "softfail" or "neutral" or "permerror" or "temperror");

    return result is null ? null : new(result, null, string.Join(", ", matches));
  }

  /// <summary>DKIM_VALID_AU is a valid signature on the sender's own domain; DKIM_VALID is any valid signature.</summary>
  private static AuthCheck? Dkim(List<string> rules, string? fromDomain)
  {
    var matches = Of(rules, "DKIM_", except: "DKIM_ADSP_");
    var aligned = matches.Contains("DKIM_VALID_AU");

    // Pass outranks fail, and fail outranks neutral; the domain is reported only for an aligned
    // signature.
    var result = aligned || matches.Contains("DKIM_VALID") ? "pass"
      : matches.Contains("DKIM_INVALID") ? "fail"
      : matches.Contains("DKIM_SIGNED") ? "neutral"
      : null;

    return result is null ? null : new(result, aligned ? fromDomain : null, string.Join(", ", matches));
  }

  private static AuthCheck? Dmarc(List<string> rules, bool dkimAligned, string? fromDomain)
  {
    var matches = Of(rules, "DMARC_");
    // The first recognised rule in header order decides; unknown DMARC_ rules are skipped.
    var result = matches.Select(r => r switch
    {
      "DMARC_PASS" => "pass",
      "DMARC_QUAR" or "DMARC_NONE" or "DMARC_REJECT" => "fail",
      "DMARC_MISSING" => "none",
      "DMARC_PERMERROR" => "permerror",
      "DMARC_TEMPERROR" => "temperror",
      _ => null
    }).FirstOrDefault(r => r is not null);

    if (result is not null)
    {
      return new(result, fromDomain, string.Join(", ", matches));
    }

    // Without a DMARC rule, an aligned DKIM signature counts as a pass.
    return dkimAligned ? new("pass", fromDomain, "DKIM_VALID_AU") : null;
  }

  /// <summary>
  /// Case-sensitive: only uppercase rule names match, and \b keeps a longer word such as XSPF_ from
  /// matching.
  /// </summary>
  [GeneratedRegex(@"\b(SPF|DKIM|DMARC)_[A-Z0-9_]+")]
  private static partial Regex RuleName();
}
