using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrivoTor.Mail.Core.SettingsSync;

/// <summary>
/// Wire format for the sync payload.
/// </summary>
/// <remarks>
/// <para>
/// The same options serve both directions. <see cref="Serialize"/> is the single entry point
/// for encoding, so the envelope layer never needs its own <see cref="JsonSerializerOptions"/>.
/// </para>
/// <para>
/// Enums are written and read by name, not ordinal, so reordering or inserting enum members
/// cannot misdecode a peer's file; an unrecognised name fails the decode, and
/// <see cref="TryParse"/> then returns null.
/// </para>
/// </remarks>
public static class SyncJson
{
    /// <summary>
    /// Kept as one shared instance because System.Text.Json caches type metadata per options
    /// object, and building options on each call would redo that work.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Serialize(SyncDocument document) =>
        JsonSerializer.Serialize(document, Options);

    /// <summary>Null when the payload is not a sync document this build understands.</summary>
    public static SyncDocument? TryParse(string json)
    {
        try
        {
            SyncDocument? d = JsonSerializer.Deserialize<SyncDocument>(json, Options);
            // A row that decoded as null, or a Meta that is missing a stamp, is not a
            // document this build can merge safely: merging reads Row.Meta.Created/Updated
            // and nested fields without further checks, so any of these would throw later
            // inside the merge (see SyncDocumentCheck for what each element comprises).
            return d is not null && SyncDocumentCheck.IsSound(d) ? d : null;
        }
        catch (JsonException)
        {
            // Malformed text, a wrong shape and an unrecognised enum name all end here, so callers
            // get the same null as for an unsound document and need only one rejection path.
            return null;
        }
    }
}
