namespace BrivoTor.Mail.Core.SettingsSync;

/// <summary>
/// Moves a document between the two vocabularies the app works in. Locally an account is
/// recognised by its id; on the wire it is its account key, which every machine agrees on.
/// </summary>
public static class SyncTranslation
{
    /// <summary>
    /// Turns a local document into the one written to the server: every account identifier
    /// becomes its key. Folder display keys (<see cref="SyncDocument.Favorites"/>) are
    /// <c>"{account}|{folder}"</c>, so their account part is swapped and the folder kept as is.
    /// </summary>
    public static SyncDocument ToWire(SyncDocument local, AccountKeyMap map)
        => Translate(local, map.KeyOf, k => WireFolderKey(k, map));

    /// <summary>
    /// Turns a downloaded document into one for this machine: every key becomes the identifier
    /// this machine recognises, or the row is left out if the account is not set up here.
    /// </summary>
    public static SyncDocument ToLocal(SyncDocument wire, AccountKeyMap map)
        => Translate(wire, map.IdOf, k => LocalFolderKey(k, map));

    private static SyncDocument Translate(
        SyncDocument doc, Func<string, string?> account, Func<string, string?> folderKey)
    {
        // This is a shallow copy: any list not reassigned below is shared with the input document.
        var local = doc with { };

        if (doc.Favorites is { } favorites)
        {
            // Keys whose account cannot be translated come back null and are dropped. Distinct
            // removes keys that now coincide.
            local.Favorites = favorites with { Keys = favorites.Keys.Select(folderKey).OfType<string>().Distinct().ToList() };
        }

        local.Pins = Rows(doc.Pins, account, r => r.Account, (r, a) => r with { Account = a });
        local.Reminders = Rows(doc.Reminders, account, r => r.Account, (r, a) => r with { Account = a });
        local.RemoteContent = Rows(doc.RemoteContent, account, r => r.Account, (r, a) => r with { Account = a });
        local.RemoteContentSenders = Rows(doc.RemoteContentSenders, account, r => r.Account, (r, a) => r with { Account = a });

        return local;
    }

    private static List<T> Rows<T>(IReadOnlyList<T> rows, Func<string, string?> account, Func<T, string> accountOf, Func<T, string, T> withAccount) where T : class
    {
        var result = new List<T>(rows.Count);

        foreach (var row in rows)
        {
            // A row whose account has no counterpart is dropped, not kept under its old name.
            var translated = account(accountOf(row));

            if (translated is not null)
            {
                result.Add(withAccount(row, translated));
            }
        }

        return result;
    }

    private static string? WireFolderKey(string folderKey, AccountKeyMap map)
    {
        var (account, folder) = Split(folderKey);

        if (map.KeyOf(account) is { } key)
        {
            // folder still begins with '|', so "id|Inbox" becomes key + "|Inbox".
            return key + folder;
        }

        // An unmapped account already in key form passes through unchanged; any other unmapped
        // account is dropped.
        return AccountKey.IsKey(account) ? folderKey : null;
    }

    private static string? LocalFolderKey(string folderKey, AccountKeyMap map)
    {
        var (account, folder) = Split(folderKey);

        // Unlike the wire direction, an unknown account is kept as is, so the favorite stays in
        // the list.
        return map.IdOf(account) is { } id ? id + folder : folderKey;
    }

    private static (string Account, string Folder) Split(string folderKey)
    {
        var index = folderKey.IndexOf('|');

        // Splits at the first '|', and the folder part keeps that bar: "a|b|c" gives "a" and
        // "|b|c". With no bar, the whole key is the account and the folder is empty.
        return index < 0 ? (folderKey, "") : (folderKey[..index], folderKey[index..]);
    }
}
