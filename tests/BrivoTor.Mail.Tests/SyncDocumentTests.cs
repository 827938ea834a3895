/*
 * Tests the settings-sync document on its own: the JSON round trip, which payloads parsing
 * refuses, how rows stamped too far ahead of the clock are dropped, the account key that names an
 * account across machines, and the translation between local account ids and those keys.
 */
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Settings;
using BrivoTor.Mail.Core.SettingsSync;

namespace BrivoTor.Mail.Tests;

public class SyncDocumentTests
{
    /// <summary>
    /// Meta with a fixed Created stamp, the given Updated stamp, device "dev", version 1 and not
    /// deleted, in the order the JSON below names them.
    /// </summary>
    private static SyncMeta Meta(string updated) => new("2024-01-01T00:00:00Z", updated, "dev", 1, false);

    /// <summary>
    /// An account with only the IMAP host, login, address and sort order set, which is all the key
    /// mapping reads.
    /// </summary>
    private static Account Account(string id, string host, string user, int order = 0) =>
        new() { Id = id, Imap = new(host, 993, TransportSecurity.SslOnConnect), Username = user, EmailAddress = user, SortOrder = order };

    [Fact]
    public void A_document_survives_its_own_wire_format_with_enums_written_by_name()
    {
        var doc = new SyncDocument { Device = "d", Machine = "PC", Written = "2024-05-01T00:00:00Z" };
        doc.Appearance = new(new AppearanceSettings { TextSize = TextSize.Large, Looks = [new("l1", "Mine", 0x112233, 0xFFFFFF, 0x3366CC)] },
            Meta("2024-05-01T00:00:00Z"));
        doc.Reminders = [new("acc/sam", "<m@x>", "2024-06-01T08:00:00Z", "UTC", "Hi", "bob@x.com", true, Meta("2024-05-01T00:00:00Z"), "call")];

        var json = SyncJson.Serialize(doc);
        var back = SyncJson.TryParse(json)!;

        // Enums are written by name. Serializing the parsed document again gives identical text,
        // so the wire form is stable.
        Assert.Contains("\"Large\"", json);
        Assert.Equal(doc.Appearance, back.Appearance);
        Assert.Equal(doc.Reminders, back.Reminders);
        Assert.Equal(json, SyncJson.Serialize(back));
    }

    /// <summary>
    /// Each payload must make TryParse return null, not a partial document. The cases are bad JSON,
    /// a null row, a row with a null Updated stamp, a TextSize name that does not exist, and a null
    /// collection.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("{\"Pins\":[null]}")]
    [InlineData("{\"Pins\":[{\"Account\":\"a\",\"MessageKey\":\"k\",\"Meta\":{\"Created\":\"x\",\"Updated\":null,\"Device\":\"d\",\"Version\":1,\"Deleted\":false}}]}")]
    [InlineData("{\"Appearance\":{\"Value\":{\"TextSize\":\"Huge\"},\"Meta\":{\"Created\":\"x\",\"Updated\":\"y\",\"Device\":\"d\",\"Version\":1,\"Deleted\":false}}}")]
    [InlineData("{\"Contacts\":null}")]
    public void A_payload_that_cannot_be_merged_safely_is_refused_whole(string json) =>
        Assert.Null(SyncJson.TryParse(json));

    [Fact]
    public void Rows_stamped_beyond_the_clock_margin_or_unreadable_are_dropped_before_merging()
    {
        var now = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // A stamp one day beyond now plus ClockMargin.
        var far = (now + SyncDocumentCheck.ClockMargin + TimeSpan.FromDays(1)).ToString("o");
        var doc = new SyncDocument { Favorites = new(["a|Inbox"], Meta(far)) };
        doc.Pins = [new("a", "ok", Meta(now.AddHours(1).ToString("o"))), new("a", "days", Meta(now.AddDays(3).ToString("o"))),
            new("a", "far", Meta(far)), new("a", "bad", Meta("soon"))];

        // Only the pin stamped an hour ahead is kept. The three-day pin, the far pin and the
        // unreadable "soon" pin are dropped, and Favorites, stamped far ahead, becomes null.
        var kept = SyncDocumentCheck.Orderable(doc, now);

        Assert.Equal(["ok"], kept.Pins.Select(p => p.MessageKey));
        Assert.Null(kept.Favorites);
    }

    [Fact]
    public void An_account_key_is_the_provider_domain_or_the_hosts_base_domain_and_the_bare_login()
    {
        // The key is a lower-cased domain, a slash and the login, with trailing spaces and dots
        // trimmed. A provider domain that the host ends in is used; otherwise the host's base
        // domain is used, keeping two-part suffixes such as co.uk. The login drops its domain only
        // when that domain matches the key's domain.
        Assert.Equal("brivo.net/sam", AccountKey.Of("imap.mail.brivo.net", "Sam@Brivo.net ", "Brivo.net."));
        Assert.Equal("example.co.uk/sam@other.com", AccountKey.Of("imap.example.co.uk", "sam@other.com", "brivo.net"));
        Assert.Equal("example.com/sam", AccountKey.Of("mail.example.com", "sam@example.com", null));
    }

    [Fact]
    public void Two_accounts_on_one_key_map_to_the_first_in_presentation_order()
    {
        // Login case is ignored, so both accounts give the key x.com/sam. The account with the
        // lower SortOrder owns the key, and the other account gets no key.
        var map = new AccountKeyMap([Account("second", "imap.x.com", "sam", 2), Account("first", "mail.x.com", "SAM", 1)], null);

        Assert.Equal("first", map.IdOf("x.com/sam"));
        Assert.Null(map.KeyOf("second"));
    }

    [Fact]
    public void Translation_swaps_account_ids_for_keys_and_back_leaving_out_accounts_not_set_up_here()
    {
        var map = new AccountKeyMap([Account("id1", "imap.x.com", "sam@x.com")], null);
        // Locally, favorites and pins name accounts by id. An id with no account here is dropped,
        // while an entry already in key form for an account set up elsewhere passes through
        // unchanged both ways.
        var local = new SyncDocument { Favorites = new(["id1|URL:inbox", "gone|URL:old", "y.com/bob|URL:kept"], Meta("2024-05-01T00:00:00Z")) };
        local.Pins = [new("id1", "k1", Meta("2024-05-01T00:00:00Z")), new("gone", "k2", Meta("2024-05-01T00:00:00Z"))];

        var wire = SyncTranslation.ToWire(local, map);
        var back = SyncTranslation.ToLocal(wire, map);

        Assert.Equal(["x.com/sam|URL:inbox", "y.com/bob|URL:kept"], wire.Favorites!.Keys);
        Assert.Equal(["x.com/sam"], wire.Pins.Select(p => p.Account));
        Assert.Equal(["id1|URL:inbox", "y.com/bob|URL:kept"], back.Favorites!.Keys);
        Assert.Equal(["id1"], back.Pins.Select(p => p.Account));
    }
}
