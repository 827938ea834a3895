using System.Globalization;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>One row of the message list: the summary plus its display text and formatted dates.</summary>
public sealed record MessageRow(
    MessageSummary Message,
    string Correspondent, // what the list's second line shows: sender, or recipients in Sent/Drafts
    string DateText,
    string Group,         // empty when the view is ungrouped
    bool IsPinned,
    Reminder? Reminder,
    string? FolderName)   // set only in cross-folder results
{
  /// Group heading for pinned rows.
  public const string PinnedGroup = "Pinned";

  /// <summary>
  /// Builds the row for one message. With byDue and a reminder, the reminder's due time drives the
  /// date text and the group. Otherwise the received date and the view's grouping do.
  /// </summary>
  public static MessageRow Create(MessageSummary m, MailFolder folder, ViewSettings view, bool pinned,
                                  Reminder? reminder, DateTime now, CultureInfo culture, string? folderName = null,
                                  bool byDue = false)
  {
    // Sent and Drafts show recipients. A blank value gets a placeholder, so the line and any
    // sender group are never empty.
    var correspondent = folder.ShowsRecipients
        ? (string.IsNullOrWhiteSpace(m.ToDisplay) ? "(no recipients)" : m.ToDisplay)
        : (string.IsNullOrWhiteSpace(m.Sender) ? "(unknown sender)" : m.Sender);
    // Reminder folders show the due date instead of the received date.
    string text;
    DateTime local;
    if (byDue && reminder is not null)
    {
      local = reminder.Due.LocalDateTime;
      // Looks ahead rather than back. For example, a reminder due in three days shows weekday and
      // time, one due in ten days shows the full short date and time, and an overdue one from an
      // earlier day also gets the full form.
      text = local.Date == now.Date ? local.ToString("t", culture)
          : local.Date < now.Date.AddDays(7) && local > now ? local.ToString("ddd", culture) + " " + local.ToString("t", culture)
          : local.ToString("g", culture);
      // Reminder rows always group by due date. Pinned placement and view.GroupBy don't apply
      // here.
      return new(m, correspondent, text, DueGroups.Of(local, now, culture), pinned, reminder, folderName);
    }
    // A date later than now on an earlier day misses the weekday branch, which needs local <= now,
    // and gets the short date.
    local = m.Date.LocalDateTime;
    // Compact like the inbox: a time today, a short weekday this week, else a short date.
    text = local.Date == now.Date ? local.ToString("t", culture)
        : local.Date > now.Date.AddDays(-7) && local <= now ? local.ToString("ddd", culture) + " " + local.ToString("t", culture)
        : local.ToString("d", culture);
    // Pinned-at-top wins over any grouping. Sender grouping uses the correspondent, so Sent and
    // Drafts group by recipients.
    var group = pinned && view.Pinned == PinnedPlacement.Top ? PinnedGroup
        : view.GroupBy switch
        {
          MessageGrouping.Date => DateGroups.Of(local, now, culture),
          MessageGrouping.Sender => correspondent,
          _ => ""
        };
    return new(m, correspondent, text, group, pinned, reminder, folderName);
  }

  public string Subject => Subjects.Display(Message.Subject);
  public string Preview => Message.Preview;
  public bool IsUnread => Message.IsUnread;
  public bool IsFlagged => Message.Flags.HasFlag(MessageFlags.Flagged);
  public bool IsAnswered => Message.Flags.HasFlag(MessageFlags.Answered);
  public bool HasReminder => Reminder is not null;
  public bool IsImportant => Reminder?.Important == true;
  public DateTimeOffset? ReminderDue => Reminder?.Due;
  public string? ReminderText => Reminder is null
      ? null
      : $"{(Reminder.Important ? "Important reminder" : "Reminder")}: {Reminder.Due.LocalDateTime.ToString("ddd", CultureInfo.CurrentCulture)} {Reminder.Due.LocalDateTime.ToString("g", CultureInfo.CurrentCulture)}";
  public bool HasAttachments => Message.HasAttachments;

  /// What a screen reader announces for the row.
  public string AccessibleName =>
      $"{(IsUnread ? "Unread, " : "")}{(IsPinned ? "Pinned, " : "")}{(IsFlagged ? "Flagged, " : "")}{(IsImportant ? "Has important reminder, " : HasReminder ? "Has reminder, " : "")}{Correspondent}, {Subject}, {DateText}{(HasAttachments ? ", has attachments" : "")}";
}
