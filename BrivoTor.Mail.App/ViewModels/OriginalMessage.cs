using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>
/// The message being replied to or forwarded: its summary, its content,
/// and the id of the account it lives in.
/// </summary>
public sealed record OriginalMessage(MessageSummary Message, MessageContent Content, string AccountId);
