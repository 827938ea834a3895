namespace BrivoTor.Mail.App.Views;

/// <summary>
/// What the reminder dialog was told: the wall-clock time to come due (null clears the reminder),
/// whether it is important, and the note that goes with it.
/// </summary>
public sealed record ReminderChoice(DateTime? At, bool Important, string Note);
