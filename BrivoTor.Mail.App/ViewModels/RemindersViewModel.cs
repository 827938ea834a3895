using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.ViewModels;

/// Drives the Reminders list.
public sealed partial class RemindersViewModel(ReminderService reminders, TimeProvider clock) : ObservableObject
{
    public ObservableCollection<DueReminder> Items { get; } = [];

    /// The durations the snooze control offers, the same ones a message's
    /// own snooze offers.
    public static IReadOnlyList<Option<TimeSpan>> SnoozeOptions { get; } =
    [
        new(TimeSpan.FromMinutes(5), "5 minutes"),
        new(TimeSpan.FromMinutes(10), "10 minutes"),
        new(TimeSpan.FromMinutes(15), "15 minutes"),
        new(TimeSpan.FromMinutes(30), "30 minutes"),
        new(TimeSpan.FromHours(1), "1 hour"),
        new(TimeSpan.FromHours(2), "2 hours"),
        new(TimeSpan.FromHours(4), "4 hours"),
        new(TimeSpan.FromDays(1), "1 day")
    ];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand), nameof(DismissCommand), nameof(SnoozeCommand))]
    public partial DueReminder? Selected { get; set; }

    [ObservableProperty]
    public partial Option<TimeSpan> SnoozeFor { get; set; } = SnoozeOptions[0];

    [ObservableProperty]
    public partial string? Status { get; private set; }

    /// A listed message was asked for: open it in the reader. (The reader,
    /// the read actions, belongs to the window; the view model only knows
    /// that one message was asked for.)
    public event Action<MessageSummary>? OpenRequested;

    /// Lists the given reminders in their order, keeping the selection on
    /// the same message where it is still listed.
    public void Update(IReadOnlyList<Reminder> due)
    {
        var keep = Selected?.Reminder.MessageKey;
        Items.Clear();

        var now = clock.GetUtcNow();
        foreach (var reminder in due)
        {
            // The overdue text is fixed at this moment and only advances on the next Update. A
            // reminder due in the future gives a negative span and so shows "Now".
            Items.Add(new(reminder, DueText(now - reminder.Due)));
        }

        // Falls back to the first row when the kept message is no longer listed; an empty list
        // leaves nothing selected, which disables Open, Dismiss and Snooze.
        Selected = Items.FirstOrDefault(i => i.Reminder.MessageKey == keep) ?? Items.FirstOrDefault();
        // A refreshed list drops any earlier status message.
        Status = null;
    }

    private bool HasSelection() => Selected != null;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Open() => TryOpen();

    /// Opens the selected reminder's message; false when it has gone or
    /// nothing is selected.
    public bool TryOpen()
    {
        if (Selected is { } item
            && reminders.MessageFor(item.Reminder) is { } message)
        {
            OpenRequested?.Invoke(message);

            return true;
        }

        Status = "That message isn't in your mailbox any more.";

        return false;
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Dismiss() => reminders.Dismiss([Selected!.Reminder]);

    /// Clears every waiting reminder that is not the important one: an
    /// important reminder stands until it is dismissed on its own.
    [RelayCommand]
    private void DismissAll()
    {
        var others = Items.Select(i => i.Reminder).Where(r => !r.Important).ToList();
        // Counts the important reminders left standing, e.g. 5 listed with 2 important dismisses 3
        // and keeps 2.
        var kept = Items.Count - others.Count;

        reminders.Dismiss(others);

        if (kept > 0)
        {
            Status = kept == 1
                ? "Dismissed, except the important one: dismiss it from its own row."
                : "Dismissed, except the important ones: each is dismissed on its own.";
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Snooze() => reminders.Snooze(Selected!.Reminder, clock.GetUtcNow() + SnoozeFor.Value);

    /// "3 minutes overdue", or "Now" for less than a minute.
    private static string DueText(TimeSpan overdue) => overdue.TotalMinutes switch
    {
        < 1 => "Now",
        < 60 => Plural((int) overdue.TotalMinutes, "minute") + " overdue",
        _ when overdue.TotalHours < 24 => Plural((int) overdue.TotalHours, "hour") + " overdue",
        _ => Plural((int) overdue.TotalDays, "day") + " overdue",
    };

    private static string Plural(int n, string unit) => n == 1 ? "1 " + unit : $"{n} {unit}s";
}

/// One reminder as listed: which message, and how long overdue ("5 hours
/// overdue").
public sealed record DueReminder(Reminder Reminder, string DueText);
