namespace BrivoTor.Mail.Core.Accounts;

/// <summary>How a connection is secured. Stored by name.</summary>
public enum TransportSecurity { SslOnConnect, StartTls }

/// <summary>Which of an account's passwords is meant.</summary>
public enum CredentialKind { Imap, Smtp }

/// <summary>Where discovery found an account's servers.</summary>
public enum DiscoverySource { BuiltIn, KnownAddress, KnownProvider, Provider, Server, ServiceRecords, Guessed }

/// <summary>The big hosts an MX record can point at.</summary>
public enum MailHost { Google, Yahoo, Microsoft }

/// <summary>A pair of servers that discovery offers for an address.</summary>
public sealed record ServerCandidate(ServerEndpoint Imap, ServerEndpoint Smtp, string Username,
    DiscoverySource Source, string? ProviderName = null, bool OAuthOnly = false)
{
    /// <summary>True when the source named the login, rather than it being taken for the address.</summary>
    public bool UsernameIsStated { get; init; }

    /// <summary>
    /// A blank name falls back to the address. Other fields keep their defaults, so Id is new and
    /// FullSyncMinutes is the minimum.
    /// </summary>
    public Account AccountFor(string email, string name) => new()
    {
        DisplayName = string.IsNullOrWhiteSpace(name) ? email : name.Trim(),
        EmailAddress = email,
        Username = Username,
        Imap = Imap,
        Smtp = Smtp,
    };
}

/// <summary>What a lookup found: the servers, a problem to show, or a pair to suggest.</summary>
public sealed record DiscoveryResult(ServerCandidate? Found, string? Problem, ServerCandidate? Suggestion)
{
    /// <summary>
    /// One shared empty result: no servers, no problem and no suggestion.
    /// </summary>
    public static readonly DiscoveryResult Nothing = new(null, null, null);
}

/// <summary>Why signing in failed.</summary>
public sealed record VerifyProblem(string Message, string Details, bool PasswordRejected);

/// <summary>What a provider's build of the app knows about its own mail service (provider.json).</summary>
public sealed record ProviderDefaults
{
    public string Name { get; init; } = "";
    public string EmailDomain { get; init; } = "";
    public ServerEndpoint Imap { get; init; } = new("", 993, TransportSecurity.SslOnConnect);
    public ServerEndpoint Smtp { get; init; } = new("", 465, TransportSecurity.SslOnConnect);
    /// <summary>
    /// Null when the provider's file gives no pricing. Webmail and Filtering are null in the same
    /// way.
    /// </summary>
    public StoragePricing? Storage { get; init; }
    public WebmailImports? Webmail { get; init; }
    public string? Filtering { get; init; }
}

/// <summary>What more mailbox space costs at the provider.</summary>
public sealed record StoragePricing(decimal PricePerGigabyte, long MessagesPerGigabyte)
{
    /// <summary>
    /// Zero messages per gigabyte passes, but a price of zero or less does not.
    /// </summary>
    public bool IsValid => PricePerGigabyte > 0 && MessagesPerGigabyte >= 0;
}

/// <summary>The provider's webmail contact exports.</summary>
public sealed record WebmailImports(string? Roundcube, string? Squirrelmail);
