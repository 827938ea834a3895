/*
 * Keeps two per-account allowlists for remote content: single messages in remote_content and
 * sender addresses in remote_content_senders. Allow and AllowSender upsert a row and clear any
 * tombstone, and the Is… checks count only live rows. RemoveAccount hard-deletes both lists in one
 * transaction. Each write reports a RemoteContentAllowlist change on the shared database.
 */
using Dapper;

using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.SettingsSync;

namespace BrivoTor.Mail.Data;

public sealed class RemoteContentStore : IRemoteContentStore
{
	private readonly UserDatabase _db;

	public RemoteContentStore(UserDatabase db) => _db = db;

	public bool IsAllowed(string accountId, string messageKey)
	{
		using var c = _db.Open();
		// EXISTS yields 0 or 1, so the comparison is true only for a live matching row.
		return c.ExecuteScalar<long>(
			"SELECT EXISTS (SELECT 1 FROM remote_content WHERE account_id = @accountId AND message_key = @messageKey AND deleted = 0)",
			new { accountId, messageKey }) == 1;
	}

	public void Allow(string accountId, string messageKey)
	{
		using var c = _db.Open();
		// Allowing twice is harmless: the conflict path only bumps version, updated_utc and
		// device_id.
		c.Execute(
			"""
			INSERT INTO remote_content (id, account_id, message_key, created_utc, updated_utc, device_id, version)
			VALUES (@id, @accountId, @messageKey, @now, @now, @DeviceId, 1)
			ON CONFLICT (account_id, message_key) DO UPDATE SET
			    deleted = 0, updated_utc = excluded.updated_utc, device_id = excluded.device_id, version = version + 1
			""",
			new { id = Guid.NewGuid().ToString(), accountId, messageKey, now = _db.Stamp(), _db.DeviceId });
		_db.NotifyChanged(UserDataKinds.RemoteContentAllowlist);
	}

	public bool IsSenderAllowed(string accountId, string address)
	{
		using var c = _db.Open();
		// The address is matched exactly as passed, with no trimming or lowercasing here, unlike
		// PrimarySenderStore and RecipientStore.
		return c.ExecuteScalar<long>(
			"SELECT EXISTS (SELECT 1 FROM remote_content_senders WHERE account_id = @accountId AND address = @address AND deleted = 0)",
			new { accountId, address }) == 1;
	}

	public void AllowSender(string accountId, string address)
	{
		using var c = _db.Open();
		c.Execute(
			"""
			INSERT INTO remote_content_senders (id, account_id, address, created_utc, updated_utc, device_id, version)
			VALUES (@id, @accountId, @address, @now, @now, @DeviceId, 1)
			ON CONFLICT (account_id, address) DO UPDATE SET
			    deleted = 0, updated_utc = excluded.updated_utc, device_id = excluded.device_id, version = version + 1
			""",
			new { id = Guid.NewGuid().ToString(), accountId, address, now = _db.Stamp(), _db.DeviceId });
		_db.NotifyChanged(UserDataKinds.RemoteContentAllowlist);
	}

	public void RemoveAccount(string accountId)
	{
		using var c = _db.Open();
		// Both allowlists, in one transaction.
		using var t = c.BeginTransaction();
		foreach (string table in new[] { "remote_content", "remote_content_senders" })
		{
			// Tables fixed above (not user input).
			c.Execute("DELETE FROM " + table + " WHERE account_id = @accountId", new { accountId }, transaction: t);
		}
		// Committing before notifying means nothing is reported if either delete throws, since the
		// uncommitted transaction rolls back on dispose.
		t.Commit();
		_db.NotifyChanged(UserDataKinds.RemoteContentAllowlist);
	}
}
