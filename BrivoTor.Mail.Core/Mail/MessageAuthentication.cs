namespace BrivoTor.Mail.Core.Mail;

/// <summary>
/// Which checks the serving side ran and how they came out, read from the
/// <c>Authentication-Results</c> headers the serving system stamped on the
/// message (RFC 8601).
/// </summary>
/// <remarks>
/// <para>
/// This makes no decision of its own. SPF/DKIM/DMARC need DNS and public-key
/// lookups a client should not be making, and the server already did them at
/// the only moment they mean anything. So this is evidence to be weighed, not
/// a call to be acted on: a receiving MTA stamps <c>fail</c> and still
/// delivers (quarantine choices belong to the recipient), and the header can
/// be absent, truncated, or forged by something in the path.
/// </para>
/// <para>
/// Every field is nullable rather than defaulted to a verdict: <c>Checked</c>
/// must be able to tell "the server says your From: was forged" apart from
/// "we were never told", because offline — or against a server with no
/// verdicts to give — the second is the normal case and must not read as a
/// problem.
/// </para>
/// </remarks>
/// <param name="CheckedBy">
/// The <c>authserv-id</c> of the header block these came from, e.g.
/// <c>mx.example.com</c>.
/// </param>
public sealed record MessageAuthentication(
    string?    CheckedBy,
    AuthCheck? Spf,
    AuthCheck? Dkim,
    AuthCheck? Dmarc)
{
    /// <summary>
    /// No verdict of any kind — the message carried no
    /// <c>Authentication-Results</c>, or a reader did not surface one.
    /// </summary>
    public static readonly MessageAuthentication None
        = new(null, null, null, null);

    /// <summary>The serving side ran at least one of the checks.</summary>
    public bool Checked => CheckedBy is not null || Spf is not null
                        || Dkim is not null || Dmarc is not null;

    /// <summary>Whether the server reported a passing DMARC check.</summary>
    public bool DmarcPassed => Dmarc?.Verdict == AuthVerdict.Pass;

    /// <summary>
    /// DMARC when the server gave one, otherwise the higher of the SPF and
    /// DKIM verdicts, a missing check counting as <see cref="AuthVerdict.Unknown"/>.
    /// </summary>
    public AuthVerdict Overall
        => Dmarc?.Verdict
           ?? (AuthVerdict)Math.Max(
                  (int)(Spf?.Verdict ?? AuthVerdict.Unknown),
                  (int)(Dkim?.Verdict ?? AuthVerdict.Unknown));
}
