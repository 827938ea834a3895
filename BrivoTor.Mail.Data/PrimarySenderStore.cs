/*
 * Keeps a synced list of addresses in primary_senders, each stored trimmed and lowercased. Add
 * upserts on the address and reports a PrimarySenders change on the shared database; Addresses
 * returns every row not tombstoned.
 */
using Dapper;

using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.SettingsSync;

namespace BrivoTor.Mail.Data;

public sealed class PrimarySenderStore : IPrimarySenderStore
{
	private readonly UserDatabase _db;

	public PrimarySenderStore(UserDatabase db) => _db = db;

	public void Add(string address)
	{
		var normalized = address.Trim().ToLowerInvariant();
		if (normalized.Length == 0) return;
		using var c = _db.Open();
		// Re-adding a removed address resurfaces it (the ON CONFLICT update clears the tombstone).
		c.Execute(
			"""
			INSERT INTO primary_senders (id, address, created_utc, updated_utc, device_id, version)
			VALUES (@id, @address, @now, @now, @DeviceId, 1)
			ON CONFLICT (address) DO UPDATE SET
			    deleted = 0, updated_utc = excluded.updated_utc, device_id = excluded.device_id, version = version + 1
			""",
			new { id = Guid.NewGuid().ToString(), address = normalized, now = _db.Stamp(), _db.DeviceId });
		_db.NotifyChanged(UserDataKinds.PrimarySenders);
	}

	public IReadOnlyList<string> Addresses()
	{
		using var c = _db.Open();
		return c.Query<string>("SELECT address FROM primary_senders WHERE deleted = 0").ToList();
	}
}
