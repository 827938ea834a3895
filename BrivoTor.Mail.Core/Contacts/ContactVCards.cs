using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoTor.Mail.Core.Contacts;

public static class ContactVCards
{
    /// <summary>A parsed card → a contact of the given source.</summary>
    public static Contact ToContact(VCardEntry card, string source)
    {
        var addresses = Contact.NormalizeAddresses(card.Emails);
        // A blank or whitespace UID counts as none, so it cannot pull unrelated cards onto one id.
        var uid       = string.IsNullOrWhiteSpace(card.Uid) ? null : card.Uid.Trim();

        // A card's identity is its UID — the same card re-imported, or several files carrying
        // the same contact, land on one id.  A card without one falls back to what it says:
        // its name, phone, company and addresses.
        var id      = ContactIds.For(source, uid ?? FieldsKey(Fn(card, addresses), addresses, card));
        var name    = Fn(card, addresses);

        return new Contact
        {
            Id        = id,
            Name      = name,
            Addresses = addresses,
            Phone     = card.Tel ?? "",
            Company   = card.Org ?? "",
            Notes     = card.Note ?? "",
            Source    = source,
            SourceKey = uid,
            VCard     = card.Raw,
        }.Normalize();
    }

    /// <summary>
    /// An id from the fields a card carries, for a card with no UID.
    /// </summary>
    private static string FieldsKey(string name, IReadOnlyList<string> addresses, VCardEntry card)
    {
        // The "fields" prefix marks the key as built from fields, and newlines keep adjacent
        // values from running together.
        var parts = new List<string> { "fields", name, card.Tel ?? "", card.Org ?? "" };
        parts.AddRange(addresses);
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Every contact in <paramref name="vcardText"/> — a .vcf holds as many as it has BEGIN
    /// VCARD blocks.
    /// </summary>
    public static IReadOnlyList<Contact> ToContacts(string vcardText, string source)
        => VCard.Parse(vcardText).Select(card => ToContact(card, source)).ToList();

    private static string Fn(VCardEntry card, IReadOnlyList<string> addresses)
        => card.FormattedName
        ?? Join(card.Given, card.Family)
        ?? (addresses.Count > 0 ? addresses[0].Split('@')[0] : "");

    private static string? Join(string? given, string? family)
    {
        var parts = new[] { given, family }
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!.Trim());
        var joined = string.Join(' ', parts);
        // Null rather than empty, so Fn's ?? moves on to the address when both parts are blank.
        return joined.Length > 0 ? joined : null;
    }
}
