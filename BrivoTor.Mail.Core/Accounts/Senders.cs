using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Core.Accounts;

/// <summary>The addresses an account sends as, and the signature each one signs with.</summary>
public static class Senders
{
    /// <summary>The account's own address first, then its other addresses, each once.</summary>
    public static IReadOnlyList<EmailAddress> Of(Account account) =>
        new[] { new EmailAddress(account.DisplayName, account.EmailAddress) }
            .Concat(account.Identities.Select(i => new EmailAddress(i.Name, i.Address)))
            .Where(a => a.Address.Length > 0)
            .DistinctBy(a => a.Address.ToLowerInvariant())
            .ToList();

    /// <summary>
    /// Matched ignoring case, after trimming the address given.
    /// </summary>
    public static bool IsOwn(Account account, string address) =>
        Of(account).Any(a => a.Address.Equals(address.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The address a message was sent to that a reply should come from; null for the account's own.</summary>
    public static EmailAddress? ForReply(Account account, MessageContent original)
    {
        // Bcc counts too, so a blind copy still picks the identity it was sent to.
        var to = original.To.Concat(original.Cc).Concat(original.Bcc).Select(a => a.Address).ToList();
        // The first match in Of's order wins, and the account's main address comes first.
        return Of(account).FirstOrDefault(s => to.Contains(s.Address, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>The signature text for a sending address; the account's default when none is named.</summary>
    public static string SignatureFor(Account account, EmailAddress? from) =>
        from is null ? account.DefaultSignature : SignatureOf(account, from)?.Body ?? "";

    /// <summary>The signature an address signs with: its identity's named one, else the account's first.</summary>
    public static Signature? SignatureOf(Account account, EmailAddress address)
    {
        // With no identity for the address, the first signature is used. An identity naming a
        // missing signature gets null, which SignatureFor turns into "".
        var identity = account.Identities.FirstOrDefault(i => i.Address.Equals(address.Address, StringComparison.OrdinalIgnoreCase));
        return identity?.SignatureName is { } name
            ? account.Signatures.FirstOrDefault(s => s.Name == name)
            : account.Signatures.FirstOrDefault();
    }

    /// <summary>One address, name@domain.tld, with nothing around it.</summary>
    public static bool LooksLikeAddress(string text)
    {
        text = text.Trim();
        var at = text.IndexOf('@');
        return at > 0 && at == text.LastIndexOf('@') && !text.Any(c => char.IsWhiteSpace(c) || c is '<' or '>' or ',' or ';')
            && MailDomains.DomainOf(text) is { } domain && domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.');
    }
}
