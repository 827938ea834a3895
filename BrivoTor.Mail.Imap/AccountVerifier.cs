/*
 * Logs in to the account's IMAP server, then its SMTP server, disconnecting after each. The first
 * failure ends the check and comes back as a problem holding a summary, the details and whether
 * the login itself was refused. Cancellation is not caught, so it reaches the caller.
 */
using BrivoTor.Mail.Core.Accounts;

using MailKit.Net.Imap;
using MailKit.Net.Smtp;

namespace BrivoTor.Mail.Imap;

/// <summary>Verifies an account by logging into its IMAP and SMTP servers.</summary>
public sealed class AccountVerifier : IAccountVerifier
{
  /// <summary>Checks IMAP and SMTP with the account's own settings, returning null on success.</summary>
  public async Task<VerifyProblem?> VerifyAsync(Account account, string password, CancellationToken ct, IProgress<string>? progress = null, string? smtpPassword = null)
  {
    progress?.Report($"Checking incoming mail ({account.Imap.Host})…");

    try
    {
      using var imap = await MailConnection.ConnectAsync(new ImapClient(), account.Imap, account.Username, password, ct);
      await imap.DisconnectAsync(true, ct);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      // The last argument is true only when MailKit refused the login, not for other connection
      // errors.
      return new VerifyProblem($"Incoming (IMAP): {MailConnection.Describe(ex, account.Imap)}", MailConnection.Details(ex, account.Imap, DateTimeOffset.Now), ex is MailKit.Security.AuthenticationException);
    }

    progress?.Report($"Checking outgoing mail ({account.Smtp.Host})…");

    try
    {
      // SMTP logs in with its own login name, and with the separate SMTP password when one is
      // given; otherwise it reuses the IMAP password.
      using var smtp = await MailConnection.ConnectAsync(new SmtpClient(), account.Smtp, account.SmtpLogin, smtpPassword ?? password, ct);
      await smtp.DisconnectAsync(true, ct);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      return new VerifyProblem($"Outgoing (SMTP): {MailConnection.Describe(ex, account.Smtp)}", MailConnection.Details(ex, account.Smtp, DateTimeOffset.Now), ex is MailKit.Security.AuthenticationException);
    }

    // Null means both servers accepted the login.
    return null;
  }
}
