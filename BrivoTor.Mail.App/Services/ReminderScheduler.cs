using System.Media;
using System.Windows;
using System.Windows.Threading;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Keeps one reminders window open while anything is due, refreshing it and playing one sound when a
/// reminder comes due that wasn't already announced.
/// </summary>
/// <remarks>
/// Checks on a timer as well as on every change, because time passing is what makes a reminder due.
/// One window holds every notice.
/// </remarks>
public sealed class ReminderScheduler
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Due is part of the key, so a reminder moved to a new time is announced again when it comes
    /// due.
    /// </summary>
    private readonly HashSet<(string AccountId, string Key, DateTimeOffset Due)> _announced = [];
    private RemindersWindow? _window;

    public ReminderScheduler(ReminderService reminders, Func<RemindersWindow> windows)
    {
        _reminders = reminders;
        _windows = windows;
        Due = [];
    }

    /// <summary>What's due and undealt with — the toolbar's state, kept whether or not the window is open.</summary>
    public IReadOnlyList<Reminder> Due { get; private set; }

    /// <summary>Fires whenever what's due has changed — which isn't every check.</summary>
    public event Action? DueChanged;

    public void Start()
    {
        _timer.Tick += (_, _) => Check();
        _reminders.Changed += Check;
        _timer.Start();
        Check();
    }

    private void Check()
    {
        var due = _reminders.Due();
        // Importance is part of the comparison, so a change in it alone still raises DueChanged.
        var changed = !Identities(due).SetEquals(Identities(Due));
        // Due is assigned before the event fires, so handlers read the new list.
        Due = due;
        if (changed)
        {
            DueChanged?.Invoke();
        }
        // Entries that are no longer due are dropped, so the same reminder returning later sounds
        // again.
        _announced.RemoveWhere(a => !due.Any(r => (r.AccountId, r.MessageKey, r.Due) == a));

        var toAnnounce = false;
        var important = false;
        foreach (var reminder in due)
        {
            if (!_announced.Add((reminder.AccountId, reminder.MessageKey, reminder.Due))) { continue; }
            toAnnounce = true;
            important |= reminder.Important;
        }

        // Closing raises Closed, which clears _window. The return means no sound plays for an
        // empty list.
        if (_window is { } window && due.Count is 0) { window.Close(); return; }
        // A window that is already open is refreshed on every check. It only opens by itself when
        // something new comes due.
        if (_window is not null || toAnnounce)
        {
            ShowWindow(due);
            // One sound per check, however many reminders came due. Any important one picks the
            // louder sound.
            if (important) { SystemSounds.Hand.Play(); }
            else if (toAnnounce) { SystemSounds.Exclamation.Play(); }
        }

        static (string, string, DateTimeOffset, bool) Identity(Reminder r) => (r.AccountId, r.MessageKey, r.Due, r.Important);
        static HashSet<(string, string, DateTimeOffset, bool)> Identities(IReadOnlyList<Reminder> reminders) =>
            reminders.Select(Identity).ToHashSet();
    }

    /// <summary>Shows the due reminders on demand — if there are none, does nothing rather than summoning an empty window.</summary>
    public void Show()
    {
        if (Due.Count > 0) { ShowWindow(Due); }
    }

    private void ShowWindow(IReadOnlyList<Reminder> due)
    {
        if (_window is null)
        {
            _window = _windows();
            // Once the user closes it, the next announcement builds a fresh window.
            _window.Closed += (_, _) => _window = null;
        }
        _window.ShowDue(due);
    }

    private readonly ReminderService _reminders;
    private readonly Func<RemindersWindow> _windows;
}
