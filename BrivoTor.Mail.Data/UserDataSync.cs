/*
 * Moves the user's synced data between the local SQLite database and a SyncDocument. Export reads
 * the two shared settings rows and every row of each synced table, with no filter on the deleted
 * flag, into one document. Import writes a document back inside one transaction. Every write in
 * Import goes through Upsert, which inserts a new row or overwrites an existing one only when the
 * incoming change wins on updated timestamp and then on device id. After commit, Import passes
 * each incoming updated timestamp to db.Observe and raises a single change notification naming the
 * kinds it touched.
 */
using System.Text.Json;
using Dapper;
using BrivoTor.Mail.Core.Contacts;
using BrivoTor.Mail.Core.Settings;
using BrivoTor.Mail.Core.SettingsSync;
using Microsoft.Data.Sqlite;

namespace BrivoTor.Mail.Data;

public sealed class UserDataSync(UserDatabase db) : IUserDataSync
{
    public string DeviceId => db.DeviceId;

    /// <summary>
    /// Everything is read over one connection. The machine argument is copied in as given, and
    /// written is formatted with the round-trip "O" pattern. Favorites is null when its settings
    /// row is absent. Appearance is null both when its row is absent and when its JSON does not
    /// parse to AppearanceSettings. Contact vCards are exported through VCard.WithoutPictures
    /// rather than as stored.
    /// </summary>
    public SyncDocument Export(string machine, DateTimeOffset written)
    {
        using var connection = db.Open();

        // Only the scope '' settings rows are read, which is the same scope that Import writes
        // back.
        var favorites = Setting(connection, SettingKeys.Favorites.Name);
        var appearance = Setting(connection, SettingKeys.Appearance.Name);

        return new()
        {
            Device = db.DeviceId, Machine = machine, Written = written.ToString("O"),
            Favorites = favorites is null ? null : new FavoritesRow(favorites.Keys(), favorites.Meta()),
            Appearance = appearance?.As<AppearanceSettings>() is { } a ? new AppearanceRow(a, appearance.Meta()) : null,
            Pins = connection.Query<KeyedRow>("SELECT * FROM pins").Select(r => new PinRow(r.AccountId, r.MessageKey, r.Meta())).ToList(),
            Reminders = connection.Query<ReminderDbRow>("SELECT * FROM reminders").Select(r => new ReminderRow(r.AccountId, r.MessageKey, r.DueUtc, r.TimeZone, r.Subject, r.Sender, r.Important != 0, r.Meta(), r.Note)).ToList(),
            RemoteContent = connection.Query<KeyedRow>("SELECT * FROM remote_content").Select(r => new RemoteContentRow(r.AccountId, r.MessageKey, r.Meta())).ToList(),
            RemoteContentSenders = connection.Query<SenderDbRow>("SELECT * FROM remote_content_senders").Select(r => new RemoteSenderRow(r.AccountId, r.Address, r.Meta())).ToList(),
            Recipients = connection.Query<RecipientDbRow>("SELECT * FROM recipients").Select(r => new RecipientRow(r.Address, r.Name, r.SendCount, r.LastSentUtc, r.Meta())).ToList(),
            Contacts = connection.Query<ContactDbRow>("SELECT * FROM contacts").Select(r => new ContactRow(
                r.Id, r.Name, ContactStore.ParseAddresses(r.Addresses), r.Phone, r.Company, r.Notes, r.Source, r.SourceKey, VCard.WithoutPictures(r.VCard), r.Meta())).ToList(),
            PrimarySenders = connection.Query<PrimarySenderDbRow>("SELECT * FROM primary_senders").Select(r => new PrimarySenderRow(r.Address, r.Meta())).ToList(),
        };
    }

    public UserDataKinds Import(SyncDocument toApply)
    {
        // An empty document returns None before the database is opened, so nothing is written,
        // observed or notified.
        if (toApply.IsEmpty)
        {
            return UserDataKinds.None;
        }

        // A kind is flagged as soon as one of its rows is sent to Upsert, even if the guard then
        // leaves the stored row untouched.
        var changed = UserDataKinds.None;
        // The timestamps are collected here and reported only after Commit, so an import that
        // throws and rolls back reports none of them.
        var observed = new List<string>();
        using var connection = db.Open();
        // If any upsert throws, the transaction is disposed without Commit, so the whole document
        // is rolled back rather than half applied.
        using var tx = connection.BeginTransaction();
        // Only accounts not marked deleted count as present, so rows tied to an account deleted on
        // this machine are skipped as well.
        var accounts = connection.Query<string>("SELECT id FROM accounts WHERE deleted = 0", transaction: tx).ToHashSet();

        if (toApply.Favorites is { } favorites)
        {
            // Favorites are stored as a fresh FavoriteFolders holding only the keys, serialized
            // with the same JSON options that SettingsStore uses.
            Upsert(connection, tx, "settings", "(key, scope)", "key, scope, json", "@Key, '', @Json", "json = excluded.json",
                new { Key = SettingKeys.Favorites.Name, Json = JsonSerializer.Serialize(new FavoriteFolders { Keys = favorites.Keys }, SettingsStore.Json) }, favorites.Meta);
            changed |= UserDataKinds.Favorites;
            observed.Add(favorites.Meta.Updated);
        }
        if (toApply.Appearance is { } appearance)
        {
            Upsert(connection, tx, "settings", "(key, scope)", "key, scope, json", "@Key, '', @Json", "json = excluded.json",
                new { Key = SettingKeys.Appearance.Name, Json = JsonSerializer.Serialize(appearance.Value, SettingsStore.Json) }, appearance.Meta);
            changed |= UserDataKinds.Appearance;
            observed.Add(appearance.Meta.Updated);
        }

        // Rows naming an account this machine does not have are left out: the reference vanishes
        // rather than corrupting, and the peer still has them for the machine that does.
        foreach (var pin in toApply.Pins.Where(r => accounts.Contains(r.Account)))
        {
            Upsert(connection, tx, "pins", "(account_id, message_key)", "account_id, message_key", "@Account, @MessageKey", "",
                new { pin.Account, pin.MessageKey }, pin.Meta);
            changed |= UserDataKinds.Pins;
            observed.Add(pin.Meta.Updated);
        }
        foreach (var reminder in toApply.Reminders.Where(r => accounts.Contains(r.Account)))
        {
            Upsert(connection, tx, "reminders", "(account_id, message_key)",
                "account_id, message_key, due_utc, time_zone, subject, sender, important, note", "@Account, @MessageKey, @Due, @TimeZone, @Subject, @Sender, @Important, @Note",
                "due_utc = excluded.due_utc, time_zone = excluded.time_zone, subject = excluded.subject, sender = excluded.sender, important = excluded.important, note = excluded.note",
                new { reminder.Account, reminder.MessageKey, reminder.Due, reminder.TimeZone, reminder.Subject, reminder.Sender, Important = reminder.Important ? 1 : 0, reminder.Note }, reminder.Meta);
            changed |= UserDataKinds.Reminders;
            observed.Add(reminder.Meta.Updated);
        }
        foreach (var remote in toApply.RemoteContent.Where(r => accounts.Contains(r.Account)))
        {
            Upsert(connection, tx, "remote_content", "(account_id, message_key)", "account_id, message_key", "@Account, @MessageKey", "",
                new { remote.Account, remote.MessageKey }, remote.Meta);
            changed |= UserDataKinds.RemoteContentAllowlist;
            observed.Add(remote.Meta.Updated);
        }
        foreach (var sender in toApply.RemoteContentSenders.Where(r => accounts.Contains(r.Account)))
        {
            Upsert(connection, tx, "remote_content_senders", "(account_id, address)", "account_id, address", "@Account, @Address", "",
                new { sender.Account, sender.Address }, sender.Meta);
            changed |= UserDataKinds.RemoteContentAllowlist;
            observed.Add(sender.Meta.Updated);
        }

        // Recipients, contacts and primary senders are not tied to an account, so they are applied
        // without the account filter.
        foreach (var recipient in toApply.Recipients)
        {
            // For example, if the stored send_count is 5 and the incoming one is 3, the result is
            // 5; if the stored row is marked deleted, the result is 3. Either way this only
            // happens when the guard lets the update through.
            Upsert(connection, tx, "recipients", "(address)", "address, name, send_count, last_sent_utc", "@Address, @Name, @SendCount, @LastSent",
                // An absent name keeps ours rather than blanking it; a kept count merges by taking the higher,
                // except where our row was removed - then the incoming values are taken as they are.
                """
                name = CASE WHEN excluded.name <> '' THEN excluded.name ELSE name END,
                send_count = CASE WHEN deleted = 1 THEN excluded.send_count ELSE MAX(send_count, excluded.send_count) END,
                last_sent_utc = CASE WHEN deleted = 1 THEN excluded.last_sent_utc ELSE MAX(last_sent_utc, excluded.last_sent_utc) END
                """,
                new { recipient.Address, recipient.Name, recipient.SendCount, recipient.LastSent }, recipient.Meta);
            changed |= UserDataKinds.Recipients;
            observed.Add(recipient.Meta.Updated);
        }
        foreach (var contact in toApply.Contacts)
        {
            // Contacts pass their own Id so that the conflict on (id) matches the same contact
            // across devices. Every other table gets a random id that is used only on insert,
            // because its conflict target is a natural key.
            Upsert(connection, tx, "contacts", "(id)", "name, addresses, phone, company, notes, source, source_key, vcard",
                "@Name, @Addresses, @Phone, @Company, @Notes, @Source, @SourceKey, @VCard",
                "name = excluded.name, addresses = excluded.addresses, phone = excluded.phone, company = excluded.company, notes = excluded.notes,\nsource = excluded.source, source_key = excluded.source_key, vcard = excluded.vcard",
                new { contact.Name, Addresses = ContactStore.AddressesJson(contact.Addresses), contact.Phone, contact.Company, contact.Notes, contact.Source, contact.SourceKey, contact.VCard }, contact.Meta, contact.Id);
            changed |= UserDataKinds.Contacts;
            observed.Add(contact.Meta.Updated);
        }
        foreach (var sender in toApply.PrimarySenders)
        {
            Upsert(connection, tx, "primary_senders", "(address)", "address", "@Address", "",
                new { sender.Address }, sender.Meta);
            changed |= UserDataKinds.PrimarySenders;
            observed.Add(sender.Meta.Updated);
        }

        // Commit comes before Observe and NotifyChanged, so whatever reacts to the notification
        // reads data that is already committed.
        tx.Commit();
        foreach (var at in observed)
        {
            db.Observe(at);
        }

        db.NotifyChanged(changed, ChangeOrigin.Sync);
        return changed;
    }

    // The later timestamp wins; on a tie the higher device id wins.
    private const string Guard = "updated_utc < excluded.updated_utc OR (updated_utc = excluded.updated_utc AND device_id <= excluded.device_id)";

    /// <summary>
    /// Builds one INSERT ... ON CONFLICT DO UPDATE statement from the table's own pieces and
    /// appends the sync columns. The update applies only when the Guard holds, and Guard compares
    /// the stored updated_utc and device_id text with the incoming values. For example, with equal
    /// timestamps, a stored device "a" and an incoming device "b" satisfy "a" &lt;= "b", so the
    /// incoming row wins. An identical device id also passes, so re-importing the same change
    /// rewrites it.
    /// </summary>
    private static void Upsert(SqliteConnection connection, SqliteTransaction tx, string table, string conflict, string columns, string values, string updates, object row, SyncMeta meta, string? id = null)
    {
        // The row object's properties become named parameters, and the sync values are added
        // alongside them under fixed names.
        var parameters = new DynamicParameters(row);
        // The id is not in the update set, so a generated id never replaces the id of an existing
        // row.
        parameters.Add("Id", id ?? Guid.NewGuid().ToString());
        parameters.Add("Created", meta.Created);
        parameters.Add("Updated", meta.Updated);
        parameters.Add("Device", meta.Device);
        parameters.Add("Version", meta.Version);
        parameters.Add("Deleted", meta.Deleted ? 1 : 0);

        // Each table's own assignments get a trailing comma so the fixed sync-column assignments
        // can follow. Tables with no value columns, such as pins, still update their sync columns,
        // which is how a deletion flag arrives.
        var set = updates.Length > 0 ? updates + "," : "";
        connection.Execute($"""
            INSERT INTO {table} (id, {columns}, created_utc, updated_utc, device_id, version, deleted)
            VALUES (@Id, {values}, @Created, @Updated, @Device, @Version, @Deleted)
            ON CONFLICT {conflict} DO UPDATE SET
                {set}
                updated_utc = excluded.updated_utc, device_id = excluded.device_id, version = excluded.version, deleted = excluded.deleted
            WHERE {Guard}
            """, parameters, tx);
    }

    /// <summary>
    /// Returns null when no row matches. QuerySingleOrDefault throws if more than one row matches.
    /// </summary>
    private static SettingRow? Setting(SqliteConnection connection, string key) =>
        connection.QuerySingleOrDefault<SettingRow>("SELECT * FROM settings WHERE key = @key AND scope = ''", new { key });

    /// <summary>
    /// Holds the sync columns shared by every table. Version and the deleted flag are integers in
    /// the database, and any nonzero Deleted becomes true in SyncMeta.
    /// </summary>
    private class SyncColumns
    {
        public string CreatedUtc { get; init; } = "";
        public string UpdatedUtc { get; init; } = "";
        public string DeviceId { get; init; } = "";
        public long Version { get; init; }
        public long Deleted { get; init; }

        public SyncMeta Meta() => new(CreatedUtc, UpdatedUtc, DeviceId, Version, Deleted != 0);
    }

    private sealed class SettingRow : SyncColumns
    {
        public string Json { get; init; } = "";

        /// <summary>
        /// Yields an empty list when the JSON does not parse or holds no keys.
        /// </summary>
        public IReadOnlyList<string> Keys() => As<FavoriteFolders>()?.Keys ?? [];

        public T? As<T>() where T : class
        {
#pragma warning disable IL2026, IL3050 // these are the settings types; see SettingsStore
            // Only JsonException is caught, so malformed JSON gives null, while any other failure
            // still propagates.
            try { return JsonSerializer.Deserialize<T>(Json, SettingsStore.Json); }
            catch (JsonException) { return null; }
#pragma warning restore IL2026, IL3050
        }
    }

    private class KeyedRow : SyncColumns
    {
        public string AccountId { get; init; } = "";
        public string MessageKey { get; init; } = "";
    }

    private sealed class ReminderDbRow : KeyedRow
    {
        public string DueUtc { get; init; } = "";
        public string TimeZone { get; init; } = "";
        public string Subject { get; init; } = "";
        public string Sender { get; init; } = "";
        public long Important { get; init; }
        public string Note { get; init; } = "";
    }

    private sealed class SenderDbRow : SyncColumns
    {
        public string AccountId { get; init; } = "";
        public string Address { get; init; } = "";
    }

    private sealed class PrimarySenderDbRow : SyncColumns
    {
        public string Address { get; init; } = "";
    }

    private sealed class RecipientDbRow : SyncColumns
    {
        public string Address { get; init; } = "";
        public string Name { get; init; } = "";
        public long SendCount { get; init; }
        public string LastSentUtc { get; init; } = "";
    }

    private sealed class ContactDbRow : SyncColumns
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        /// <summary>
        /// Defaults to an empty JSON array rather than an empty string, so a missing value is still
        /// valid JSON when ParseAddresses reads it.
        /// </summary>
        public string Addresses { get; init; } = "[]";
        public string Phone { get; init; } = "";
        public string Company { get; init; } = "";
        public string Notes { get; init; } = "";
        /// <summary>
        /// Source, SourceKey and VCard may be null, and they are passed to ContactRow and back to
        /// the database as null.
        /// </summary>
        public string? Source { get; init; }
        public string? SourceKey { get; init; }
        public string? VCard { get; init; }
    }
}
