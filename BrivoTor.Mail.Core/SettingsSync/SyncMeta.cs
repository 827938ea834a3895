namespace BrivoTor.Mail.Core.SettingsSync;

/// <summary>
/// The bookkeeping every synced entry carries: when it was created and last
/// updated, by which device, its version, and whether it is marked deleted.
/// </summary>
public sealed record SyncMeta(
    string Created,
    string Updated,
    string Device,
    long Version,
    bool Deleted);
