/*
 * Immutable records for locally held mail: a stored message, the input that creates one, an undo
 * outcome and a per-category count.
 */
namespace BrivoTor.Mail.Core.Mail;

public sealed record LocalMessage(
    long Id, string AccountId, LocalMailKind Kind,
    string Subject, string ToDisplay, string Preview, bool HasAttachments,
    long Size, DateTimeOffset Created, int Attempts, string? LastError,
    DraftSource? ReplacesDraft, long? AnswersFolderId, uint? AnswersUid);

/// <summary>
/// Unlike LocalMessage, this carries the raw Mime bytes; the draft and answered-message links
/// default to null when omitted.
/// </summary>
public sealed record NewLocalMessage(
    string AccountId, LocalMailKind Kind, byte[] Mime,
    string Subject, string ToDisplay, string Preview, bool HasAttachments,
    DraftSource? ReplacesDraft = null,
    long? AnswersFolderId = null, uint? AnswersUid = null);

public sealed record UndoResult(IReadOnlyList<MessageSummary> Messages, int NotFound);

/// <summary>
/// A readonly record struct, so counts compare by value.
/// </summary>
public readonly record struct CategoryCount(int Total, int Unread);
