using System.Windows;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Services;

/// <summary>Sets, clears, and removes message reminders, and decides which have come due.</summary>
/// <remarks>
/// A reminder stands on its own — its message needn't be on this machine — so <see cref="For"/> is a
/// lookup rather than a property of a loaded row.
/// </remarks>
public sealed class ReminderService(
    IReminderStore store,
    IMailCache mail,
    Func<ReminderDialog> dialogs,
    Func<TypedConfirmDialog> confirms,
    TimeProvider clock,
    IReachability reachability)
{
    /// <summary>
    /// When each reminder's message was first found missing, keyed by account and message key. It
    /// lives in memory only, so a restart starts the margin again.
    /// </summary>
    private readonly Dictionary<(string, string), DateTimeOffset> _missingSince = [];

    /// <summary>Fires after anything that changes what's due, so any toolbar can refresh its state.</summary>
    public event Action? Changed;

    /// <summary>For callers that change a reminder themselves, e.g. snoozing from the notification.</summary>
    public void NotifyChanged() => Changed?.Invoke();

    /// <summary>The message's reminder, whether or not it's in the loaded list.</summary>
    public Reminder? For(MessageSummary message)
    {
        var account = AccountOf(message);
        return account is null ? null : store.Get(account, MessageKey.Of(message));
    }

    /// <summary>
    /// Reminders whose time has come and that haven't been dismissed — a snooze moves the time past
    /// now, so they drop off this list until then. A reminder whose message is gone is removed rather
    /// than shown, but only once its account is reachable and the message has been missing for a
    /// margin, and shown until then — the cache is what says the message is missing, and the cache is
    /// also what an offline machine shows.
    /// </summary>
    /// <remarks>A message whose identity is a stand-in is never declared missing, and neither is an important reminder's.</remarks>
    public IReadOnlyList<Reminder> Due()
    {
        var now = clock.GetUtcNow();
        var due = new List<Reminder>();
        foreach (var reminder in store.GetAll().Where(r => r.Due <= now))
        {
            // Important reminders skip Locate, so they never count as missing and are never
            // removed here.
            var whereabouts = reminder.Important ? Whereabouts.Unknown : Locate(reminder);
            var id = (reminder.AccountId, reminder.MessageKey);
            switch (whereabouts)
            {
                // A message in Trash resets the missing clock, and its reminder isn't returned,
                // though it stays in the store.
                case Whereabouts.InTrash:
                    _missingSince.Remove(id);
                    break;
                case Whereabouts.Missing:
                    if (reachability.IsReachable(reminder.AccountId))
                    {
                        // A first sighting defaults to now, so the difference is zero and nothing
                        // is removed. With a 7-day margin, a message first missed on day 0 is
                        // cleared on a call on day 7 or later.
                        if (now - _missingSince.GetValueOrDefault(id, now) >= PurgeAfter)
                        {
                            store.Remove(reminder.AccountId, reminder.MessageKey);
                            _missingSince.Remove(id);
                            Log.Info("Reminder cleared: its message has been deleted.");
                            // Breaking here skips due.Add, so a removed reminder is not returned.
                            break;
                        }
                        else { _missingSince.TryAdd(id, now); }
                    }
                    // While the account is unreachable, a missing message's reminder is still
                    // shown, and any recorded time is kept.
                    due.Add(reminder);
                    break;
                default:
                    _missingSince.Remove(id);
                    due.Add(reminder);
                    break;
            }
        }
        return due;
    }

    /// <summary>Where a reminder's message is, judged from the cached message with its id and that message's folder.</summary>
    private Whereabouts Locate(Reminder reminder)
    {
        // A hash key isn't looked up by message id, so it is never judged missing or in Trash.
        if (MessageKey.IsHash(reminder.MessageKey)) { return Whereabouts.Unknown; }
        var message = MessageFor(reminder);
        if (message is null) { return Whereabouts.Missing; }
        var folder = mail.GetFolder(message.FolderId);
        // A folder that isn't in the cache counts as Present.
        return folder is { Role: FolderRole.Trash } ? Whereabouts.InTrash : Whereabouts.Present;
    }

    /// <summary>
    /// Opens the set/clear dialog for the given messages. For a single one it's prefilled with the
    /// message's own reminder; for several it starts blank and applies to all — a common time and note
    /// across them all, or clears for all, is why showing one message's value would mislead. The prompt
    /// goes in <see cref="Window.Owner"/> — see <see cref="Dialogs.ActiveWindow"/>.
    /// </summary>
    public void Prompt(IReadOnlyList<MessageSummary> messages)
    {
        if (messages.Count is 0) { return; }
        var dialog = dialogs();
        dialog.Owner = ActiveWindow();
        var choice = dialog.Ask(messages.Count is 1 ? For(messages[0]) : null);
        if (choice is null) { return; }

        foreach (var message in messages)
        {
            var account = AccountOf(message);
            if (account is null) { continue; }
            var key = MessageKey.Of(message);
            if (choice.At is { } at)
            {
                var existing = store.Get(account, key);
                // For several messages, an existing important flag survives an unticked box. For a
                // single message the prefilled dialog's value replaces it.
                var important = choice.Important || (messages.Count > 1 && existing?.Important is true);
                // An empty note applied to several messages keeps each reminder's own note. For a
                // single message, an empty note clears it.
                var note = choice.Note.Length > 0 || messages.Count is 1 ? choice.Note : existing?.Note ?? "";
                var zone = TimeZoneInfo.Local;
                store.Set(new Reminder(account, key, ReminderTimes.ToMoment(at, zone), zone.Id, Subject(message), message.Sender, important, note));
            }
            else if (store.Get(account, key) is { } previous)
            {
                // Clearing needs typed confirmation when the reminder is important or the dialog
                // marked it important. Declining leaves the reminder in place.
                if ((!previous.Important && !choice.Important) || ConfirmDismiss(previous)) { store.Remove(account, key); }
            }
        }
        // Fires even when no reminder actually changed.
        Changed?.Invoke();
    }

    public void Snooze(Reminder reminder, DateTimeOffset until)
    {
        store.Set(reminder with { Due = until });
        Changed?.Invoke();
    }

    public void Dismiss(IEnumerable<Reminder> reminders, bool asked = false)
    {
        foreach (var reminder in reminders)
        {
            // With asked set, no reminder in the batch is confirmed, important or not.
            if (asked || !reminder.Important || ConfirmDismiss(reminder)) { store.Remove(reminder.AccountId, reminder.MessageKey); }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// The important reminders whose messages are among <paramref name="messages"/>, each attributed
    /// to its own message so the caller can say which it is asking about — or nothing where no such
    /// reminder stands.
    /// </summary>
    public IReadOnlyList<Reminder> ImportantAmong(IReadOnlyList<MessageSummary> messages)
    {
        // ToDictionary throws if two reminders share an account and key. Removing each match means
        // a message listed twice yields its reminder once.
        var important = store.GetAll().Where(r => r.Important).ToDictionary(r => (r.AccountId, r.MessageKey));
        if (important.Count is 0) { return []; }
        var found = new List<Reminder>();
        foreach (var message in messages)
        {
            var account = AccountOf(message);
            if (account is not null && important.Remove((account, MessageKey.Of(message)), out var reminder)) { found.Add(reminder); }
        }
        return found;
    }

    private bool ConfirmDismiss(Reminder reminder)
    {
        var dialog = confirms();
        dialog.Owner = ActiveWindow();
        return dialog.Ask("Dismiss important reminder", $"\"{reminder.Subject}\" was marked important. Dismiss it only if it's done.", "Dismiss", "DISMISS");
    }

    private static Window? ActiveWindow() => Dialogs.ActiveWindow();

    /// <summary>The live row a reminder refers to, if its message is currently in view — for its reply/forward actions.</summary>
    public MessageSummary? MessageFor(Reminder reminder) => mail.FindByMessageId(reminder.AccountId, reminder.MessageKey);

    private string? AccountOf(MessageSummary message) => mail.GetFolder(message.FolderId)?.AccountId;

    private static string Subject(MessageSummary m) => Subjects.Display(m.Subject);

    /// <summary>How long a reminder's message may be missing, with its account reachable, before the reminder is cleared.</summary>
    private static readonly TimeSpan PurgeAfter = TimeSpan.FromDays(7);

    private enum Whereabouts
    {
        Present,
        InTrash,
        Missing,
        Unknown,
    }
}
