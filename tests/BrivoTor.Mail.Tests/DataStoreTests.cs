/*
 * Runs the stores kept in user.db against a real SQLite file in a temporary folder. They include
 * accounts, settings, contacts, address suggestions, recipients, primary senders, pins, reminders,
 * remote-content allowances and local mail. The tests then cover settings sync between two
 * databases, daily backups with restore, and schema version checks. Each test gets a fresh folder
 * and UserDatabase from the constructor. Every UserDataChange the database raises is collected in
 * _changes, so tests can check the kind and origin announced. Time-dependent behaviour uses
 * DataTestClock, moved by hand. Pooled connections are cleared before a file is overwritten or
 * deleted.
 */
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Contacts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;
using BrivoTor.Mail.Core.SettingsSync;
using BrivoTor.Mail.Data;
using Microsoft.Data.Sqlite;

namespace BrivoTor.Mail.Tests;

/// <summary>The user.db stores on a real file, made the way App.xaml.cs makes them.</summary>
public sealed class DataStoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test has its own folder and no data
    /// carries between tests.
    /// </summary>
    private readonly DataTestFolder _folder = new();
    private readonly UserDatabase _db;
    /// <summary>
    /// Holds the changes in the order they were raised. Tests look at the last one or at the
    /// distinct set.
    /// </summary>
    private readonly List<UserDataChange> _changes = [];

    public DataStoreTests()
    {
        _db = new UserDatabase(_folder.File("user.db"), TimeProvider.System);
        _db.Changed += _changes.Add;
    }

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void Accounts_are_saved_with_servers_signatures_and_identities_listed_in_order_and_deleted()
    {
        var store = new AccountStore(_db);
        var work = new Account
        {
            DisplayName = "Work", EmailAddress = "me@work.example", Username = "me", SortOrder = 1,
            Imap = new("imap.work.example", 993, TransportSecurity.SslOnConnect),
            Smtp = new("smtp.work.example", 587, TransportSecurity.StartTls),
            Signatures = [new("Short", "-- me")], Identities = [new("Me", "alias@work.example", "Short")],
        };
        var home = new Account { DisplayName = "Home", EmailAddress = "me@home.example" };
        // The second save of work replaces it under its Id instead of adding a row. GetAll lists
        // by SortOrder, so Home, with no order set, comes before Office at 1.
        store.Save(work);
        store.Save(home);
        store.Save(work with { DisplayName = "Office" });

        var all = store.GetAll();
        Assert.Equal(["Home", "Office"], all.Select(a => a.DisplayName));
        // Servers, signatures and identities come back equal to what was saved.
        Assert.Equal((work.Imap, work.Smtp), (all[1].Imap, all[1].Smtp));
        Assert.Equal(work.Signatures, all[1].Signatures);
        Assert.Equal(work.Identities, all[1].Identities);

        store.Delete(home.Id);
        Assert.Equal([work.Id], store.GetAll().Select(a => a.Id));
        store.Save(home); // saved again, it is back
        Assert.Equal(2, store.GetAll().Count);
    }

    [Fact]
    public void Settings_are_loaded_as_saved_a_new_save_replacing_the_old()
    {
        var settings = new SettingsStore(_db);
        settings.Save(SettingKeys.Window, new WindowPlacement { Width = 900 });
        settings.Save(SettingKeys.Favorites, new FavoriteFolders { Keys = ["a|INBOX"] });
        // The second Favorites save replaces the first under the same key.
        settings.Save(SettingKeys.Favorites, new FavoriteFolders { Keys = ["a|Sent"] });

        // A second UserDatabase opened on the same file shows that the values were written to
        // disk.
        var reopened = new SettingsStore(new UserDatabase(_folder.File("user.db"), TimeProvider.System));
        Assert.Equal(900, reopened.Load(SettingKeys.Window).Width);
        Assert.Equal(["a|Sent"], reopened.Load(SettingKeys.Favorites).Keys);
        Assert.Equal(1280, reopened.Load(SettingKeys.MessageWindow).Width); // never saved: the defaults
        // The last change raised is the Favorites save, marked as local.
        Assert.Equal(new UserDataChange(UserDataKinds.Favorites, ChangeOrigin.Local), _changes[^1]);
    }

    [Fact]
    public void Contacts_are_found_by_address_and_a_deleted_one_stays_deleted_when_saved()
    {
        var contacts = new ContactStore(_db);
        var ann = new Contact { Name = "Ann Lee", Addresses = [" Ann@Example.com "] };
        contacts.Save(ann);
        // The contact is found despite the spaces and differing case in the stored and looked-up
        // addresses.
        Assert.Equal(ann.Id, contacts.FindByAddress("ANN@example.com")?.Id);

        // Once a contact is deleted, a later Save with the same Id does not bring it back, unlike
        // a saved account or reminder.
        contacts.Delete([ann.Id]);
        contacts.Save(ann with { Name = "Ann" }); // an edit arriving after the delete
        Assert.Null(contacts.FindByAddress("ann@example.com"));
        Assert.Null(contacts.Get(ann.Id));
    }

    [Fact]
    public void An_import_is_planned_against_the_live_contacts_and_applied_in_one_go()
    {
        var contacts = new ContactStore(_db);
        var changed = 0;
        contacts.Changed += () => changed++;
        var ann = new Contact { Name = "Ann", Addresses = ["ann@example.com"] };
        contacts.Save(ann);

        // The plan is made against the stored contacts. The first card matches Ann by address and
        // becomes an update, and Bob becomes an add.
        var plan = contacts.Plan([
            new Contact { Name = "Ann Lee", Addresses = ["ann@example.com"], Phone = "555" },
            new Contact { Name = "Bob", Addresses = ["bob@example.com"] }]);
        Assert.Equal((1, 1), (plan.Add.Count, plan.Update.Count));
        contacts.Apply(plan);

        // Ann keeps her name and gains the phone, so the update fills only blank fields. Changed
        // counts the Save plus one raise for the whole Apply.
        Assert.Equal(["Ann", "Bob"], contacts.GetAll().Select(c => c.Name));
        Assert.Equal("555", contacts.Get(ann.Id)?.Phone);
        Assert.Equal(2, changed);
    }

    [Fact]
    public void Suggestions_come_from_contacts_then_recipients_and_a_forgotten_one_goes()
    {
        var contacts = new ContactStore(_db);
        var recipients = new RecipientStore(_db, TimeProvider.System);
        var suggestions = new AddressSuggestionSources([contacts, recipients]);
        contacts.Save(new Contact { Name = "Bob Annable", Addresses = ["bob@example.com"] });
        recipients.Remember([new("Anna", "anna@example.com"), new("", "BOB@example.com")]);

        // Both match ann: Bob through his contact name Annable, Anna through hers. The contact
        // comes first, and Bob's address appears only once although it is also a recipient.
        Assert.Equal(["bob@example.com", "anna@example.com"], suggestions.Suggest("ann", 5).Select(s => s.Address));
        // Forget ignores case, and afterwards Anna is gone from the suggestions.
        suggestions.Forget("Anna@example.com");
        Assert.Equal(["bob@example.com"], suggestions.Suggest("ann", 5).Select(s => s.Address));
    }

    [Fact]
    public void Recipients_rank_by_recent_sends_and_drop_out_a_year_after_the_last()
    {
        var clock = new DataTestClock(new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero));
        var recipients = new RecipientStore(_db, clock);
        for (var i = 0; i < 3; i++) recipients.Remember([new("Old Friend", "old@example.com")]);
        clock.Now = clock.Now.AddDays(30); // three sends then count one and a half
        recipients.Remember([new("New", "new@example.com"), new("New", "NEW@example.com")]); // one send
        // Old ranks above New because its three decayed sends still outweigh New's single send.
        Assert.Equal(["old@example.com", "new@example.com"], recipients.Suggest("", 5).Select(s => s.Address));

        recipients.Forget("old@example.com");
        recipients.Remember([new("", "old@example.com")]); // remembered afresh: one send, the name kept
        // Old's earlier sends no longer count after Forget, so it falls below New.
        Assert.Equal(["new@example.com", "old@example.com"], recipients.Suggest("", 5).Select(s => s.Address));
        Assert.Equal("Old Friend", recipients.Suggest("old", 1)[0].Name);

        // By 366 days on, the earlier recipients are more than a year past their last send and are
        // no longer listed.
        clock.Now = clock.Now.AddDays(366);
        recipients.Remember([new("", "late@example.com")]);
        Assert.Equal(["late@example.com"], recipients.Addresses());
    }

    [Fact]
    public void A_primary_sender_is_kept_once_in_lower_case()
    {
        var senders = new PrimarySenderStore(_db);
        senders.Add(" Boss@Example.com ");
        senders.Add("boss@example.com");
        senders.Add("  ");
        Assert.Equal(["boss@example.com"], senders.Addresses());
        // Distinct().Single() passes only if every change raised had this kind and origin.
        Assert.Equal(new UserDataChange(UserDataKinds.PrimarySenders, ChangeOrigin.Local), _changes.Distinct().Single());
    }

    [Fact]
    public void Pins_are_set_and_cleared_per_account_and_announced()
    {
        var pins = new PinStore(_db);
        var fired = 0;
        pins.Changed += () => fired++;
        // Pins are kept per account, so unpinning <1@x> in a leaves b's pin of the same message
        // key.
        pins.SetPinned("a", "<1@x>", true);
        pins.SetPinned("a", "<2@x>", true);
        pins.SetPinned("a", "<1@x>", false);
        pins.SetPinned("b", "<1@x>", true);
        Assert.Equal(["<2@x>"], pins.GetPinned("a"));

        pins.RemoveAccount("a");
        Assert.Empty(pins.GetPinned("a"));
        Assert.Equal(["<1@x>"], pins.GetPinned("b"));
        // The four SetPinned calls and the one RemoveAccount make five Changed raises.
        Assert.Equal(5, fired);
        Assert.Equal(new UserDataChange(UserDataKinds.Pins, ChangeOrigin.Local), _changes.Distinct().Single());
    }

    [Fact]
    public void Reminders_are_listed_by_due_time_removed_and_set_again()
    {
        var reminders = new ReminderStore(_db);
        var due = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.FromHours(1));
        // Due carries a one-hour offset and a time-zone name, and the round trip must give back an
        // equal record.
        var later = new Reminder("a", "<1@x>", due.AddDays(1), "Europe/Paris", "Later", "Ann", Important: true, Note: "call");
        reminders.Set(later);
        reminders.Set(later with { MessageKey = "<2@x>", Due = due, Subject = "Sooner" });
        // Reminders are listed by due time, so Sooner, due a day earlier, comes first.
        Assert.Equal(["Sooner", "Later"], reminders.GetAll().Select(r => r.Subject));
        Assert.Equal(later, reminders.Get("a", "<1@x>"));

        reminders.Remove("a", "<1@x>");
        Assert.Null(reminders.Get("a", "<1@x>"));
        // Setting a removed reminder again brings it back.
        reminders.Set(later);
        Assert.Equal(later, reminders.Get("a", "<1@x>"));
        reminders.RemoveAccount("a");
        Assert.Empty(reminders.GetAll());
        Assert.Equal(new UserDataChange(UserDataKinds.Reminders, ChangeOrigin.Local), _changes.Distinct().Single());
    }

    [Fact]
    public void Remote_content_is_allowed_per_message_and_per_sender_until_the_account_goes()
    {
        var remote = new RemoteContentStore(_db);
        remote.Allow("a", "<1@x>");
        // Repeating Allow does not throw. Allowances are per account, so b sees none of a's.
        remote.Allow("a", "<1@x>");
        remote.AllowSender("a", "news@example.com");
        Assert.True(remote.IsAllowed("a", "<1@x>") && remote.IsSenderAllowed("a", "news@example.com"));
        Assert.False(remote.IsAllowed("b", "<1@x>") || remote.IsSenderAllowed("b", "news@example.com"));

        remote.RemoveAccount("a");
        Assert.False(remote.IsAllowed("a", "<1@x>") || remote.IsSenderAllowed("a", "news@example.com"));
        Assert.Equal(new UserDataChange(UserDataKinds.RemoteContentAllowlist, ChangeOrigin.Local), _changes.Distinct().Single());
    }

    [Fact]
    public void The_outbox_hands_each_message_out_once_and_keeps_failures_drafts_and_sent_copies()
    {
        var mail = new LocalMailStore(_db, TimeProvider.System);
        var changed = 0;
        mail.Changed += () => changed++;
        // Adds a three-byte message that answers UID 42 in folder 7. The Size asserted below is
        // that byte count, 3.
        long Add(string account, LocalMailKind kind) =>
            mail.Add(new(account, kind, [1, 2, 3], "Hi", "ann@example.com", "Hello", false, AnswersFolderId: 7, AnswersUid: 42));
        var first = Add("a", LocalMailKind.Outbox);
        var second = Add("a", LocalMailKind.Outbox);
        var draft = Add("a", LocalMailKind.Draft);
        var other = Add("b", LocalMailKind.Outbox);

        // RecordFailure counts one attempt and keeps the error. MarkSent then clears the error and
        // moves the message to Sent.
        mail.RecordFailure(first, "timed out");
        Assert.Equal((1, "timed out", 3L, (uint?)42), mail.Get(first) is { } m ? (m.Attempts, m.LastError, m.Size, m.AnswersUid) : default);
        mail.MarkSent(first);
        Assert.Null(mail.Get(first)?.LastError);
        Assert.False(mail.TakeOutbox(first)); // sent already
        // TakeOutbox returns true only the first time for a message still in the outbox.
        Assert.True(mail.TakeOutbox(second));
        Assert.False(mail.TakeOutbox(second)); // taken already
        Assert.Equal([first], mail.List(LocalMailKind.Sent).Select(x => x.Id));
        Assert.Equal([draft], mail.List(LocalMailKind.Draft).Select(x => x.Id));
        Assert.Equal([1, 2, 3], mail.GetMime(draft));

        // RemoveAccount drops all of a's messages, whatever their kind, and leaves b's.
        mail.RemoveAccount("a");
        Assert.Equal([other], mail.List(LocalMailKind.Outbox).Select(x => x.Id));
        Assert.Empty(mail.List(LocalMailKind.Sent));
        Assert.Equal(8, changed);
    }

    [Fact]
    public void Settings_sync_carries_one_pcs_data_to_another_and_a_removal_after_it()
    {
        // A second database in the same folder plays the other PC. Both hold the account acct, so
        // data for it can be applied there.
        var other = new UserDatabase(_folder.File("other.db"), TimeProvider.System);
        var account = new Account { Id = "acct", EmailAddress = "me@example.com" };
        new AccountStore(_db).Save(account);
        new AccountStore(other).Save(account);
        new SettingsStore(_db).Save(SettingKeys.Favorites, new FavoriteFolders { Keys = ["acct|INBOX"] });
        new SettingsStore(_db).Save(SettingKeys.Window, new WindowPlacement { Width = 900 });
        new PinStore(_db).SetPinned("acct", "<1@x>", true);
        new PinStore(_db).SetPinned("elsewhere", "<2@x>", true); // an account the other PC lacks
        new ReminderStore(_db).Set(new Reminder("acct", "<1@x>", DateTimeOffset.UtcNow, "UTC", "Call back", "Ann"));
        new RemoteContentStore(_db).AllowSender("acct", "news@example.com");
        new ContactStore(_db).Save(new Contact { Name = "Ann", Addresses = ["ann@example.com"] });
        new RecipientStore(_db, TimeProvider.System).Remember([new("Bob", "bob@example.com")]);
        new PrimarySenderStore(_db).Add("boss@example.com");

        var pins = new PinStore(other);
        var heard = new List<UserDataChange>();
        other.Changed += heard.Add;
        // Exports from both databases are merged and the result is imported into the other one.
        Sync(_db, other);

        Assert.Equal(["acct|INBOX"], new SettingsStore(other).Load(SettingKeys.Favorites).Keys);
        Assert.Equal(1280, new SettingsStore(other).Load(SettingKeys.Window).Width); // kept per PC
        Assert.Equal(["<1@x>"], pins.GetPinned("acct"));
        // Pins for an account the receiving database lacks are not brought over.
        Assert.Empty(pins.GetPinned("elsewhere"));
        Assert.Equal("Call back", Assert.Single(new ReminderStore(other).GetAll()).Subject);
        Assert.True(new RemoteContentStore(other).IsSenderAllowed("acct", "news@example.com"));
        Assert.NotNull(new ContactStore(other).FindByAddress("ann@example.com"));
        Assert.Equal(["bob@example.com"], new RecipientStore(other, TimeProvider.System).Addresses());
        Assert.Equal(["boss@example.com"], new PrimarySenderStore(other).Addresses());
        // The whole import raises one change on the receiving side, marked Sync rather than Local.
        Assert.Equal(ChangeOrigin.Sync, Assert.Single(heard).Origin);

        var fired = 0;
        pins.Changed += () => fired++;
        // Unpinning on the first database and syncing again removes the pin on the other, raising
        // its pin store's Changed once.
        new PinStore(_db).SetPinned("acct", "<1@x>", false);
        Sync(_db, other);
        Assert.Empty(pins.GetPinned("acct"));
        Assert.Equal(1, fired);
    }

    // As SettingsSyncer does it: the other PC's document merged into this one's, and what wins applied.
    private static void Sync(UserDatabase from, UserDatabase to)
    {
        // Both exports share one timestamp. The receiving side's export is merged with the
        // sender's, and ToApply holds what the merge says should change there.
        var now = DateTimeOffset.UtcNow;
        var merge = SyncMerge.Merge(new UserDataSync(to).Export("to", now), [new UserDataSync(from).Export("from", now)]);
        new UserDataSync(to).Import(merge.ToApply!);
    }

    [Fact]
    public void A_daily_copy_is_taken_once_a_day_without_the_local_mail_and_old_ones_pruned()
    {
        var path = _folder.File("user.db");
        var backups = _folder.File("backups");
        var clock = new DataTestClock(new(2026, 5, 1, 12, 0, 0, TimeSpan.Zero));
        // One outbox message is put in the live database so the copy can be shown to leave it out.
        new LocalMailStore(_db, clock).Add(new("a", LocalMailKind.Outbox, [1], "", "", "", false));

        // The first Daily call of a day makes a copy and returns non-null. A second call the same
        // day returns null.
        Assert.NotNull(DatabaseBackups.Daily(path, backups, clock));
        Assert.Null(DatabaseBackups.Daily(path, backups, clock));
        // Two more days with keep set to 2 leave only the two newest copies, listed newest first
        // and named by their day.
        for (var day = 0; day < 2; day++)
        {
            clock.Now = clock.Now.AddDays(1);
            DatabaseBackups.Daily(path, backups, clock, keep: 2);
        }

        var kept = DatabaseBackups.Backups(backups);
        Assert.Equal(["user-2026-05-03.db", "user-2026-05-02.db"], kept.Select(f => f.Name));
        // The kept copy has no outbox mail, while the live database still holds its message.
        Assert.Empty(new LocalMailStore(new UserDatabase(kept[0].FullName, clock), clock).List(LocalMailKind.Outbox));
        Assert.Single(new LocalMailStore(_db, clock).List(LocalMailKind.Outbox));
    }

    [Fact]
    public void A_damaged_user_database_is_put_back_from_the_newest_copy_that_is_sound()
    {
        var path = _folder.File("user.db");
        var backups = _folder.File("backups");
        var clock = new DataTestClock(new(2026, 5, 1, 12, 0, 0, TimeSpan.Zero));
        // Two daily copies are taken a day apart. The live file and the newer copy are then
        // overwritten.
        new AccountStore(_db).Save(new Account { Id = "first" });
        DatabaseBackups.Daily(path, backups, clock);
        clock.Now = clock.Now.AddDays(1);
        DatabaseBackups.Daily(path, backups, clock);
        // Pooled connections are cleared so no open connection still holds the file being
        // overwritten.
        SqliteConnection.ClearAllPools();
        Damage(path);
        Damage(Path.Combine(backups, "user-2026-05-02.db"));

        Assert.False(DatabaseBackups.IsHealthy(path));
        // RestoreNewest skips the damaged newer copy and returns the day of the copy it restored.
        // The damaged live file is set aside beside it under a user.db.damaged- name.
        Assert.Equal(new DateOnly(2026, 5, 1), DatabaseBackups.RestoreNewest(path, backups, clock));
        Assert.True(DatabaseBackups.IsHealthy(path));
        Assert.Equal(["first"], new AccountStore(new UserDatabase(path, clock)).GetAll().Select(a => a.Id));
        Assert.Single(Directory.GetFiles(_folder.Path, "user.db.damaged-*"));

        SqliteConnection.ClearAllPools();
        Damage(path);
        Directory.Delete(backups, recursive: true);
        Assert.Null(DatabaseBackups.RestoreNewest(path, backups, clock)); // nothing to put back: set aside
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// Sixteen characters repeated 512 times make an 8192-byte text file with no SQLite header at
    /// its start.
    /// </summary>
    private static void Damage(string path) =>
        File.WriteAllText(path, string.Concat(Enumerable.Repeat("not a database. ", 512)));

    [Fact]
    public void Fit_tells_a_current_file_from_an_older_and_a_newer_one_which_do_not_open()
    {
        var user = _folder.File("user.db");
        var cache = _folder.File("cache.db");
        // Constructing a CacheDatabase creates the file with its schema.
        new CacheDatabase(cache);
        // A file that does not exist counts as usable.
        Assert.Equal(SchemaFit.Usable, UserDatabase.Fit(_folder.File("none.db")));
        Assert.Equal((SchemaFit.Usable, SchemaFit.Usable), (UserDatabase.Fit(user), CacheDatabase.Fit(cache)));

        var current = Version(user);
        // A user_version of 1 marks both files as older, and one past the current version marks
        // them as newer. In either case Fit reports it and both constructors throw
        // InvalidOperationException.
        foreach (var (version, fit) in new[] { (1, SchemaFit.Older), (current + 1, SchemaFit.Newer) })
        {
            Version(user, version);
            Version(cache, version);
            Assert.Equal((fit, fit), (UserDatabase.Fit(user), CacheDatabase.Fit(cache)));
            Assert.Throws<InvalidOperationException>(() => new UserDatabase(user, TimeProvider.System));
            Assert.Throws<InvalidOperationException>(() => new CacheDatabase(cache));
        }
    }

    private static int Version(string path, int? set = null)
    {
        // Pooling is off so that disposing the connection closes the file and leaves no pooled
        // handle behind.
        using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        c.Open();
        using var command = c.CreateCommand();
        command.CommandText = set is { } v ? $"PRAGMA user_version = {v}" : "PRAGMA user_version";
        return Convert.ToInt32(command.ExecuteScalar());
    }
}

/// <summary>A temporary folder for one test's database files, removed afterwards.</summary>
internal sealed class DataTestFolder : IDisposable
{
    /// <summary>
    /// Each instance gets its own uniquely named temporary directory.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("brivotor-data-").FullName;

    /// <summary>
    /// Only joins the name to the folder path; no file is created.
    /// </summary>
    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools(); // pooled connections keep the files open
        Directory.Delete(Path, recursive: true);
    }
}

/// <summary>A clock the test moves by hand, in UTC.</summary>
internal sealed class DataTestClock(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// Starts at the given time and moves only when a test sets it.
    /// </summary>
    public DateTimeOffset Now { get; set; } = now;

    public override DateTimeOffset GetUtcNow() => Now;

    /// <summary>
    /// Local time is UTC, so anything worked out from the local day matches the UTC clock.
    /// </summary>
    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
}
