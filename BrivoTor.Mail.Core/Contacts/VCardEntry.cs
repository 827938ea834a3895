using System.Collections.Generic;

namespace BrivoTor.Mail.Core.Contacts;

/// <summary>What one vCard gave us.  <see cref="Emails"/> is every EMAIL field it had —
/// a card can have several, and keeping only the first quietly lost the rest.</summary>
/// <param name="Raw">The card exactly as it was written — kept verbatim so TYPE params, PHOTO
/// and any X- properties come back out when the contact is written to a file.</param>
public sealed record VCardEntry(
    string? FormattedName,
    string? Family,
    string? Given,
    IReadOnlyList<string> Emails,
    string? Tel,
    string? Org,
    string? Note,
    string? Uid,
    string Raw);
