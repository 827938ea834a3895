namespace BrivoTor.Mail.Core.Accounts;

public interface IAccountStore
{
    IReadOnlyList<Account> GetAll();
    void Save(Account account);
    void Delete(string accountId);
}

public interface ICredentialStore
{
    /// <summary>
    /// Kind defaults to Imap, so a call without it reads the IMAP password. GetSmtpPassword also
    /// falls back to it.
    /// </summary>
    string? GetPassword(string accountId, CredentialKind kind = CredentialKind.Imap);
    void SetPassword(string accountId, string password, CredentialKind kind = CredentialKind.Imap);
    void DeletePassword(string accountId, CredentialKind kind = CredentialKind.Imap);

    /// <summary>The SMTP password, or the IMAP one when none of its own is kept.</summary>
    string? GetSmtpPassword(string accountId) =>
        GetPassword(accountId, CredentialKind.Smtp) ?? GetPassword(accountId, CredentialKind.Imap);
}

public interface IAccountDiscovery
{
    Task<DiscoveryResult> LookUpAsync(string email, IProgress<string> progress, CancellationToken ct);
    Task<DiscoveryResult> GuessAsync(string email, IProgress<string> progress, CancellationToken ct);
}

public interface IAccountVerifier
{
    /// <summary>
    /// A null result means signing in worked. smtpPassword is for an SMTP login that has a password
    /// of its own.
    /// </summary>
    Task<VerifyProblem?> VerifyAsync(Account account, string password, CancellationToken ct,
        IProgress<string>? progress = null, string? smtpPassword = null);
}
