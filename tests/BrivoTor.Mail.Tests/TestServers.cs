using BrivoTor.Mail.Core.Accounts;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;

namespace BrivoTor.Mail.Tests;

/// <summary>
/// The local mail servers that tests/servers/start.sh runs on this machine, and the test
/// accounts on them (domain brivotor.test, password "pw-" + name).
/// </summary>
static class TestServers
{
    public const string Host = "127.0.0.1";
    public const string Domain = "brivotor.test";

    public static string Address(string user) => $"{user}@{Domain}";

    public static string Password(string user) => "pw-" + user;

    /// <summary>An account for the user over implicit TLS, or STARTTLS when asked.</summary>
    public static Account Account(string user, bool startTls = false) => new()
    {
        DisplayName = user,
        EmailAddress = Address(user),
        Username = Address(user),
        Imap = startTls ? new(Host, 10143, TransportSecurity.StartTls) : new(Host, 10993, TransportSecurity.SslOnConnect),
        Smtp = startTls ? new(Host, 10587, TransportSecurity.StartTls) : new(Host, 10465, TransportSecurity.SslOnConnect),
    };

    /// <summary>A client signed in as the user, for a test to look at or set up the server's side.</summary>
    public static async Task<ImapClient> ConnectAsync(string user)
    {
        var client = new ImapClient { ServerCertificateValidationCallback = (_, _, _, _) => true };
        await client.ConnectAsync(Host, 10993, MailKit.Security.SecureSocketOptions.SslOnConnect);
        await client.AuthenticateAsync(Address(user), Password(user));
        return client;
    }

    /// <summary>Empties the user's mailbox: every message goes, and every folder the server did not make.</summary>
    public static async Task ResetAsync(string user)
    {
        using var client = await ConnectAsync(user);
        var personal = client.GetFolder(client.PersonalNamespaces[0]);
        // The inbox is prepended and names are de-duplicated, so it is handled once even if the
        // listing also contains it.
        foreach (var folder in (await personal.GetSubfoldersAsync(false)).Prepend(client.Inbox).DistinctBy(f => f.FullName))
        {
            // Listed entries that do not exist as mailboxes cannot be opened or deleted.
            if (folder.Attributes.HasFlag(FolderAttributes.NonExistent)) continue;
            var special = folder.Attributes & (FolderAttributes.Drafts | FolderAttributes.Sent | FolderAttributes.Trash
                | FolderAttributes.Junk | FolderAttributes.Archive);
            // Folders the server made (the special-use ones and INBOX) are emptied rather than
            // deleted.
            if (special == 0 && !folder.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
            {
                await folder.DeleteAsync();
                continue;
            }
            await folder.OpenAsync(FolderAccess.ReadWrite);
            var all = await folder.SearchAsync(SearchQuery.All);
            // Only marks and expunges when the search found messages.
            if (all.Count > 0)
            {
                await folder.AddFlagsAsync(all, MessageFlags.Deleted, true);
                await folder.ExpungeAsync();
            }
            await folder.CloseAsync();
        }
        await client.DisconnectAsync(true);
    }
}
