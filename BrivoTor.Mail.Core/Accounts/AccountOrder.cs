namespace BrivoTor.Mail.Core.Accounts;

/// <summary>
/// Moves an account by the given offset and returns only the accounts whose SortOrder
/// changed; an out-of-range move returns nothing.
/// </summary>
public static class AccountOrder
{
    public static IReadOnlyList<Account> Move(IReadOnlyList<Account> ordered, string accountId, int by)
    {
        var list = ordered.ToList();
        var from = list.FindIndex(a => a.Id == accountId);
        var to = from + by;
        // A missing id gives -1, so it and any target past either end return nothing.
        if (from < 0 || to < 0 || to >= list.Count) return Array.Empty<Account>();

        var moved = list[from];
        list.RemoveAt(from);
        list.Insert(to, moved);

        // Throws if two accounts share an Id.
        var before = ordered.ToDictionary(a => a.Id, a => a.SortOrder);
        // Positions become SortOrder, so accounts already holding their index are omitted.
        return list
            .Select((a, i) => a with { SortOrder = i })
            .Where(a => a.SortOrder != before[a.Id])
            .ToList();
    }
}
