using System.Windows;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Services;

public static class DeleteConfirmation
{
    // Whether to go ahead. An item is its message and what it would lose: an important
    // reminder asks for typed confirmation; a pin, flag or reminder just goes with it.
    public static bool Ask(bool permanent, IReadOnlyList<(MessageSummary Message, bool Pinned, Reminder? Reminder)> items)
    {
        // Any important reminder takes precedence, and the typed dialog replaces the ordinary one
        // entirely.
        var important = items.Where(i => i.Reminder?.Important == true).Select(i => i.Reminder!).ToList();
        if (important.Count > 0) return AskTyped(permanent, items.Count, important);

        // Say why, because the pin disappearing afterwards is otherwise confusing. A reminder
        // names itself, even a non-important one.
        var flagged = items.Count(i => Marks(i).Count > 0);

        // Deleting permanently is irreversible, a flag or a reminder and all, so say so even when
        // nothing was flagged. Trashing isn't, so it asks only when something is marked.
        if (!permanent && flagged == 0) return true;

        bool one = items.Count == 1;
        string text = permanent
            ? (one ? "Delete this message permanently? It can't be recovered."
                   : $"Delete these {items.Count} messages permanently? They can't be recovered.")
            : (one ? $"This message has {Join(Marks(items[0]))}. Move it to Trash anyway?"
                   : (flagged == items.Count ? "These messages" : $"{flagged} of these messages") +
                     " have pins, flags or reminders. Move them to Trash anyway?");
        if (permanent && flagged > 0)
            text += one ? " Its pin, flag or reminder goes with it."
                        : $" {flagged} of them have pins, flags or reminders.";
        if (!permanent && items.Any(i => i.Reminder is not null))
            text += "\n\nA reminder stays quiet while its message is in Trash, and comes back if the message is moved out.";

        // For permanent deletion the default result is Cancel, so a reflexive Enter doesn't
        // destroy mail.
        return Dialogs.Show(text, "Delete",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning,
            permanent ? MessageBoxResult.Cancel : MessageBoxResult.None) == MessageBoxResult.OK;
    }

    /// <summary>
    /// Order is pin, flag, reminder, and the message text follows that order.
    /// </summary>
    static List<string> Marks((MessageSummary Message, bool Pinned, Reminder? Reminder) item)
    {
        var marks = new List<string>();
        if (item.Pinned) marks.Add("a pin");
        if (item.Message.Flags.HasFlag(MessageFlags.Flagged)) marks.Add("a flag");
        if (item.Reminder is not null) marks.Add("a reminder");
        return marks;
    }

    /// <summary>
    /// Needs at least one mark. Three marks give "a pin, a flag and a reminder"; two give "a pin
    /// and a reminder".
    /// </summary>
    static string Join(List<string> marks) => marks.Count == 1
        ? marks[0]
        : string.Join(", ", marks.Take(marks.Count - 1)) + " and " + marks[^1];

    // Makes the user type a word before deleting. A single message is named by its reminder's
    // subject.
    static bool AskTyped(bool permanent, int count, IReadOnlyList<Reminder> important)
    {
        // Count is every item being deleted, and only some of them may have important reminders,
        // for example "2 of these 5 messages".
        bool one = count == 1;
        string text = one
            ? $"\"{important[0].Subject}\" has an important reminder. Deleting the message dismisses the reminder too."
            : (important.Count == count ? "These messages" : $"{important.Count} of these {count} messages") +
              " have important reminders. Deleting them dismisses the reminders too.";
        if (permanent) text += one ? " The message can't be recovered." : " The messages can't be recovered.";
        text += one ? " Do this only if it's done." : " Do this only if they're done.";

        string title = one ? "Delete message with important reminder" : "Delete messages with important reminders";
        string button = permanent ? "Delete forever" : "Delete";
        // Goes ahead only when the user types DISMISS.
        return new Views.TypedConfirmDialog { Owner = Dialogs.ActiveWindow() }.Ask(title, text, button, "DISMISS");
    }
}
