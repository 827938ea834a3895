using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Core.Sync;

/// <summary>
/// A message that first appeared in a location during a sync — arrived in a folder, or
/// was discovered in the cache for the first time. Carries everything a notification needs
/// to describe it.
/// </summary>
public sealed record NewMessage(
    uint Uid,
    string? MessageId,
    string Subject,
    string? FromName,
    string? FromAddress,
    string ToDisplay,
    DateTimeOffset Date,
    long Size,
    MessageFlags Flags,
    bool HasAttachments,
    string? Preview,
    MessageCategory? Category = null);
