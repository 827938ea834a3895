using System.Collections.Concurrent;
using BrivoTor.Mail.Core.Accounts;

namespace BrivoTor.Mail.Stubs;

/// <summary>
///     Stands in for Windows Credential Manager (<c>WindowsCredentialStore</c>, which calls advapi32) off Windows:
///     the passwords are held in memory for the life of the process, one per account and kind.
/// </summary>
public sealed class MemoryCredentialStore : ICredentialStore
{
    private readonly ConcurrentDictionary<(string, CredentialKind), string> _passwords = new();

    public string? GetPassword(string accountId, CredentialKind kind = CredentialKind.Imap) =>
        _passwords.TryGetValue((accountId, kind), out var password) ? password : null;

    public void SetPassword(string accountId, string password, CredentialKind kind = CredentialKind.Imap) =>
        _passwords[(accountId, kind)] = password;

    public void DeletePassword(string accountId, CredentialKind kind = CredentialKind.Imap) =>
        _passwords.TryRemove((accountId, kind), out _);
}
