/*
 * Builds a dependency-injection container that wires the application's Core, Data and Imap
 * services over a fresh temporary folder, so each test gets its own user and cache databases.
 * Tests resolve services through Get, and use AddAccount to store an account together with its
 * password. Several interfaces resolve to one concrete singleton, such as MailCache, Reachability,
 * MailSender and UserDatabase, so state written through one interface is seen through the others.
 * Disposing the instance releases the services first and deletes the folder afterwards.
 */
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Contacts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;
using BrivoTor.Mail.Core.SettingsSync;
using BrivoTor.Mail.Core.Sync;
using BrivoTor.Mail.Data;
using BrivoTor.Mail.Imap;
using BrivoTor.Mail.Stubs;
using Microsoft.Extensions.DependencyInjection;

namespace BrivoTor.Mail.Tests;

/// <summary>
/// The Core, Data and Imap services as App.xaml.cs registers them, over a temporary data folder
/// (user.db and cache.db), with the in-memory credential store in place of Windows' and no
/// provider defaults. The UI types are left out.
/// </summary>
sealed class TestApp : IAsyncDisposable
{
    public const string ProductName = "BrivoTor Mail";

    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder under the system temp path on each
    /// call, so every TestApp instance has its own databases.
    /// </summary>
    public string DataDir { get; } = Directory.CreateTempSubdirectory("brivotor-test-").FullName;

    public ServiceProvider Services { get; }

    public TestApp()
    {
        // The cache database is constructed here and registered as a ready instance. The user
        // database is built by a factory the first time something resolves it.
        var cache = new CacheDatabase(Path.Combine(DataDir, "cache.db"));
        // Forwarding registrations such as IMailCache to GetRequiredService<MailCache>() share one
        // object. AddSingleton<IMailCache, MailCache> would create a separate instance for each
        // interface. Factories are used where a constructor takes values the container cannot
        // supply, such as the nulls, the machine name and ProductName.
        Services = new ServiceCollection()
            .AddSingleton(TimeProvider.System)
            .AddSingleton(_ => new UserDatabase(Path.Combine(DataDir, "user.db"), TimeProvider.System))
            .AddSingleton(cache)
            .AddSingleton<IUserDataChanges>(sp => sp.GetRequiredService<UserDatabase>())
            .AddSingleton<ISettingsStore, SettingsStore>()
            .AddSingleton<IAccountStore, AccountStore>()
            .AddSingleton<ICredentialStore, MemoryCredentialStore>()
            .AddSingleton<IUserDataSync, UserDataSync>()
            .AddSingleton<SettingsSyncer>(sp => new SettingsSyncer(
                sp.GetRequiredService<ImapSessions>(), sp.GetRequiredService<IUserDataSync>(), sp.GetRequiredService<IUserDataChanges>(),
                sp.GetRequiredService<IAccountStore>(), sp.GetRequiredService<IReachability>(), sp.GetRequiredService<TimeProvider>(),
                null, Environment.MachineName, ProductName))
            .AddSingleton<MailCache>()
            .AddSingleton<IMailCache>(sp => sp.GetRequiredService<MailCache>())
            .AddSingleton<ISyncCache>(sp => sp.GetRequiredService<MailCache>())
            .AddSingleton<IKnownSenders>(sp => sp.GetRequiredService<MailCache>())
            .AddSingleton<IReminderStore, ReminderStore>()
            .AddSingleton<IPrimarySenderStore, PrimarySenderStore>()
            .AddSingleton<IRecipientStore, RecipientStore>()
            .AddSingleton<IRemoteContentStore, RemoteContentStore>()
            .AddSingleton<IPinStore, PinStore>()
            .AddSingleton<IContactStore, ContactStore>()
            .AddSingleton<IAddressSuggestions>(_ => new AddressSuggestionSources(new IAddressSuggestions[]
            {
                _.GetRequiredService<IContactStore>(), _.GetRequiredService<IRecipientStore>()
            }))
            .AddSingleton<Reachability>()
            .AddSingleton<IReachability>(sp => sp.GetRequiredService<Reachability>())
            .AddSingleton<ISyncEngine, SyncEngine>()
            .AddSingleton<ImapSessions>()
            .AddSingleton<IAccountVerifier, AccountVerifier>()
            .AddSingleton<IFolderActions, FolderActions>()
            .AddSingleton<IMailActions, MailActions>()
            .AddSingleton<IMessageReader>(sp => new MessageReader(
                sp.GetRequiredService<ImapSessions>(), sp.GetRequiredService<IMailCache>(),
                sp.GetRequiredService<ISyncCache>(), sp.GetRequiredService<ILocalMail>(), null))
            .AddSingleton<IServerSearch, ServerSearch>()
            .AddSingleton<MailSender>()
            .AddSingleton<IMailSender>(sp => sp.GetRequiredService<MailSender>())
            .AddSingleton<IOutboxSender, OutboxSender>()
            .AddSingleton<ILocalMail, LocalMailStore>()
            .AddSingleton<IMailTransfer, MailTransfer>()
            .AddSingleton<IAccountDiscovery>(_ => new AccountDiscovery(null))
            .BuildServiceProvider();
    }

    /// <summary>
    /// GetRequiredService throws if the type is not registered, so a wiring mistake fails the test
    /// when the service is resolved.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Saves the test user's account with its password (or another one).</summary>
    public Account AddAccount(string user, string? password = null)
    {
        // The account points at the local test servers over implicit TLS.
        var account = TestServers.Account(user);
        Get<IAccountStore>().Save(account);
        // The password is stored under the account's Id. With no argument it is the server's real
        // password for the user, and a test can pass another one to get a failed sign-in.
        Get<ICredentialStore>().SetPassword(account.Id, password ?? TestServers.Password(user));
        return account;
    }

    /// <summary>Stops the services (the sync engine and the sessions with them), then deletes the data folder.</summary>
    public async ValueTask DisposeAsync()
    {
        // The provider disposes the singletons it created. Directory.Delete with recursive removes
        // every file and throws if one is still held open, so this order is kept.
        await Services.DisposeAsync();
        Directory.Delete(DataDir, recursive: true);
    }
}
