/*
 * Records one authentication check and maps its result text, ignoring case, to a verdict.
 */
namespace BrivoTor.Mail.Core.Mail;

public sealed record AuthCheck(string Result, string Domain, string Detail) {
    /// <summary>
    /// Softfail counts as a failure; any text other than pass, fail or softfail gives Unknown.
    /// </summary>
    public AuthVerdict Verdict => Result.ToLowerInvariant() switch {
        "pass" => AuthVerdict.Pass,
        "fail" or "softfail" => AuthVerdict.Fail,
        _ => AuthVerdict.Unknown,
    };
}
