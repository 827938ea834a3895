using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoTor.Mail.Core.Contacts;

public static class ContactOrder
{
    /// <summary>Case-insensitive by DISPLAY NAME, id as the tie-break — so the order never changes.</summary>
    public static readonly IComparer<Contact> Default = Comparer<Contact>.Create((a, b) =>
    {
        var byName = StringComparer.CurrentCultureIgnoreCase.Compare(a.DisplayName, b.DisplayName);
        return byName != 0 ? byName : string.CompareOrdinal(a.Id, b.Id);
    });

    public static List<Contact> Sort(IEnumerable<Contact> contacts)
    {
        // ToList copies, so sorting never reorders the caller's sequence. List.Sort is unstable,
        // which the id tie-break makes harmless.
        var sorted = contacts.ToList();
        sorted.Sort(Default);
        return sorted;
    }
}
