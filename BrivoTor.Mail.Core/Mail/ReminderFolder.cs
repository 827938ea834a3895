/*  The reminder pseudo-folders.
 * 
 *  One for a single account, and one listing them all.
 */
namespace BrivoTor.Mail.Core.Mail;

public static class ReminderFolder
{
    /// <summary>
    /// The ids are negative like LocalMail.OutboxFolderId (-1). They are distinct from it and from
    /// each other, and real folders are stored positive.
    /// </summary>
    public const long Id = -2;
    public const long AllId = -3;

    /// <summary>
    /// UnreadCount carries the due count so the badge shows what needs attention; MessageCount
    /// holds all pending.
    /// </summary>
    public static MailFolder Of(string accountId, int pending, int due) => new(
        Id: Id,
        AccountId: accountId,
        Path: "\x01" + "Reminders",
        Name: "Reminders",
        ParentPath: null,
        Role: FolderRole.Reminders,
        UnreadCount: due,
        Selectable: true,
        MessageCount: pending);

    /// <summary>
    /// A null folder gives false.
    /// </summary>
    public static bool IsAll(MailFolder? folder) => folder?.Id == AllId;

    /// <summary>All of them, across every account: a reminder is about the
    /// user, not about an address, so keeping them apart by the account
    /// they were made from is a detail no list should impose.</summary>
    public static MailFolder All { get; } = new(
        Id: AllId,
        AccountId: "",
        Path: "\x01" + "All reminders",
        Name: "All reminders",
        ParentPath: null,
        Role: FolderRole.Reminders,
        UnreadCount: 0,
        Selectable: true,
        MessageCount: 0);
}
