using System.Text.Json;
using System.Text.Json.Serialization;

using Dapper;

using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.Data;

public sealed class SettingsStore : ISettingsStore
{
	/// <summary>
	/// Enums are stored by name. An unknown name makes Load throw JsonException inside, so the
	/// whole setting falls back to defaults.
	/// </summary>
	internal static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
	private readonly UserDatabase _db;

	public SettingsStore(UserDatabase db) => _db = db;

	public T Load<T>(SettingKey<T> key) where T : new()
	{
		using var c = _db.Open();
		var json = c.QuerySingleOrDefault<string>(
			"SELECT json FROM settings WHERE key = @Name AND scope = @scope AND deleted = 0",
			new { key.Name, scope = Scope(key) });
		// A missing or tombstoned row yields defaults, and so does stored JSON "null".
		if (json is null) return new T();
		try { return JsonSerializer.Deserialize<T>(json, Json) ?? new T(); }
		catch (JsonException) { return new T(); }
	}

	public void Save<T>(SettingKey<T> key, T value) where T : new()
	{
		var now = _db.Stamp();
		using var c = _db.Open();
		// ON CONFLICT on the unique (key, scope) index: a save over a tombstone or an existing row
		// updates it in place.
		c.Execute(
			"""
			INSERT INTO settings (id, key, scope, json, created_utc, updated_utc, device_id, version)
			VALUES (@id, @Name, @scope, @json, @now, @now, @DeviceId, 1)
			ON CONFLICT (key, scope) DO UPDATE SET
			    json        = excluded.json,
			    updated_utc = excluded.updated_utc,
			    device_id   = excluded.device_id,
			    version     = version + 1,
			    deleted     = 0
			""",
			new
			{
				id = Guid.NewGuid().ToString(),
				key.Name,
				scope = Scope(key),
				json = JsonSerializer.Serialize(value, Json),
				now,
				_db.DeviceId,
			});
		// Keys other than these two raise no change notification.
		if (key.Name == SettingKeys.Favorites.Name)
		{
			// The bar edits write through here; the open views re-read the shared state.
			_db.NotifyChanged(Core.SettingsSync.UserDataKinds.Favorites);
		}
		else if (key.Name == SettingKeys.Appearance.Name)
		{
			// Appearance changes reach the open views the same way.
			_db.NotifyChanged(Core.SettingsSync.UserDataKinds.Appearance);
		}
	}

	/// <summary>
	/// Per-device settings are keyed by this device's id, and shared ones by the empty scope. The
	/// same key can hold both rows.
	/// </summary>
	private string Scope<T>(SettingKey<T> key) where T : new() => key.PerDevice ? _db.DeviceId : "";
}
