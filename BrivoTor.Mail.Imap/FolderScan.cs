using MailKit;

namespace BrivoTor.Mail.Imap;

/// <summary>One sync record found in a folder: its UID and, if it could be read, its envelope.</summary>
internal sealed record ScanEntry(UniqueId Uid, SyncEnvelope? Envelope);

/// <summary>Who wrote a sync record, on which machine, when, and in which format.</summary>
internal sealed record SyncEnvelope(string Device, string Machine, DateTimeOffset Written, int Format);

/// <summary>What <see cref="SyncFolderScan.Classify"/> found in a folder.</summary>
internal sealed record FolderScan(
    (UniqueId Uid, SyncEnvelope Envelope)? OwnKeep,
    IReadOnlyList<UniqueId> OwnStale,
    IReadOnlyList<(UniqueId Uid, SyncEnvelope Envelope)> Remote,
    IReadOnlyList<string> TooNew,
    IReadOnlyList<UniqueId> Prune,
    IReadOnlyList<UniqueId> Foreign);
