using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;
using BrivoTor.Mail.Core.SettingsSync;

namespace BrivoTor.Mail.App.Services;

/// <summary>Removes an account. Shared by the account properties dialog and sync, which removes accounts
/// other PCs have deleted.</summary>
public sealed class AccountRemoval
{
    private readonly IAccountStore _store;
    private readonly ICredentialStore _credentials;
    private readonly ILocalMail _localMail;
    private readonly IPinStore _pins;
    private readonly IReminderStore _reminders;
    private readonly IRemoteContentStore _remoteContent;
    private readonly ISettingsStore _settings;
    private readonly Provider _provider;

    public AccountRemoval(
        IAccountStore store, ICredentialStore credentials, ILocalMail localMail, IPinStore pins,
        IReminderStore reminders, IRemoteContentStore remoteContent, ISettingsStore settings, Provider provider)
    {
        _store = store; _credentials = credentials; _localMail = localMail; _pins = pins;
        _reminders = reminders; _remoteContent = remoteContent; _settings = settings; _provider = provider;
    }

    /// <summary>The account's drafts and outbox messages, which removal discards without sending.</summary>
    public int UnsentCount(string accountId) =>
        _localMail.List(LocalMailKind.Outbox).Concat(_localMail.List(LocalMailKind.Draft)).Count(m => m.AccountId == accountId);

    /// <summary>Why the account can't be removed, or <c>null</c> when it can. This account must stay: sync
    /// syncs with it, and removing it would dismantle sync rather than be undone as a sync change.</summary>
    public string? Reason(string accountId) =>
        SyncAccountRule.IsSyncAccount(_settings.Load(SettingKeys.Sync), accountId)
            ? "This account keeps your settings in sync between your PCs. Turn sync off in Settings › Sync before removing it." : null;

    /// <summary>
    /// Throws before changing anything if the account is the sync account. An id with no account
    /// skips the favorites step, but every delete below still runs.
    /// </summary>
    public void Remove(string accountId)
    {
        if (Reason(accountId) is { } reason) throw new InvalidOperationException(reason);
        var account = _store.GetAll().FirstOrDefault(a => a.Id == accountId);
        if (account is not null)
        {
            // This must come before _store.Delete, since the account has to be read from the
            // store. Keys of the form "id|rest" are rewritten to the portable key plus "|rest", so
            // "abc|Inbox" becomes portable + "|Inbox".
            var portable = AccountKey.Of(account, _provider.Defaults?.EmailDomain);
            var favorites = _settings.Load(SettingKeys.Favorites);
            var named = favorites with { Keys = favorites.Keys
                .Select(k => k.StartsWith(accountId + "|", StringComparison.Ordinal) ? portable + k[accountId.Length..] : k).ToList() };
            // Saves only when a key actually changed, so removing an account with no favorites
            // writes nothing.
            if (!named.Keys.SequenceEqual(favorites.Keys)) _settings.Save(SettingKeys.Favorites, named);
        }
        // The steps are not undone as a group. If a later one throws, the earlier deletions stay
        // done.
        _store.Delete(accountId);
        // Both stored passwords go, the IMAP one and the SMTP one.
        _credentials.DeletePassword(accountId, CredentialKind.Imap);
        _credentials.DeletePassword(accountId, CredentialKind.Smtp);
        _localMail.RemoveAccount(accountId);
        _pins.RemoveAccount(accountId);
        _reminders.RemoveAccount(accountId);
        _remoteContent.RemoveAccount(accountId);
    }
}
