namespace BrivoTor.Mail.Core.Sync;

/// <summary>
/// A pending change with the folder paths it was queued under. The IMAP layer needs the
/// SERVER's paths to act on it — the folder ids mean nothing there — so the paths ride along
/// instead of the executor doing its own lookup, which could race a concurrent clean.
/// </summary>
public sealed record QueuedOp(long Id, PendingOp Op, string FolderPath, string TargetPath);
