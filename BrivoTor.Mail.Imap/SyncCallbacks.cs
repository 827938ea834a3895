/*
 * Bundles eight delegates into one record, each passing folder, message, status, activity,
 * reachability, quota, new-mail or change-outcome data.
 */
using System;
using System.Collections.Generic;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// Record equality means two instances compare equal only when every delegate compares equal.
/// </summary>
sealed record SyncCallbacks(
    Action FoldersChanged,
    Action<long> MessagesChanged,
    Action<string, AccountProblem?> StatusChanged,
    Action<string, string?> Activity,
    Action<string, string?> Reachable,
    Action<string, MailboxQuota?> Quota,
    Action<string, IReadOnlyList<NewMessage>> NewMail,
    Action<ChangeOutcome> ChangeFinished);
