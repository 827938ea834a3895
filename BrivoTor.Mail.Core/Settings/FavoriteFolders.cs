namespace BrivoTor.Mail.Core.Settings;

/// <summary>
/// The folders in the Favorites list, in the order they were pinned — easy
/// access to the ones a user actually uses, whichever account they live on.
/// A folder is pinned by its composite key (<c>{localAccountId}|URL:{folderUri}</c>).
/// </summary>
public sealed record FavoriteFolders
{
    /// <summary>
    /// The list order is the Favorites display order, and a new instance starts with no pins.
    /// </summary>
    public IReadOnlyList<string> Keys { get; init; } = [];

    /// <summary>
    /// The same set with <paramref name="folderKey" /> pinned — appended, if
    /// it is not there already. Pinning what is pinned changes nothing.
    /// </summary>
    public FavoriteFolders With(string folderKey) =>
        Keys.Contains(folderKey) ? this : this with { Keys = [..Keys, folderKey] };

    /// <summary>
    /// Removes every copy of the key. An unpinned key still yields a new record with an equal list.
    /// </summary>
    public FavoriteFolders Without(string folderKey) => this with
    {
        Keys = Keys.Where(k => k != folderKey).ToList(),
    };

    /// <summary>
    /// The set with <paramref name="folderKey" /> moved <paramref name="by" />
    /// places toward the front (negative) or the back (positive) of Favorites.
    /// A key that is not pinned, or a move past either end, changes nothing.
    /// </summary>
    public FavoriteFolders Move(string folderKey, int by)
    {
        var keys = Keys.ToList();
        var at   = keys.IndexOf(folderKey);
        var to   = at + by;
        // The bound is checked against the current count, and removing then reinserting keeps that
        // count. For example, with [a,b,c], Move(a, 2) gives at 0 and to 2, so the result is
        // [b,c,a].
        if (at < 0 || to < 0 || to >= keys.Count)
        {
            return this;
        }

        keys.RemoveAt(at);
        keys.Insert(to, folderKey);
        return this with
        {
            Keys = keys
        };
    }

    /// <summary>
    /// The same set with each key pointing at <paramref name="newFolderKey" />
    /// where it pointed at <paramref name="oldFolderKey" />.
    /// </summary>
    public FavoriteFolders Rekey(string oldFolderKey, string newFolderKey) => this with
    {
        Keys = Keys.Select(k => k == oldFolderKey ? newFolderKey : k).ToList(),
    };

    /// <summary>
    /// The same folders — same order, same target, nothing changed — under
    /// the account's current local id. A pin records a local account id that
    /// is only good until the account is removed and added again; this is
    /// how an edit heals one the account has changed, without any need to
    /// first know that it has.
    /// </summary>
    public FavoriteFolders Normalize(Func<string, string?> localAccountIdOf)
    {
        // A pin with no separator, or whose account is not known, is left as
        // it was; pins the rewrite makes equal collapse into one.
        var repaired = Keys.Select(k =>
                           {
                               var divider = k.IndexOf('|');
                               if (divider < 0)
                               {
                                   return k;
                               }

                               // Only the text before the first | is looked up, and the rest is
                               // kept as it is. If "old" maps to "new", then "old|URL:x" becomes
                               // "new|URL:x".
                               var id = localAccountIdOf(k[..divider]);
                               return id == null ? k : id + k[divider..];
                           })
                           .Distinct()
                           .ToList();
        // Distinct keeps each key's first occurrence in place. If nothing changed, the same
        // instance is returned, so a reference check shows there was no edit.
        return Keys.SequenceEqual(repaired) ? this : this with
        {
            Keys = repaired
        };
    }
}
