namespace BrivoTor.Mail.Core.Accounts;

public sealed record ServerEndpoint(string Host, int Port, TransportSecurity Security);

public sealed record Signature(string Name, string Body);

public sealed record Identity(string Name, string Address, string? SignatureName = null);

/// <summary>
/// Everything needed to sync one mailbox and send as it.
/// </summary>
public sealed record Account
{
    /// <summary>
    /// Each new record gets a fresh Guid string, and copies made with "with" keep it.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string DisplayName { get; init; } = "";
    public string EmailAddress { get; init; } = "";
    public string Username { get; init; } = "";

    /// <summary>
    /// Empty means log in with Username. Some providers want the full address for SMTP.
    /// </summary>
    public string SmtpUsername { get; init; } = "";

    /// <summary>The login the SMTP server is given.</summary>
    public string SmtpLogin => SmtpUsername.Length == 0 ? Username : SmtpUsername;

    /// <summary>
    /// Implicit TLS on the standard ports, with no host until one is set.
    /// </summary>
    public ServerEndpoint Imap { get; init; } = new("", 993, TransportSecurity.SslOnConnect);
    public ServerEndpoint Smtp { get; init; } = new("", 465, TransportSecurity.SslOnConnect);
    public int SortOrder { get; init; }

    public IReadOnlyList<Signature> Signatures { get; init; } = Array.Empty<Signature>();
    /// <summary>
    /// The first signature is the default. It is empty when there are none.
    /// </summary>
    public string DefaultSignature => Signatures.Count > 0 ? Signatures[0].Body : "";

    public IReadOnlyList<Identity> Identities { get; init; } = Array.Empty<Identity>();

    /// <summary>
    /// The floor for FullSyncMinutes. The property itself does not enforce it.
    /// </summary>
    public const int MinFullSyncMinutes = 5;

    public int FullSyncMinutes { get; init; } = MinFullSyncMinutes;
}
