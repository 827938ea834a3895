/*  A reminder — a message parked for a moment, with the moment.
 *
 *  Own records rather than an IMAP extension, the same as a saved search:
 *  there is no portable way to say "show this again on Tuesday", and an
 *  extension held by one server is a feature nobody else can have.
 */
using System;

namespace BrivoTor.Mail.Core.Mail;

/// <summary>The message, and what a reminder needs to say about it without
/// asking the server again: the list shows these, and the alert that
/// comes due quotes them too.</summary>
public sealed record Reminder(
    string AccountId,
    string MessageKey,
    DateTimeOffset Due,
    string TimeZoneId,
    string Subject,
    string Sender,
    bool Important = false,
    string Note = "");
