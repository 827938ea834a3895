/*
 * Checks vCard reading and writing and the mapping to Contact: unfolding, unescaping,
 * quoted-printable decoding, property order, round trips, folding at 75 octets, contact ids, and
 * the choice of charset for raw bytes. Each test builds its card text inline.
 */
using System.Text;
using BrivoTor.Mail.Core.Contacts;

namespace BrivoTor.Mail.Tests;

public class VCardTests
{
    [Fact]
    public void Every_card_in_a_file_is_read_with_folded_lines_joined_and_preferred_address_first()
    {
        // Line ends mix \n and \r\n. "FN:Samantha" continues on "  Lee", and unfolding drops one
        // space to give "Samantha Lee". The third card has only VERSION and must be dropped, so
        // the count is 2. The PREF email comes first, mailto: and tel: prefixes go, and ORG keeps
        // its first component with the comma unescaped.
        var text = "BEGIN:VCARD\nVERSION:3.0\nFN:Samantha\n  Lee\nitem1.EMAIL;TYPE=INTERNET:work@x.com\n"
            + "EMAIL;TYPE=INTERNET,PREF:mailto:home@x.com\nTEL:tel:+1 555\nORG:Acme\\, Inc;Sales\nEND:VCARD\r\n"
            + "BEGIN:VCARD\r\nVERSION:3.0\r\nN:Doe;Jane;;;\r\nNOTE:two\\nlines\r\nEND:VCARD\r\n"
            + "BEGIN:VCARD\r\nVERSION:3.0\r\nEND:VCARD\r\n";

        var cards = VCard.Parse(text);

        Assert.Equal(2, cards.Count);
        Assert.Equal("Samantha Lee", cards[0].FormattedName);
        Assert.Equal(["home@x.com", "work@x.com"], cards[0].Emails);
        Assert.Equal(("+1 555", "Acme, Inc"), (cards[0].Tel, cards[0].Org));
        // N is split as family;given, and the escaped \n in NOTE becomes a real newline.
        Assert.Equal(("Doe", "Jane", "two\nlines"), (cards[1].Family, cards[1].Given, cards[1].Note));
    }

    [Fact]
    public void Quoted_printable_values_are_decoded_by_their_charset_across_soft_line_breaks()
    {
        // "=" at a line end is a soft break, so "J=" joined with "=FCrgen" yields "Jürgen" through
        // CHARSET=ISO-8859-1. NOTE has no charset, and its two UTF-8 bytes for é are split across
        // the break yet must decode as one character.
        var text = "BEGIN:VCARD\r\nVERSION:2.1\r\nN;ENCODING=QUOTED-PRINTABLE;CHARSET=ISO-8859-1:M=FCller;J=\r\n=FCrgen\r\n"
            + "NOTE;QUOTED-PRINTABLE:Caf=C3=\r\n=A9\r\nEND:VCARD\r\n";

        var card = Assert.Single(VCard.Parse(text));

        Assert.Equal(("Müller", "Jürgen", "Café"), (card.Family, card.Given, card.Note));
    }

    [Fact]
    public void Pictures_are_shed_on_reading_while_other_unmodelled_properties_are_written_back()
    {
        var text = "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Sam Lee\r\nPHOTO;ENCODING=b:AAAA\r\n BBBB\r\n"
            + "X-SKYPE:sam.lee\r\nADR;TYPE=HOME:;;1 Main St;Town;;;\r\nEMAIL:sam@x.com\r\nEND:VCARD\r\n";
        // Changing Phone checks that writing updates TEL while keeping the stored extra
        // properties.
        var contact = ContactVCards.ToContact(VCard.Parse(text)[0], ContactSources.File) with { Phone = "555" };

        var written = VCard.Write(contact);

        Assert.DoesNotContain("PHOTO", contact.VCard);
        // The folded continuation line of PHOTO must go too, not just its first line.
        Assert.DoesNotContain("BBBB", written);
        Assert.Contains("\r\nX-SKYPE:sam.lee\r\n", written);
        Assert.Contains("\r\nADR;TYPE=HOME:;;1 Main St;Town;;;\r\n", written);
        Assert.Contains("\r\nTEL:555\r\n", written);
        Assert.Single(VCard.Parse(written));
    }

    [Fact]
    public void A_written_card_reads_back_to_the_same_contact()
    {
        // The company's ";" and "," need escaping, and the notes hold a newline plus 60 two-byte
        // characters, which forces folding.
        var contact = new Contact
        {
            Id = "id-1", Name = "Ana María de la Cruz", Addresses = ["ana@x.com", "a@y.org"], Phone = "+34 600",
            Company = "Cruz; Hijos, S.A.", Notes = "first line\nsecond " + new string('ñ', 60),
        };

        var card = VCard.Parse(VCard.Write(contact)).Single();

        Assert.Equal((contact.Id, contact.Name, contact.Phone, contact.Company, contact.Notes),
            (card.Uid, card.FormattedName, card.Tel, card.Org, card.Note));
        Assert.Equal(contact.Addresses, card.Emails);
        // The last word of the name becomes the family name and the rest the given name.
        Assert.Equal(("Cruz", "Ana María de la"), (card.Family, card.Given));
    }

    [Fact]
    public void Long_lines_fold_at_75_octets_without_cutting_a_character()
    {
        // The leading x makes the byte count odd, so folding at fixed byte steps would land inside
        // a two-byte é. Parsing back to the exact notes shows no character was cut.
        var notes = "x" + new string('é', 100);
        var written = VCard.Write(new Contact { Name = "N", Notes = notes });

        var lines = written.Split("\r\n");
        Assert.All(lines, l => Assert.True(Encoding.UTF8.GetByteCount(l) <= 75));
        // At least one continuation line must exist, starting with a space.
        Assert.Contains(lines, l => l.StartsWith(' '));
        Assert.Equal(notes, VCard.Parse(written)[0].Note);
    }

    [Fact]
    public void The_stored_structured_name_is_kept_while_it_still_spells_the_name_and_redone_when_renamed()
    {
        // The stored N "Doe;Jane;Q;Dr.;" spells "Dr. Jane Q Doe", so it is kept. After renaming to
        // "Jane Smith" it is rebuilt with empty middle and prefix.
        var stored = new Contact { Name = "Dr. Jane Q Doe", VCard = "BEGIN:VCARD\r\nN:Doe;Jane;Q;Dr.;\r\nEND:VCARD\r\n" };

        Assert.Contains("\r\nN:Doe;Jane;Q;Dr.;\r\n", VCard.Write(stored));
        Assert.Contains("\r\nN:Smith;Jane;;;\r\n", VCard.Write(stored with { Name = "Jane Smith" }));
    }

    [Fact]
    public void A_card_gets_a_stable_id_from_its_uid_or_else_its_fields_and_a_name_from_what_it_has()
    {
        const string withUid = "BEGIN:VCARD\r\nUID:abc\r\nN:Lee;Sam;;;\r\nEND:VCARD\r\n";
        const string bare = "BEGIN:VCARD\r\nEMAIL:Sam.Lee@X.com\r\nEND:VCARD\r\n";

        var a = ContactVCards.ToContacts(withUid, "file").Single();
        var b = ContactVCards.ToContacts(bare, "file").Single();

        // With a UID, renaming keeps the id, but a different source string changes it. Without a
        // UID, the same fields give the same id on every parse.
        Assert.Equal(a.Id, ContactVCards.ToContacts(withUid.Replace("Sam", "Samuel"), "file").Single().Id);
        Assert.NotEqual(a.Id, ContactVCards.ToContacts(withUid, "outlook").Single().Id);
        Assert.Equal(b.Id, ContactVCards.ToContacts(bare, "file").Single().Id);
        Assert.Equal(("Sam Lee", "abc"), (a.Name, a.SourceKey));
        // With no name, the lowercased local part of the email is used, and the address itself is
        // lowercased.
        Assert.Equal(("sam.lee", "sam.lee@x.com"), (b.Name, b.Addresses[0]));
    }

    [Fact]
    public void Card_bytes_are_read_as_utf8_when_valid_and_as_windows_1252_otherwise()
    {
        Assert.Equal("FN:José", VCard.TextOf(Encoding.UTF8.GetBytes("FN:José")));
        // 0xE9 0x80 is not valid UTF-8, so the whole text falls back to windows-1252, where these
        // bytes read as é and €.
        Assert.Equal("FN:José€", VCard.TextOf([.. "FN:Jos"u8, 0xE9, 0x80]));
    }
}
