/*
 * Covers ContactImport.Plan, which compares incoming cards with the live contacts and returns what
 * to add, what to update and a summary. Also covered are the three-way Contact.Refresh,
 * Contact.Normalize and ContactIds.For. Cards match by Id, then SourceKey, then address. Merging
 * fills blank fields and adds addresses without overwriting values already present.
 */
using BrivoTor.Mail.Core.Contacts;

namespace BrivoTor.Mail.Tests;

public class ContactImportTests
{
    /// <summary>
    /// Every card built here has the same Source.
    /// </summary>
    private static Contact Person(string id, string name, params string[] addresses) =>
        new() { Id = id, Name = name, Addresses = addresses, Source = "file" };

    [Fact]
    public void Incoming_contacts_match_by_id_then_by_source_key_then_by_address_and_fill_blanks_without_overwriting()
    {
        var sam = Person("1", "Sam", "sam@x.com");
        var jo = Person("2", "", "jo@x.com") with { Phone = "555" };
        Contact[] live = [sam, jo, Person("3", "Kept", "kept@x.com") with { SourceKey = "uid-3" }];

        var plan = ContactImport.Plan(live,
        [
            Person("1", "Samuel", "SAM@x.com", "sam@home.org") with { Company = "Acme" },
            Person("other-id", "Jo Bloggs", "jo@x.com") with { Phone = "999" },
            Person("9", "New", " New@X.com "),
            Person("new-id", "Kept", "kept@work.com") with { SourceKey = "uid-3" },
        ]);

        var updated = plan.Update.ToDictionary(c => c.Id);
        Assert.Equal(("Sam", "Acme"), (updated["1"].Name, updated["1"].Company));
        Assert.Equal(["sam@x.com", "sam@home.org"], updated["1"].Addresses);
        Assert.Equal(("Jo Bloggs", "555"), (updated["2"].Name, updated["2"].Phone));
        Assert.Equal(["kept@x.com", "kept@work.com"], updated["3"].Addresses);
        Assert.Equal(["new@x.com"], Assert.Single(plan.Add).Addresses);
        Assert.Equal("Added 1, updated 3", plan.Summary);
    }

    [Fact]
    public void Reimporting_what_is_already_known_plans_nothing_and_blank_cards_are_ignored()
    {
        Contact[] live = [Person("1", "Sam", "sam@x.com") with { Phone = "555" }];

        // The incoming Sam lacks the phone but adds nothing new. The card with a blank name and no
        // address is dropped, so nothing is planned.
        var plan = ContactImport.Plan(live, [Person("1", "Sam", "sam@x.com"), Person("x", " ")]);

        Assert.True(plan.IsEmpty);
        Assert.Equal("Nothing new to import", plan.Summary);
    }

    [Fact]
    public void Two_new_cards_sharing_an_address_become_one_contact()
    {
        var plan = ContactImport.Plan([], [Person("a", "", "pat@x.com"), Person("b", "Pat", "pat@x.com", "pat@y.com")]);

        var pat = Assert.Single(plan.Add);
        Assert.Equal(("a", "Pat"), (pat.Id, pat.Name));
        Assert.Equal(["pat@x.com", "pat@y.com"], pat.Addresses);
        Assert.Empty(plan.Update);
    }

    [Fact]
    public void A_save_keeps_stored_changes_to_fields_the_user_did_not_edit()
    {
        var loaded = Person("1", "Sam", "sam@x.com") with { Phone = "111", Notes = "old" };
        var typed = loaded with { Phone = "222" };
        var stored = loaded with { Notes = "changed elsewhere", Addresses = ["sam@x.com", "s@y.com"] };

        // Three-way merge: the phone the user edited wins. Notes and Addresses, untouched in the
        // editor, take the values stored since loading.
        var saved = Contact.Refresh(loaded, typed, stored);

        Assert.Equal(("222", "changed elsewhere"), (saved.Phone, saved.Notes));
        Assert.Equal(["sam@x.com", "s@y.com"], saved.Addresses);
    }

    [Fact]
    public void Normalizing_trims_lowercases_and_drops_duplicate_addresses_and_a_blank_import_key()
    {
        // Duplicate addresses are compared after trimming and lowercasing. The blank address and
        // the whitespace SourceKey are dropped.
        var c = new Contact { Name = " Sam ", Addresses = [" Sam@X.com", "sam@x.com", " "], SourceKey = "  " }.Normalize();

        Assert.Equal("Sam", c.Name);
        Assert.Equal(["sam@x.com"], c.Addresses);
        Assert.Null(c.SourceKey);
    }

    [Fact]
    public void The_same_source_and_key_always_give_the_same_version_5_id()
    {
        // The source is trimmed and its case ignored, and the key is trimmed, so both calls give
        // the same name-based version 5 GUID.
        var id = ContactIds.For(" File ", "uid-1");

        Assert.Equal(id, ContactIds.For("file", " uid-1 "));
        Assert.NotEqual(id, ContactIds.For("file", "uid-2"));
        Assert.Equal(5, Guid.Parse(id).Version);
    }
}
