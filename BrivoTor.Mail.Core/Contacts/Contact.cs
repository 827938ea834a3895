namespace BrivoTor.Mail.Core.Contacts;

/// <summary>
/// One person in the address book.
///
/// Operations derive what to show rather than storing it, and a contact with no name shows the address it has,
/// not a blank.
/// </summary>
/// <remarks>
/// <para>
/// A contact is drawn as a tinted initial. <see cref="AvatarName"/> is what that initial is taken from.
/// </para>
/// </remarks>
public sealed record Contact
{
    /// <summary>A new identifier for each new contact.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Empty rather than null by default, because DisplayName, IsBlank and Normalize read Length or
    /// call Trim on it; the same holds for Phone, Company and Notes.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>The addresses, primary first.</summary>
    public IReadOnlyList<string> Addresses { get; set; } = [];
    /// <summary>
    /// Phone, Company and Notes are free text: Normalize trims them but keeps their case, unlike
    /// addresses.
    /// </summary>
    public string Phone { get; init; } = "";
    public string Company { get; init; } = "";
    public string Notes { get; init; } = "";

    /// <summary>Where the contact came from.</summary>
    public string Source { get; set; } = "";

    /// <summary>
    /// The key under which an import matched this contact before, so importing again updates that contact rather
    /// than adding another. Null for a contact made here.
    /// </summary>
    public string? SourceKey { get; set; }

    /// <summary>The contact's card text as imported; null for a contact made here.</summary>
    public string? VCard { get; set; }

    /// <summary>What to call the contact: the name, then the address, then the organisation.</summary>
    public string DisplayName =>
        Name.Length > 0 ? Name
        : Addresses.Count > 0 ? Addresses[0]
        : Company.Length > 0 ? Company
        : "(No name)";

    /// <summary>The string the tinted initial is taken from: the name, then the address, then the organisation.</summary>
    public string AvatarName => Name.Length > 0 ? Name : Addresses.Count > 0 ? Addresses[0] : Company;

    /// <summary>The second line of a row: the primary address, or the organisation where there is no address.</summary>
    public string Subtitle => Addresses.Count > 0 ? Addresses[0] : Company;

    /// <summary>The address a compose offers to address mail to.</summary>
    public string? PrimaryAddress => Addresses.Count > 0 ? Addresses[0] : null;

    /// <summary>
    /// A contact with nothing in across all five fields — the empty new contact. <see cref="Source"/> and the
    /// import key describe how it was made rather than what it holds.
    /// </summary>
    public bool IsBlank => Name.Length == 0 && Addresses.Count == 0 && Phone.Length == 0
        && Company.Length == 0 && Notes.Length == 0;

    /// <summary>Trimmed and lower-cased, so a save and a later import both key off the same string.</summary>
    public Contact Normalize() => this with
    {
        Name = Name.Trim(), Addresses = NormalizeAddresses(Addresses),
        Phone = Phone.Trim(), Company = Company.Trim(), Notes = Notes.Trim(),
        // Blank is not a key: two contacts with the same empty key are not the same contact.
        SourceKey = string.IsNullOrWhiteSpace(SourceKey) ? null : SourceKey.Trim()
    };

    /// <summary>Addresses trimmed and lower-cased, blanks and duplicates dropped, in their order.</summary>
    public static IReadOnlyList<string> NormalizeAddresses(IEnumerable<string> addresses) =>
        [.. addresses.Select(a => a.Trim().ToLowerInvariant()).Where(a => a.Length > 0).Distinct()];

    /// <summary>
    /// What to save, given the fields as opened, as typed, and as currently stored.
    ///
    /// Per field, not whole-record: a field the user did not edit keeps the stored value, so changes stored
    /// since the window opened are not reverted.
    /// </summary>
    public static Contact Refresh(Contact loaded, Contact typed, Contact stored) => stored with
    {
        Name = typed.Name == loaded.Name ? stored.Name : typed.Name,
        Phone = typed.Phone == loaded.Phone ? stored.Phone : typed.Phone,
        Company = typed.Company == loaded.Company ? stored.Company : typed.Company,
        Notes = typed.Notes == loaded.Notes ? stored.Notes : typed.Notes,
        Addresses = typed.Addresses.SequenceEqual(loaded.Addresses) ? stored.Addresses : typed.Addresses
    };

    /// <summary>
    /// Whether this contact is the same as the other, field for field rather than by reference.
    ///
    /// An imported contact supersedes a stored one only when something differs; an equal pair is a no-op.
    /// </summary>
    /// <remarks>
    /// The source and source key are compared too.
    /// </remarks>
    public bool SameAs(Contact other) => Id == other.Id && Name == other.Name && Phone == other.Phone
        && Company == other.Company && Notes == other.Notes && Source == other.Source
        && SourceKey == other.SourceKey && VCard == other.VCard
        && Addresses.SequenceEqual(other.Addresses);
}

/// <summary>
/// Decided contacts ready to rewrite the book: <paramref name="Add"/> appended, <paramref name="Update"/>
/// replacing the stored contact that shares the identifier.
/// </summary>
/// <remarks>
/// The decision is made by the caller, against values already in hand, so this is what was decided rather than
/// what a book or an app service is due next — which is what lets the platforms share it.
/// </remarks>
public sealed record ImportPlan(IReadOnlyList<Contact> Add, IReadOnlyList<Contact> Update)
{
    /// <summary>
    /// One shared instance with empty lists; IsEmpty is true for it and its Summary reads "Nothing
    /// new to import".
    /// </summary>
    public static readonly ImportPlan Empty = new([], []);

    /// <summary>A re-import of an unchanged source lands here: nothing newer, nothing different, nothing to do.</summary>
    public bool IsEmpty => Add.Count == 0 && Update.Count == 0;

    /// <summary>
    /// The toast: what the import did, or that it did nothing.
    /// </summary>
    public string Summary
    {
        get
        {
            List<string> parts = [];
            // N0 groups digits by the current culture, so 1234 reads "Added 1,234" under an
            // English culture.
            if (Add.Count > 0) parts.Add($"Added {Add.Count:N0}");
            // Only the first part is capitalised: 3 added and 2 updated read "Added 3, updated 2",
            // while 2 updated alone reads "Updated 2".
            if (Update.Count > 0) parts.Add(parts.Count == 0 ? $"Updated {Update.Count:N0}" : $"updated {Update.Count:N0}");
            return parts.Count > 0 ? string.Join(", ", parts) : "Nothing new to import";
        }
    }
}
