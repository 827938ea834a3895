using MailKit;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// Sorts what the sync records in a folder say it holds (<see cref="FolderScan"/>). Pure --
/// no IMAP, no clock. The connection code later applies this; this says only what is there.
/// </summary>
internal static class SyncFolderScan
{
    /// <summary>
    /// Splits the entries into: our newest record, our older ones, one readable winner per other
    /// device, machines writing a newer format, records old enough to prune, and entries without an
    /// envelope.
    /// </summary>
    public static FolderScan Classify(
        IEnumerable<ScanEntry> entries,
        string ourDevice,
        DateTimeOffset now,
        int currentFormat,
        TimeSpan pruneAfter)
    {
        var all = entries.ToList();
        var envelopeless = all.Where(e => e.Envelope is null).Select(e => e.Uid).ToList();

        // My own, newest first (the UID breaks ties between equal timestamps).
        var own = all.Where(e => e.Envelope?.Device == ourDevice).OrderByDescending(e => e.Envelope!.Written)
                     .ThenByDescending(e => e.Uid.Id).ToList();

        // Everything else: its winner by the same discipline, then its fate by that winner's age.
        var others = all.Where(e => e.Envelope is not null && e.Envelope.Device != ourDevice).ToList();
        var cutoff = now - pruneAfter;
        // Pruning goes by each entry's own age. An old winner with a readable format lands both
        // here and in remote.
        var prune = others.Where(e => e.Envelope!.Written < cutoff).Select(e => e.Uid).ToList();

        var remote = new List<(UniqueId Uid, SyncEnvelope Envelope)>();
        var tooNew = new List<string>();
        foreach (var byDevice in others.GroupBy(e => e.Envelope!.Device))
        {
            var winner = byDevice.OrderByDescending(e => e.Envelope!.Written)
                             .ThenByDescending(e => e.Uid.Id).First();
            // An equal or lower format can be read. A higher format older than the cutoff adds
            // nothing here; its entries are already in prune.
            if (winner.Envelope!.Format <= currentFormat)
                remote.Add((winner.Uid, winner.Envelope));
            else if (winner.Envelope.Written >= cutoff)
                // Too new AND recent: name the machine. Old AND too new: its leftovers are
                // pruned like any abandoned identity.
                tooNew.Add(winner.Envelope.Machine);
        }

        return new FolderScan(
            own.Count > 0 ? (own[0].Uid, own[0].Envelope!) : null,
            own.Skip(1).Select(e => e.Uid).ToList(),
            remote, tooNew.Distinct().ToList(), prune, envelopeless);
    }
}
