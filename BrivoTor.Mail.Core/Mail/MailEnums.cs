namespace BrivoTor.Mail.Core.Mail;

/// <summary>IMAP system flags, stored as their sum in the cache.</summary>
[Flags]
public enum MessageFlags { None = 0, Seen = 1, Answered = 2, Flagged = 4, Deleted = 8, Draft = 16 }

/// <summary>What a folder is for. Stored by name.</summary>
public enum FolderRole { Inbox, Sent, Drafts, Trash, Junk, Archive, AllMail, Flagged, Reminders, Outbox }

/// <summary>The inbox tab a message sits under. Stored as a number: 0 is Primary.</summary>
public enum MessageCategory { Primary = 0, Social, Promotions, Uncategorized }

/// <summary>What a locally held message is waiting for. Stored as 'outbox', 'draft' and 'sent'.</summary>
public enum LocalMailKind { Outbox, Draft, Sent }

/// <summary>
/// Members take 0 to 3 in declared order, so inserting one shifts the numbers of those after it.
/// </summary>
public enum MessageSortField { Date, Sender, Subject, Size }

public enum SearchField { Anywhere, From, To, Subject }

/// <summary>A check's outcome, worst to best after Unknown: the better of two is their maximum.</summary>
public enum AuthVerdict { Unknown, Fail, Pass }

/// <summary>
/// No explicit values: None is 0, so a default-initialised field reads as None.
/// </summary>
public enum UnsubscribeAction { None, Email, Web }

public enum LookTipDecision { Never, Show, Wait }
