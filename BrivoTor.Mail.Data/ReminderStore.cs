/*
 * Persists one reminder per account and message key in reminders, as synced rows with tombstones.
 * Set upserts and clears any tombstone, Remove tombstones, and RemoveAccount deletes the account's
 * rows outright; each write reports a Reminders change on the shared database. Reads map rows
 * through Row, which drops any row whose due time won't parse.
 */
using System.Globalization;

using Dapper;

using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.SettingsSync;

namespace BrivoTor.Mail.Data;

public sealed class ReminderStore : IReminderStore
{
	private readonly UserDatabase _db;

	public ReminderStore(UserDatabase db) => _db = db;

	public IReadOnlyList<Reminder> GetAll()
	{
		using var c = _db.Open();
		// Set writes due_utc as round-trip UTC text, so ordering by the string follows time order
		// for rows it wrote; unparsable rows are skipped rather than failing the list.
		return c.Query<Row>("SELECT * FROM reminders WHERE deleted = 0 ORDER BY due_utc")
			.Select(r => r.ToReminder()).OfType<Reminder>().ToList();
	}

	public Reminder? Get(string accountId, string messageKey)
	{
		using var c = _db.Open();
		// Returns null when no live row exists, and also when that row's due time won't parse.
		return c.QuerySingleOrDefault<Row>(
			"SELECT * FROM reminders WHERE account_id = @accountId AND message_key = @messageKey AND deleted = 0",
			new { accountId, messageKey })?.ToReminder();
	}

	public void Set(Reminder reminder)
	{
		using var c = _db.Open();
		// Due is converted to UTC before formatting, so a reminder due 09:00 +02:00 is stored as
		// 07:00Z; the time zone id is kept beside it.
		c.Execute(
			"""
			INSERT INTO reminders (id, account_id, message_key, due_utc, time_zone, subject, sender, important, note,
			                       created_utc, updated_utc, device_id, version)
			VALUES (@id, @AccountId, @MessageKey, @due, @TimeZoneId, @Subject, @Sender, @important, @Note, @now, @now, @DeviceId, 1)
			ON CONFLICT (account_id, message_key) DO UPDATE SET
			    due_utc = excluded.due_utc, time_zone = excluded.time_zone,
			    subject = excluded.subject, sender = excluded.sender, important = excluded.important, note = excluded.note,
			    updated_utc = excluded.updated_utc, device_id = excluded.device_id,
			    version = version + 1, deleted = 0
			""",
			new
			{
				id = Guid.NewGuid().ToString(),
				reminder.AccountId, reminder.MessageKey,
				due = reminder.Due.UtcDateTime.ToString("O"),
				reminder.TimeZoneId, reminder.Subject, reminder.Sender,
				important = reminder.Important ? 1 : 0,
				reminder.Note,
				now = _db.Stamp(), _db.DeviceId,
			});
		_db.NotifyChanged(UserDataKinds.Reminders);
	}

	public void Remove(string accountId, string messageKey)
	{
		using var c = _db.Open();
		c.Execute(
			"""
			UPDATE reminders SET deleted = 1, updated_utc = @now, device_id = @DeviceId, version = version + 1
			WHERE account_id = @accountId AND message_key = @messageKey AND deleted = 0
			""",
			new { accountId, messageKey, now = _db.Stamp(), _db.DeviceId });
		_db.NotifyChanged(UserDataKinds.Reminders);
	}

	public void RemoveAccount(string accountId)
	{
		using var c = _db.Open();
		// Hard delete, unlike Remove: the rows vanish instead of becoming tombstones.
		c.Execute("DELETE FROM reminders WHERE account_id = @accountId", new { accountId });
		_db.NotifyChanged(UserDataKinds.Reminders);
	}

	private sealed class Row
	{
		public string AccountId { get; init; } = "";
		public string MessageKey { get; init; } = "";
		public string DueUtc { get; init; } = "";
		public string TimeZone { get; init; } = "";
		public string Subject { get; init; } = "";
		public string Sender { get; init; } = "";
		public long Important { get; init; }
		public string Note { get; init; } = "";

		/// <summary>
		/// AssumeUniversal treats a due string without an offset as UTC.
		/// </summary>
		public Reminder? ToReminder() => DateTimeOffset.TryParse(
			DueUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var due)
			? new Reminder(AccountId, MessageKey, due, TimeZone, Subject, Sender, Important != 0, Note)
			: null;
	}
}
