using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoTor.Mail.Core.Contacts;

/// <summary>Deciding what a merge actually changes.</summary>
public static class ContactImport
{
    /// <summary>
    /// What a merge of <paramref name="incoming"/> into <paramref name="live"/> does.  Pure,
    /// deterministic, and safe to dry-run — which the manual import relies on: it shows the
    /// plan before it commits.
    /// </summary>
    /// <remarks>
    /// A contact is new if nothing matches it; an existing contact is matched by exact ID first
    /// (the same file re-imported), then by the key its source gave it, and, failing that, by
    /// any e-mail address it already had
    /// (a colleague on another device holding the same person under a different UID).  The
    /// address match is exact — "Joe Smith" and "John Smith" are different people, so a
    /// shared surname is not grounds for a merge.
    ///
    /// Live contacts are never removed: a file with fewer contacts than the directory is not
    /// a request to delete the rest.
    /// </remarks>
    public static ImportPlan Plan(
        IReadOnlyList<Contact> live,
        IReadOnlyList<Contact> incoming)
    {
        // Both maps start with the same references. A contact counts as changed only when its
        // entry in working no longer points at the object in original. ToDictionary throws if two
        // live contacts share an Id.
        var working = live.ToDictionary(c => c.Id);
        var original = live.ToDictionary(c => c.Id);
        // Ordinal keys: incoming addresses are lower-cased by Normalize, so they match stored
        // addresses only as those are stored.
        var byAddress = new Dictionary<string, string>(StringComparer.Ordinal);

        // TryAdd keeps the first owner of an address, so an address shared by two live contacts
        // resolves to the earlier one.
        foreach (var contact in live)
            foreach (var address in contact.Addresses)
                byAddress.TryAdd(address, contact.Id);

        var addedIds = new List<string>();     // ids of contacts that are new
        foreach (var raw in incoming)
        {
            // Normalize before matching, so addresses and the source key compare trimmed. A
            // contact with nothing in it is skipped rather than added.
            var contact = raw.Normalize();
            if (contact.IsBlank) continue;

            // Order matters: Id first, then source key, then the first address that has an owner.
            // The key search runs over working, so it includes contacts added earlier in this run.
            var id = working.ContainsKey(contact.Id)
                ? contact.Id
                : contact.SourceKey is { } key && working.Values.FirstOrDefault(c => c.SourceKey == key) is { } keyed
                    ? keyed.Id
                    : contact.Addresses.Select(address => byAddress.GetValueOrDefault(address))
                                       .FirstOrDefault(id => id is not null);

            if (id is null)
            {
                // A later incoming contact with the same Id matches this one by Id and is filled
                // into it rather than added twice.
                working[contact.Id] = contact;
                addedIds.Add(contact.Id);
                Index(contact);
                continue;
            }

            var merged = Fill(working[id], contact);
            // Fill hands back the same reference when nothing differs, so this check stands in for
            // a field comparison.
            if (!ReferenceEquals(merged, working[id]))
            {
                working[id] = merged;
                Index(merged);
            }
        }

        // "Updated" counts GAINS, not contacts touched: the same example file matching every
        // contact seen before says "0 updated", and that is what "already loaded" looks like.
        var added   = addedIds.Select(id => working[id]).ToList();
        // Only contacts that were live at the start are reported as changed. A contact added in
        // this run and filled later stays in Add, with its merged state.
        var changed = original.Keys
                              .Where(id => !ReferenceEquals(working[id], original[id]))
                              .Select(id => working[id])
                              .ToList();

        return new ImportPlan(added, changed);

        // Makes a new or merged contact's addresses matchable by later incoming contacts, without
        // taking an address from its first owner.
        void Index(Contact contact)
        {
            foreach (var address in contact.Addresses)
                byAddress.TryAdd(address, contact.Id);
        }
    }

    /// <summary>
    /// Fills the blanks of <paramref name="existing"/> from <paramref name="incoming"/> —
    /// values a contact already has are never overwritten, and addresses are added rather
    /// than replaced.
    /// </summary>
    /// <remarks>The source is filled along with the value: a phone or company over a VCARD
    /// row should remember that it came over a VCARD, or a later edit pushes it the wrong
    /// way.</remarks>
    public static Contact Fill(Contact existing, Contact incoming)
    {
        // Existing addresses stay first and in their order, and new ones follow. Distinct compares
        // ordinally, so a case difference counts as a new address.
        var addresses = existing.Addresses.Concat(incoming.Addresses)
                                .Distinct()
                                .ToList();

        var merged = existing with
        {
            Name    = existing.Name    is { Length: > 0 } ? existing.Name    : incoming.Name,
            Phone   = existing.Phone   is { Length: > 0 } ? existing.Phone   : incoming.Phone,
            Company = existing.Company is { Length: > 0 } ? existing.Company : incoming.Company,
            Notes   = existing.Notes   is { Length: > 0 } ? existing.Notes   : incoming.Notes,
        };

        // Reuse the sequence when nothing was added, so "nothing changed" is a reference
        // check rather than a value comparison.
        merged.Addresses = addresses.Count == existing.Addresses.Count
            ? existing.Addresses
            : addresses;
        merged.Source    = existing.Source    ?? incoming.Source;
        merged.SourceKey = existing.Source    is null ? incoming.SourceKey : existing.SourceKey;
        merged.VCard     = existing.VCard     ?? incoming.VCard;

        // SameAs compares every field including Id, so an unchanged merge returns the existing
        // reference itself.
        return merged.SameAs(existing) ? existing : merged;
    }
}
