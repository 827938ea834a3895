using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// What it takes to bring a cache into line with a folder, as data a test reaches
/// WITHOUT a server. The algorithm was left inline in two places where it could
/// not be tested at all, and the easy case of the hard thing -- "a re-sync is
/// nearly nothing" -- is only true if THIS computes it right.
/// </summary>
internal sealed record SyncPlan(
    IReadOnlyList<uint> Removed,
    IReadOnlyList<(uint Uid, MessageFlags Flags)> FlagChanges,
    IReadOnlyList<uint> Added)
{
    /// <param name="cached">Uid -> flags, everything already on disk.</param>
    /// <param name="serverUids">Every uid the folder holds right now.</param>
    /// <param name="serverFlags">Flags for whatever was fetched ALREADY.</param>
    /// <param name="pending">Uploads the scan must not touch (they are ours).</param>
    public static SyncPlan Compute(
        IReadOnlyDictionary<uint, MessageFlags> cached,
        IReadOnlyCollection<uint> serverUids,
        IEnumerable<(uint Uid, MessageFlags Flags)> serverFlags,
        IReadOnlySet<uint> pending)
    {
        // A set, so each membership test below is a lookup, not a scan.
        var onServer = serverUids.ToHashSet();
        // Removed ignores pending; flag changes and additions skip pending uids. Server flags for
        // uids not yet cached are dropped. Added comes highest uid, so newest, first.
        return new SyncPlan(
            cached.Keys.Where(uid => !onServer.Contains(uid)).ToList(),
            serverFlags.Where(s => !pending.Contains(s.Uid)
                && cached.TryGetValue(s.Uid, out var f) && f != s.Flags).ToList(),
            onServer.Where(uid => !cached.ContainsKey(uid) && !pending.Contains(uid))
                .OrderDescending().ToList());
    }

    /// <summary>
    /// How many messages each fetch asks for, ramping up.
    ///
    /// A host that is spending every second of its answering old mail answers
    /// ruder when asked for them in bigger lumps. Some hosts settle there,
    /// so the start tells how the rest goes: nine pages for the same thousand
    /// messages spent eight times the time, and a page that asked for five
    /// thousand at once took the scan's budget for the whole pass.
    /// </summary>
    public static IEnumerable<int> BatchSizes(int count)
    {
        // For 1000: 50, 100, 200, 200, 200, 200, then the last 50, seven pages in all. A count of
        // zero or less yields nothing.
        const int Start = 50, Max = 200;
        for (int size = Start, done = 0; done < count; done += size)
        {
            if (done > 0)
            {
                size = Math.Min(size * 2, Max);
            }
            yield return Math.Min(size, count - done);
        }
    }

    /// <summary>
    /// True when the cache already matches the folder, so the pass has nothing to apply.
    /// </summary>
    public bool IsEmpty => Removed.Count == 0 && FlagChanges.Count == 0 && Added.Count == 0;
}
