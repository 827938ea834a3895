using System.Globalization;

namespace BrivoTor.Mail.Core.SettingsSync;

/// <summary>
/// <para>
/// The union merge, pure and deterministic. Every remote document is the local file as it was
/// at that machine's last write, and devices do better than sync the file: each keeps a stamp
/// per record, and last write wins by those stamps, drops included.
/// </para>
/// <para>
/// Deletes stay as tombstones. An absence resolves to nothing, and a machine arriving later is
/// entitled to offer its own state back.
/// </para>
/// <para>
/// "Newer" compares the two stamps and breaks ties on the device name, so two documents holding
/// the same stamp resolve to the same one whatever order they arrive in. Across the whole
/// exchange that is simply a total order: the maximum never depends on how the machines line up
/// or what sequence their files turn up in.
/// </para>
/// </summary>
public static class SyncMerge
{
    public static MergeResult Merge(SyncDocument local, IReadOnlyList<SyncDocument> remotes)
    {
        // Documents in a newer format take no part in the merge at all. Each one's Machine is
        // reported once in skipped.
        var current = remotes.Where(r => r.Format <= SyncDocument.CurrentFormat).ToList();

        var skipped = remotes.Where(r => r.Format > SyncDocument.CurrentFormat)
            .Select(r => r.Machine).Distinct().ToList();

        // The result holds only what should change here. Rows returns winning remote rows, never
        // local ones, so an empty list or a null singleton means nothing to apply.
        var merged = new SyncDocument
        {
            Device = local.Device,
            Machine = local.Machine,
            Written = local.Written,
        };

        // Singletons use a constant key, so every copy lands in one group and at most one row
        // comes back. SingleOrDefault yields null when the local copy wins.
        merged.Favorites = Rows<FavoritesRow, int>(local.Favorites is { } favorites ? [favorites] : [],
            current.Select(r => r.Favorites).OfType<FavoritesRow>(),
            _ => 0, r => r.Meta).SingleOrDefault();
        merged.Appearance = Rows<AppearanceRow, int>(local.Appearance is { } appearance ? [appearance] : [],
            current.Select(r => r.Appearance).OfType<AppearanceRow>(),
            _ => 0, r => r.Meta).SingleOrDefault();
        // Pins, Reminders and RemoteContent key on (Account, MessageKey). Senders key on (Account,
        // Address), contacts on Id, and primary senders on Address.
        merged.Pins = Rows(local.Pins, current.SelectMany(r => r.Pins), r => (r.Account, r.MessageKey), r => r.Meta);
        merged.Reminders = Rows(local.Reminders, current.SelectMany(r => r.Reminders), r => (r.Account, r.MessageKey), r => r.Meta);
        merged.RemoteContent = Rows(local.RemoteContent, current.SelectMany(r => r.RemoteContent), r => (r.Account, r.MessageKey), r => r.Meta);
        merged.RemoteContentSenders = Rows(local.RemoteContentSenders, current.SelectMany(r => r.RemoteContentSenders), r => (r.Account, r.Address), r => r.Meta);
        merged.Recipients = Recipients(local.Recipients, current.SelectMany(r => r.Recipients));
        merged.Contacts = Rows(local.Contacts, current.SelectMany(r => r.Contacts), r => r.Id, r => r.Meta);
        merged.PrimarySenders = Rows(local.PrimarySenders, current.SelectMany(r => r.PrimarySenders), r => r.Address, r => r.Meta);

        return new MergeResult(merged, skipped);
    }

    /// <summary>
    /// Whether <paramref name="a"/> should win against <paramref name="b"/>: the later stamp,
    /// falling back to the device name at an exact tie.
    /// </summary>
    public static bool Newer(SyncMeta a, SyncMeta b)
    {
        var ax = Stamp(a.Updated);
        var bx = Stamp(b.Updated);

        // At equal stamps, the ordinally greater device wins: "b" beats "a". Stamps that cannot be
        // read count as MinValue, so any readable stamp beats them.
        return ax > bx || (ax == bx && string.CompareOrdinal(a.Device, b.Device) > 0);
    }

    /// <summary>
    /// The remote records that win, one per key: the newest copy of each key, kept only where
    /// the local side holds no copy of that key or an older one.
    /// </summary>
    private static List<T> Rows<T, TKey>(IReadOnlyList<T> local, IEnumerable<T> remotes, Func<T, TKey> key, Func<T, SyncMeta> meta)
    {
        // Duplicate local copies of a key collapse to their newest first, so a repeated key cannot
        // make ToDictionary throw.
        var own = local.GroupBy(key).ToDictionary(g => g.Key, g => g.Aggregate(
            (a, b) => Newer(meta(b), meta(a)) ? b : a));

        var incoming = new List<T>();

        foreach (var group in remotes.GroupBy(key))
        {
            var head = group.Aggregate((a, b) => Newer(meta(b), meta(a)) ? b : a);

            // Identical stamp and device make Newer false both ways. The local copy is then kept,
            // and an echo of it is not reapplied.
            if (!own.TryGetValue(group.Key, out var mine) || Newer(meta(head), meta(mine)))
            {
                incoming.Add(head);
            }
        }

        return incoming;
    }

    /// <summary>
    /// Recipients, with the counters a merge owes them. A count earned on another machine may
    /// exceed the one held here, so the largest one wins, and the latest
    /// <see cref="RecipientRow.LastSent"/> is kept along with it.
    /// </summary>
    private static List<RecipientRow> Recipients(IReadOnlyList<RecipientRow> local, IEnumerable<RecipientRow> remotes)
    {
        // Unlike Rows, this ToDictionary throws on two local rows with the same Address, so local
        // recipients must be unique by Address.
        var held = local.ToDictionary(r => r.Address);
        var result = new List<RecipientRow>();

        foreach (var group in remotes.GroupBy(r => r.Address))
        {
            var wins = group.Aggregate((a, b) => Newer(b.Meta, a.Meta) ? b : a);
            // Tombstones never feed the count or LastSent maxima.
            var among = group.Where(r => !r.Meta.Deleted).ToList();

            held.TryGetValue(group.Key, out var mine);

            if (mine is null || Newer(wins.Meta, mine.Meta))
            {
                if (!wins.Meta.Deleted)
                {
                    // When the local row is absent or a tombstone, wins is appended instead. The
                    // list therefore never ends up empty, so Max and MaxBy cannot throw.
                    wins = WithCounts(wins, among.Append(mine is { Meta.Deleted: false } ? mine : wins));
                }

                result.Add(wins);
            }
            else if (!mine.Meta.Deleted && among.Count > 0)
            {
                // The local row wins, but live remote copies may hold a higher count or a later
                // LastSent. Those values are folded into the local row.
                var merged = WithCounts(mine, among.Append(mine));

                // Record equality means the row is emitted only when folding changed a value, so
                // the result stays a list of changes.
                if (merged != mine)
                {
                    result.Add(merged);
                }
            }
        }

        return result;
    }

    private static RecipientRow WithCounts(RecipientRow row, IEnumerable<RecipientRow> among)
    {
        var all = among.ToList();

        return row with
        {
            SendCount = all.Max(r => r.SendCount),
            LastSent = all.MaxBy(r => Stamp(r.LastSent))!.LastSent,
            Name = row.Name.Length > 0 ? row.Name : all.Select(r => r.Name).FirstOrDefault(n => n.Length > 0) ?? "",
        };
    }

    /// <summary>
    /// An unreadable stamp becomes MinValue, so it loses to every readable one.
    /// </summary>
    private static DateTimeOffset Stamp(string text)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
            ? value
            : DateTimeOffset.MinValue;
}
