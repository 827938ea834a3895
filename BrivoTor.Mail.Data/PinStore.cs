using Dapper;

using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.SettingsSync;

namespace BrivoTor.Mail.Data;

public sealed class PinStore : IPinStore
{
	private readonly UserDatabase _db;

	public PinStore(UserDatabase db)
	{
		_db = db;
		// Pin changes made elsewhere (another process, the settings round trip) reach the open views
		// through the shared database. Our own writes raise Changed directly, hence the origin filter.
		db.Changed += change =>
		{
			if (change.Origin == ChangeOrigin.Sync && change.Kinds.HasFlag(UserDataKinds.Pins)) Changed?.Invoke();
		};
	}

	/// <summary>Fires after a pin changes, here or elsewhere - the open views re-read their cached state.</summary>
	public event Action? Changed;

	/// <summary>
	/// Tombstoned pins are left out.
	/// </summary>
	public IReadOnlySet<string> GetPinned(string accountId)
	{
		using var c = _db.Open();
		return c.Query<string>(
			"SELECT message_key FROM pins WHERE account_id = @accountId AND deleted = 0",
			new { accountId }).ToHashSet();
	}

	/// <summary>
	/// The first pin of a key inserts version 1; every later toggle keeps the row's id and created
	/// time and bumps version.
	/// </summary>
	public void SetPinned(string accountId, string messageKey, bool pinned)
	{
		using var c = _db.Open();
		c.Execute(
			"""
			INSERT INTO pins (id, account_id, message_key, created_utc, updated_utc, device_id, version, deleted)
			VALUES (@id, @accountId, @messageKey, @now, @now, @DeviceId, 1, @deleted)
			ON CONFLICT (account_id, message_key) DO UPDATE SET
			    deleted = excluded.deleted, updated_utc = excluded.updated_utc,
			    device_id = excluded.device_id, version = version + 1
			""",
			new
			{
				id = Guid.NewGuid().ToString(),
				accountId,
				messageKey,
				now = _db.Stamp(),
				_db.DeviceId,
				deleted = !pinned, // the tombstone keeps the pin from resurfacing when a not-yet-synced pull re-sends it
			});
		// Raised directly for the views; the Local-origin change published next is ignored by this
		// store's own handler.
		Changed?.Invoke();
		_db.NotifyChanged(UserDataKinds.Pins);
	}

	public void RemoveAccount(string accountId)
	{
		using var c = _db.Open();
		// Deletes outright, tombstones included, so these rows drop out of the next export.
		c.Execute("DELETE FROM pins WHERE account_id = @accountId", new { accountId });
		Changed?.Invoke();
		_db.NotifyChanged(UserDataKinds.Pins);
	}
}
