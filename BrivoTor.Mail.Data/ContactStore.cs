using System.Text.Json;
using Dapper;
using BrivoTor.Mail.Core.Contacts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.SettingsSync;
using Microsoft.Data.Sqlite;

namespace BrivoTor.Mail.Data;

// Contacts, and the address suggestions the compose screen offers from them. One store rather than two:
// the same rows answer "edit my contacts" and "who can I write to", and split in two they drift.
public sealed class ContactStore : IContactStore, IAddressSuggestions
{
    private readonly UserDatabase _db;

    // A contacts change that arrived over sync is passed on as this store's own change.
    public ContactStore(UserDatabase db)
    {
        _db = db;
        // Only sync-origin changes are passed on here. Local writes raise Changed themselves in
        // Announce, so each change fires it once.
        db.Changed += change =>
        {
            if (change.Origin == ChangeOrigin.Sync && change.Kinds.HasFlag(UserDataKinds.Contacts))
            {
                Changed?.Invoke();
            }
        };
    }

    public event Action? Changed;

    public IReadOnlyList<Contact> GetAll()
    {
        using var connection = _db.Open();
        var contacts = Live(connection);
        return ContactOrder.Sort(contacts);
    }

    // One lookup, not "every contact, then LINQ".
    public Contact? Get(string id)
    {
        using var connection = _db.Open();
        // ON CONFLICT (id) keeps id unique, so at most one row matches. A deleted contact reads as
        // null.
        var row = connection.QuerySingleOrDefault<Row>("SELECT * FROM contacts WHERE id = @id AND deleted = 0", new { id });
        return row?.ToContact();
    }

    // Who holds an address. Null when nobody here holds it.
    public Contact? FindByAddress(string address)
    {
        // Contains compares exactly, so only addresses stored in lower case can match. A blank
        // address returns null without reading the database.
        var wanted = address.Trim().ToLowerInvariant();
        return wanted.Length == 0 ? null : GetAll().FirstOrDefault(c => c.Addresses.Contains(wanted));
    }

    public void Save(Contact contact)
    {
        using var connection = _db.Open();
        // Write returns 0 when the id belongs to a deleted contact, because revive is false.
        // Saving it then changes nothing and announces nothing.
        if (Write(connection, transaction: null, contact.Normalize(), _db.Stamp(), revive: false) > 0)
        {
            Announce();
        }
    }

    public void Delete(IEnumerable<string> ids)
    {
        var list = ids.Distinct().ToList();
        if (list.Count == 0) { return; }
        using var connection = _db.Open();
        // Dapper expands the list into IN parameters. Rows already deleted are skipped, so they
        // get no new stamp or version and don't count toward removed.
        var removed = connection.Execute(
            """
            UPDATE contacts SET deleted = 1, updated_utc = @stamp, device_id = @DeviceId, version = version + 1
            WHERE deleted = 0 AND id IN @ids
            """,
            new { stamp = _db.Stamp(), _db.DeviceId, ids = list });
        if (removed > 0) { Announce(); }
    }

    // Planned and committed as two calls.
    public ImportPlan Plan(IReadOnlyList<Contact> incoming)
    {
        using var connection = _db.Open();
        var existing = Live(connection);
        return ContactImport.Plan(existing.ToList(), incoming);
    }

    // One transaction for the whole plan and one change report.
    public void Apply(ImportPlan plan)
    {
        // An empty plan opens no transaction and reports no change.
        if (plan.IsEmpty) { return; }
        // One stamp for every row in the plan.
        var stamp = _db.Stamp();
        using var connection = _db.Open();
        using var transaction = connection.BeginTransaction();
        // revive is true, so an import can bring back a deleted contact with the same id.
        foreach (var c in plan.Add.Concat(plan.Update))
        {
            Write(connection, transaction, c, stamp, revive: true);
        }
        // If any Write throws, the transaction is disposed uncommitted, nothing is kept and
        // nothing is announced.
        transaction.Commit();
        // This runs after the commit, so listeners read the committed rows.
        Announce();
    }

    // Prefix match on the name — at the start of a word too, so "ann" finds "Bob Annable" — then on the
    // address. Starting from the contacts rather than a message's headers is the point: the address is
    // here before anyone has mailed it.
    public IReadOnlyList<AddressSuggestion> Suggest(string typed, int max)
    {
        typed = typed.Trim();
        if (typed.Length == 0 || max <= 0) { return []; }
        var all = GetAll();
        var matches = new List<AddressSuggestion>();
        foreach (var contact in all)
        {
            // The " " + typed test finds word starts: "ann" matches "Bob Annable". A name match
            // offers every address of that contact; otherwise only addresses that start with
            // typed.
            var byName = contact.Name.StartsWith(typed, StringComparison.OrdinalIgnoreCase)
                         || contact.Name.Contains(" " + typed, StringComparison.OrdinalIgnoreCase);
            foreach (var address in contact.Addresses)
            {
                if (byName || address.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                {
                    // An empty name is offered as null.
                    matches.Add(new AddressSuggestion(contact.Name.Length > 0 ? contact.Name : null, address, false));
                }
            }
            // The check runs only after a whole contact, so matches can pass max; Take trims them.
            if (matches.Count >= max) { break; }
        }
        return [.. matches.Take(max)];
    }

    public void Forget(string address) { } // Derived from contacts: there is no history table to edit.

    private void Announce()
    {
        _db.NotifyChanged(UserDataKinds.Contacts, ChangeOrigin.Local);
        Changed?.Invoke();
    }

    // Live contacts only: a deleted contact is invisible to every read path and to the import's match
    // set alike.
    private static IEnumerable<Contact> Live(SqliteConnection connection)
    {
        var rows = connection.Query<Row>("SELECT * FROM contacts WHERE deleted = 0");
        return rows.Select(r => r.ToContact());
    }

    // One statement for adds and updates alike — the key is unique, so a re-import with the same id
    // becomes an update. A deleted row comes back only when `revive` says so. Returns the rows written.
    private int Write(SqliteConnection connection, SqliteTransaction? transaction, Contact c, string stamp, bool revive) =>
        connection.Execute(
            """
            INSERT INTO contacts (id, name, addresses, phone, company, notes, source, source_key, vcard, created_utc, updated_utc, device_id, version, deleted)
            VALUES (@Id, @Name, @Addresses, @Phone, @Company, @Notes, @Source, @SourceKey, @VCard, @stamp, @stamp, @DeviceId, 1, 0)
            ON CONFLICT (id) DO UPDATE SET
                name = excluded.name, addresses = excluded.addresses, phone = excluded.phone, company = excluded.company, notes = excluded.notes,
                source = excluded.source, source_key = excluded.source_key, vcard = excluded.vcard,
                deleted = 0, updated_utc = excluded.updated_utc, device_id = excluded.device_id, version = version + 1
            WHERE deleted = 0 OR @revive
            """,
            new
            {
                c.Id, c.Name, Addresses = AddressesJson(c.Addresses), c.Phone, c.Company, c.Notes,
                c.Source, c.SourceKey, c.VCard, stamp, _db.DeviceId, revive,
            }, transaction);

    // Stored as JSON; only unreadable JSON reads back as empty.
    public static string AddressesJson(IReadOnlyList<string> addresses) => JsonSerializer.Serialize(addresses);

    /// <summary>
    /// Malformed JSON, or the literal null, reads as an empty list.
    /// </summary>
    public static IReadOnlyList<string> ParseAddresses(string json)
    {
        try { return JsonSerializer.Deserialize<List<string>>(json) ?? []; }
        catch (JsonException) { return []; }
    }

    private sealed class Row
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string Addresses { get; init; } = "[]";
        public string Phone { get; init; } = "";
        public string Company { get; init; } = "";
        public string Notes { get; init; } = "";
        public string? Source { get; init; }
        public string? SourceKey { get; init; }
        public string? VCard { get; init; }

        public Contact ToContact() => new()
        {
            Id = Id, Name = Name, Addresses = ParseAddresses(Addresses), Phone = Phone, Company = Company, Notes = Notes,
            Source = Source, SourceKey = SourceKey, VCard = VCard,
        };
    }
}
