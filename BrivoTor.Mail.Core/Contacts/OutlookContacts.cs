using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoTor.Mail.Core.Contacts;

/// <summary>A record of Outlook's address book, as the drivers read it.</summary>
///
/// <param name="EntryId">Outlook's own stable id for the record — survives a rename, which
/// is the whole reason it is the contact's identity.</param>
/// <param name="FullName">As Outlook shows it.</param>
public sealed record OutlookContactFields(
    string EntryId,
    string? FullName,
    IReadOnlyList<string> Emails,
    string? Company,
    string? Phone,
    string? Notes);

public static class OutlookContacts
{
    /// <summary>An Outlook record → a contact.  The EntryId IS the identity.</summary>
    public static Contact ToContact(OutlookContactFields fields)
    {
        // Null entries and entries without '@' are dropped before normalizing, so only
        // address-like values are kept.
        var addresses = Contact.NormalizeAddresses(fields.Emails.Where(e => e is not null && e.Contains('@')));
        var name      = fields.FullName?.Trim() is { Length: > 0 } full
            ? full
            : addresses.Count > 0 ? addresses[0].Split('@')[0] : "";

        // Id and SourceKey both come from EntryId, so a renamed record keeps its id.
        return new Contact
        {
            Id        = ContactIds.For(ContactSources.Outlook, fields.EntryId),
            Name      = name,
            Addresses = addresses,
            Phone     = fields.Phone ?? "",
            Company   = fields.Company ?? "",
            Notes     = fields.Notes ?? "",
            Source    = ContactSources.Outlook,
            SourceKey = fields.EntryId,
        }.Normalize();
    }
}
