/*
 * Reads, upserts and soft-deletes mail account records in the user database through Dapper. GetAll
 * returns only rows not flagged deleted, mapping each through the private Row class. Save inserts
 * a new account or overwrites an existing one with the same id, and Delete only flags the row.
 * Both writes stamp updated_utc and device_id from the database and add one to version. Signatures
 * and identities are stored as JSON text columns.
 */
using System.Text.Json;
using Dapper;
using BrivoTor.Mail.Core.Accounts;

namespace BrivoTor.Mail.Data;

// Accounts are small and read all at once: there is no query worth writing until there are thousands of
// them.
public sealed class AccountStore(UserDatabase db) : IAccountStore
{
    public IReadOnlyList<Account> GetAll()
    {
        using var connection = db.Open();
        // Deleted rows are skipped; accounts sharing a sort_order fall back to display_name order.
        return [.. connection.Query<Row>("SELECT * FROM accounts WHERE deleted = 0 ORDER BY sort_order, display_name").Select(r => r.ToAccount())];
    }

    // Signatures and identities travel as JSON columns, same as everywhere else a list lives.
    public void Save(Account account)
    {
        using var connection = db.Open();
        // A new row starts at version 1 with created_utc and updated_utc set to the same stamp. On
        // an existing id every field is overwritten except created_utc, version goes up by one,
        // and deleted is set back to 0, so saving a deleted account brings it back. Both security
        // settings are stored as enum names, which Row.Security parses back.
        connection.Execute(
            """
            INSERT INTO accounts (id, display_name, email_address, username, smtp_username,
                                  imap_host, imap_port, imap_security, smtp_host, smtp_port, smtp_security,
                                  sort_order, signatures, identities, full_sync_minutes, created_utc, updated_utc, device_id, version)
            VALUES (@Id, @DisplayName, @EmailAddress, @Username, @SmtpUsername,
                    @ImapHost, @ImapPort, @ImapSecurity, @SmtpHost, @SmtpPort, @SmtpSecurity,
                    @SortOrder, @Signatures, @Identities, @FullSyncMinutes, @now, @now, @DeviceId, 1)
            ON CONFLICT (id) DO UPDATE SET
                display_name = excluded.display_name, email_address = excluded.email_address,
                username = excluded.username, smtp_username = excluded.smtp_username,
                imap_host = excluded.imap_host, imap_port = excluded.imap_port, imap_security = excluded.imap_security,
                smtp_host = excluded.smtp_host, smtp_port = excluded.smtp_port, smtp_security = excluded.smtp_security,
                sort_order = excluded.sort_order, signatures = excluded.signatures, identities = excluded.identities,
                full_sync_minutes = excluded.full_sync_minutes, updated_utc = excluded.updated_utc,
                device_id = excluded.device_id, version = version + 1, deleted = 0
            """,
            new
            {
                account.Id, account.DisplayName, account.EmailAddress, account.Username, account.SmtpUsername,
                ImapHost = account.Imap.Host, ImapPort = account.Imap.Port, ImapSecurity = account.Imap.Security.ToString(),
                SmtpHost = account.Smtp.Host, SmtpPort = account.Smtp.Port,
                SmtpSecurity = account.Smtp.Security.ToString(), account.SortOrder, Signatures = JsonSerializer.Serialize(account.Signatures),
                Identities = JsonSerializer.Serialize(account.Identities), account.FullSyncMinutes,
                now = db.Stamp(), db.DeviceId,
            });
    }

    public void Delete(string accountId)
    {
        using var connection = db.Open();
        // Sets the flag rather than removing the row, so the version and device id still record
        // the change; an unknown id matches nothing and raises no error.
        connection.Execute(
            "UPDATE accounts SET deleted = 1, updated_utc = @now, device_id = @DeviceId, version = version + 1 WHERE id = @accountId",
            new { accountId, now = db.Stamp(), db.DeviceId });
    }

    /// <summary>
    /// Integer columns are read as long and narrowed to int in ToAccount.
    /// </summary>
    private sealed class Row
    {
        public string Id { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string EmailAddress { get; init; } = "";
        public string Username { get; init; } = "";
        public string SmtpUsername { get; init; } = "";
        public string ImapHost { get; init; } = "";
        public long ImapPort { get; init; }
        public string ImapSecurity { get; init; } = "";
        public string SmtpHost { get; init; } = "";
        public long SmtpPort { get; init; }
        public string SmtpSecurity { get; init; } = "";
        public long SortOrder { get; init; }
        /// <summary>
        /// Defaults to an empty JSON list, so these columns parse to no entries when unset.
        /// </summary>
        public string Signatures { get; init; } = "[]";
        public string Identities { get; init; } = "[]";
        public long FullSyncMinutes { get; init; }

        public Account ToAccount() => new()
        {
            Id = Id, DisplayName = DisplayName, EmailAddress = EmailAddress, Username = Username, SmtpUsername = SmtpUsername,
            Imap = new ServerEndpoint(ImapHost, (int)ImapPort, Security(ImapSecurity, "incoming")),
            Smtp = new ServerEndpoint(SmtpHost, (int)SmtpPort, Security(SmtpSecurity, "outgoing")),
            SortOrder = (int)SortOrder, Signatures = Json<Signature>(Signatures), Identities = Json<Identity>(Identities),
            FullSyncMinutes = (int)FullSyncMinutes,
        };

        /// <summary>
        /// The exact enum name is expected, as this Enum.Parse overload is case-sensitive. Unknown
        /// text becomes an InvalidOperationException naming the account and the server, for example
        /// "incoming" for IMAP.
        /// </summary>
        private TransportSecurity Security(string value, string server)
        {
            try { return Enum.Parse<TransportSecurity>(value); }
            catch (ArgumentException) { throw new InvalidOperationException(
                $"The account {EmailAddress} has an {server} server security setting this version can't read: '{value}'."); }
        }

        private static List<T> Json<T>(string json)
        {
            // JSON null and malformed JSON both yield an empty list, so a bad column loads the
            // account without signatures or identities instead of failing.
            try { return JsonSerializer.Deserialize<List<T>>(json) ?? []; }
            catch (JsonException) { return []; }
        }
    }
}
