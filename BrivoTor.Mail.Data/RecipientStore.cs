/*
 * Records the addresses mail was sent to and ranks them as typing suggestions. Remember upserts
 * each recipient in one transaction, counts sends, and tombstones rows whose last send is older
 * than Retention. Suggest filters live rows by prefix and orders them in memory by a send count
 * that decays with age. Forget tombstones one address, and every write reports a Recipients change
 * on the shared database.
 */
using Dapper;

using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.SettingsSync;

namespace BrivoTor.Mail.Data;

public sealed class RecipientStore(UserDatabase db, TimeProvider clock) : IRecipientStore, IAddressSuggestions
{
	/// <summary>How long an address stays a suggestion after its last send; older rows are tombstoned on
	/// the next send.</summary>
	public static readonly TimeSpan Retention = TimeSpan.FromDays(365);

	/// <summary>After 30 days a send counts half.</summary>
	private const double HalfLifeDays = 30;

	public void Remember(IEnumerable<EmailAddress> recipients)
	{
		// last_sent_utc and the retention cutoff come from the injected clock, while updated_utc
		// takes the database's stamp.
		var now = clock.GetUtcNow();
		var stamp = db.Stamp();
		using var c = db.Open();
		using var t = c.BeginTransaction();
		// Distinct by lowercased address, so the same address twice in one send counts once.
		foreach (var r in recipients.DistinctBy(r => r.Address.ToLowerInvariant()))
		{
			// A tombstoned address restarts its count at 1 rather than resuming the old one, and
			// an empty incoming name keeps the stored name.
			c.Execute(
				"""
				INSERT INTO recipients (id, address, name, send_count, last_sent_utc, created_utc, updated_utc, device_id, version)
				VALUES (@id, @address, @name, 1, @now, @now, @stamp, @DeviceId, 1)
				ON CONFLICT (address) DO UPDATE SET
				    name = CASE WHEN excluded.name <> '' THEN excluded.name ELSE name END,
				    send_count = CASE WHEN deleted = 1 THEN 1 ELSE send_count + 1 END,
				    last_sent_utc = excluded.last_sent_utc, deleted = 0,
				    updated_utc = excluded.updated_utc, device_id = excluded.device_id, version = version + 1
				""",
				new
				{
					id = Guid.NewGuid().ToString(),
					address = r.Address.Trim().ToLowerInvariant(),
					name = r.Name?.Trim() ?? "",
					now = now.ToString("O"),
					stamp,
					db.DeviceId,
				}, transaction: t);
		}
		// Tombstone anything past the retention window on every send.
		c.Execute("""
			UPDATE recipients SET deleted = 1, updated_utc = @stamp, device_id = @DeviceId, version = version + 1
			WHERE deleted = 0 AND last_sent_utc < @cutoff
			""", new { stamp, cutoff = (now - Retention).ToString("O"), db.DeviceId }, transaction: t);
		t.Commit();
		db.NotifyChanged(UserDataKinds.Recipients);
	}

	public IReadOnlyList<AddressSuggestion> Suggest(string typed, int max)
	{
		typed = typed.Trim();
		// A max of zero or less returns nothing without opening the database; an empty typed
		// string makes the filter true for every live row within retention.
		if (max <= 0) return [];
		var now = clock.GetUtcNow();
		// Escape the wildcards so typed "%" or "_" match literally.
		var like = typed.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
		using var c = db.Open();
		// Matches an address prefix, a name prefix, or the start of any later word in the name.
		// Scoring then runs in memory as send_count × 0.5^(days since last send / 30), so 4 sends
		// 60 days ago score 4 × 0.25 = 1, tying with 1 send today; ties are broken by ordinal
		// address order.
		return c.Query<Row>(
			"""
			SELECT address, name, send_count, last_sent_utc FROM recipients
			WHERE deleted = 0 AND last_sent_utc >= @cutoff
			  AND (@like = '' OR address LIKE @like || '%' ESCAPE '\' OR name LIKE @like || '%' ESCAPE '\' OR name LIKE '% ' || @like || '%' ESCAPE '\')
			""",
			new { like, cutoff = (now - Retention).ToString("O") })
			.OrderByDescending(r => r.SendCount * Math.Pow(0.5, (now - DateTimeOffset.Parse(r.LastSentUtc)).TotalDays / HalfLifeDays))
			.ThenBy(r => r.Address, StringComparer.Ordinal)
			.Take(max)
			.Select(r => new AddressSuggestion(r.Name.Length > 0 ? r.Name : null, r.Address, true))
			.ToList();
	}

	public IReadOnlyList<string> Addresses()
	{
		using var c = db.Open();
		return c.Query<string>("SELECT address FROM recipients WHERE deleted = 0").ToList();
	}

	public void Forget(string address)
	{
		using var c = db.Open();
		c.Execute("""
			UPDATE recipients SET deleted = 1, updated_utc = @now, device_id = @DeviceId, version = version + 1
			WHERE address = @address AND deleted = 0
			""", new { address = address.Trim().ToLowerInvariant(), now = db.Stamp(), db.DeviceId });
		db.NotifyChanged(UserDataKinds.Recipients);
	}

	private sealed class Row
	{
		public string Address { get; init; } = "";
		public string Name { get; init; } = "";
		public long SendCount { get; init; }
		public string LastSentUtc { get; init; } = "";
	}
}
