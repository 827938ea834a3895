namespace BrivoTor.Mail.Core.Settings;

/// <summary>What the folder pane remembers between sessions. Everything is a key — <c>{localAccountId}|URL:{folderUri}</c> for a folder, the same with a <c>fav:</c> prefix for its pin in Favorites, or <c>account:{localAccountId}</c> for the account itself — never an object.</summary>
public sealed record FolderPaneState
{
    public IReadOnlyList<string> Collapsed { get; init; } = [];

    public string? SelectedFolder { get; init; }

    public IReadOnlyList<string> UnreadHidden { get; init; } = [];

    public const string FavoritePrefix = "fav:";

    public const string AccountPrefix = "account:";

    /// The same state with every key that is <paramref name="oldFolderKey" />, or its <c>fav:</c> pin, pointing at <paramref name="newFolderKey" /> instead. Other keys are left as they are.
    public FolderPaneState Rekey(string oldFolderKey, string newFolderKey)
    {
        // This matches whole keys only. A key that merely starts with oldFolderKey is left alone,
        // and the pin is matched in its stored fav: form.
        string Rewrite(string key) =>
            key == oldFolderKey ? newFolderKey
            : key == FavoritePrefix + oldFolderKey ? FavoritePrefix + newFolderKey
            : key;

        return this with
        {
            SelectedFolder = SelectedFolder == null ? null : Rewrite(SelectedFolder),
            Collapsed      = Collapsed.Select(Rewrite).ToList(),
            UnreadHidden   = UnreadHidden.Select(Rewrite).ToList(),
        };
    }

    /// The same state without the keys of accounts not in <paramref name="accountIds" />. Keys that name no account are kept; nothing to drop changes nothing.
    public FolderPaneState ForAccounts(IReadOnlySet<string> accountIds)
    {
        bool Known(string key)
        {
            var account = AccountOf(key);
            // A key that names no account counts as known, so the filter always keeps it.
            return account == null || accountIds.Contains(account);
        }

        // Checking first means a state with nothing to drop comes back as the same instance.
        if (Collapsed.All(Known) && UnreadHidden.All(Known) &&
            (SelectedFolder == null || Known(SelectedFolder)))
        {
            return this;
        }

        return this with
        {
            SelectedFolder = SelectedFolder != null && Known(SelectedFolder) ? SelectedFolder : null,
            Collapsed      = Collapsed.Where(Known).ToList(),
            UnreadHidden   = UnreadHidden.Where(Known).ToList(),
        };
    }
    
    /// The local account id a remembered key belongs to: the rest of an <c>account:</c> key, or what comes before the first <c>|</c> of a folder key, with or without its <c>fav:</c> prefix. A key that names no account gives null.
    private static string? AccountOf(string key)
    {
        // The account: prefix is tested before fav:. For example, "account:a1" gives "a1",
        // "fav:a1|URL:x" gives "a1", and "inbox" gives null.
        if (key.StartsWith(AccountPrefix, StringComparison.Ordinal))
        {
            return key[AccountPrefix.Length..];
        }

        if (key.StartsWith(FavoritePrefix, StringComparison.Ordinal))
        {
            key = key[FavoritePrefix.Length..];
        }

        // A key starting with | gives an empty account id, not null.
        var divider = key.IndexOf('|');
        return divider < 0 ? null : key[..divider];
    }
}
