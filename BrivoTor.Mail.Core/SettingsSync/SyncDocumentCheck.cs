using System.Globalization;
using System.Linq;

namespace BrivoTor.Mail.Core.SettingsSync;

/// <summary>
/// Whether a decoded <see cref="SyncDocument"/> is safe to merge, and the one place
/// clock-skew handling lives.
/// </summary>
/// <remarks>
/// <para>
/// Two things are decided here:
/// </para>
/// <list type="bullet">
/// <item><description>
/// Soundness. Every nested row is a reference type, so a JSON value of <c>null</c> for a
/// row, or a sparse <c>Meta</c> that left <c>Created</c> or <c>Updated</c> null, survives
/// deserialization under nullable annotations the compiler never enforces at that boundary.
/// Such a document is rejected as a whole rather than merged.
/// </description></item>
/// <item><description>
/// Clock skew. A sound row can still carry an <c>Updated</c> stamp minted by a peer whose
/// clock ran far ahead. Such a row would win every merge against it, so its value or
/// tombstone would survive in every peer's file. Rows stamped further ahead than
/// <see cref="ClockMargin"/> are therefore dropped.
/// </description></item>
/// </list>
/// <para>
/// The margin is applied by pruning the document rather than by filtering inside the merge:
/// staleness is a fact about a row, not a question about a side of the merge, and keeping it
/// to one place is the whole point.
/// </para>
/// </remarks>
public static class SyncDocumentCheck
{
    /// <summary>
    /// How far ahead of this machine's clock a row's Updated stamp may be and still be
    /// honoured, per <see cref="Orderable"/>.
    /// </summary>
    public static readonly TimeSpan ClockMargin = TimeSpan.FromDays(1);

    /// <summary>
    /// Whether the document carries everything the merge relies on being present.
    /// </summary>
    public static bool IsSound(SyncDocument d)
    {
        // One null list or envelope string rejects the whole document. The merge enumerates every
        // list and reads these strings without null checks.
        if (d is null || d.Device is null || d.Machine is null || d.Written is null
            || d.Pins is null || d.Reminders is null || d.RemoteContent is null
            || d.RemoteContentSenders is null || d.Recipients is null || d.Contacts is null
            || d.PrimarySenders is null)
        {
            return false;
        }

        // Favorites and Appearance may be absent. When present, every key and the meta must be
        // there.
        if (d.Favorites is { } f && (f.Keys is null || !f.Keys.All(k => k is not null) || !Sound(f.Meta)))
        {
            return false;
        }

        if (d.Appearance is { } a && (a.Value is null || !Sound(a.Meta)))
        {
            return false;
        }

        // A single unsound row rejects the document, not just that row. The key fields checked
        // here are what SyncMerge groups and indexes by.
        return d.Pins.All(r => r is not null && r.Account is not null && r.MessageKey is not null && Sound(r.Meta))
            && d.Reminders.All(r => r is not null && r.Account is not null && r.MessageKey is not null && r.Due is not null
                && r.TimeZone is not null && r.Subject is not null && r.Sender is not null && r.Note is not null && Sound(r.Meta))
            && d.RemoteContent.All(r => r is not null && r.Account is not null && r.MessageKey is not null && Sound(r.Meta))
            && d.RemoteContentSenders.All(r => r is not null && r.Account is not null && r.Address is not null && Sound(r.Meta))
            && d.Recipients.All(r => r is not null && r.Address is not null && r.Name is not null && r.LastSent is not null && Sound(r.Meta))
            && d.Contacts.All(r => r is not null && r.Id is not null && r.Name is not null && r.Addresses is not null
                && r.Phone is not null && r.Company is not null && r.Notes is not null
                && r.Addresses.All(x => x is not null) && Sound(r.Meta))
            && d.PrimarySenders.All(r => r is not null && r.Address is not null && Sound(r.Meta));
    }

    /// <summary>
    /// This checks presence only. Whether Updated actually parses is left to Orderable, which drops
    /// unreadable rows.
    /// </summary>
    private static bool Sound(SyncMeta meta) =>
        meta is not null && meta.Created is not null && meta.Updated is not null && meta.Device is not null;

    /// <summary>
    /// The same document with every row whose stamp is more than <see cref="ClockMargin"/>
    /// in the future of <paramref name="now"/>, or cannot be read, removed.
    /// </summary>
    /// <remarks>
    /// A row is removed rather than a stamp altered, so no made-up instant ever enters
    /// the merge.
    /// </remarks>
    public static SyncDocument Orderable(SyncDocument d, DateTimeOffset now)
    {
        // Call this only on a document IsSound accepted, because meta is dereferenced unchecked.
        // Example: with now at noon, latest is noon the next day, and a stamp exactly at latest is
        // kept (<=).
        DateTimeOffset latest = now + ClockMargin;
        // An Updated that fails to parse drops the row here. It is not ordered as MinValue, which
        // is what SyncMerge.Stamp would do with it.
        bool Orderable(SyncMeta meta) =>
            DateTimeOffset.TryParse(meta.Updated, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out DateTimeOffset at) && at <= latest;

        List<T> Applicable<T>(IReadOnlyList<T> rows, Func<T, SyncMeta> meta) =>
            rows.Where(r => Orderable(meta(r))).ToList();

        // `with { }` is a shallow copy. The caller's document keeps its lists because each is
        // reassigned below rather than changed, but the rows themselves are shared.
        SyncDocument copy = d with { };
        FavoritesRow? fav = d.Favorites;
        // A singleton stamped too far ahead becomes null, the same as a document that never
        // carried it.
        copy.Favorites = fav is not null && Orderable(fav.Meta) ? fav : null;
        AppearanceRow? app = d.Appearance;
        copy.Appearance = app is not null && Orderable(app.Meta) ? app : null;
        copy.Pins = Applicable(d.Pins, r => r.Meta);
        copy.Reminders = Applicable(d.Reminders, r => r.Meta);
        copy.RemoteContent = Applicable(d.RemoteContent, r => r.Meta);
        copy.RemoteContentSenders = Applicable(d.RemoteContentSenders, r => r.Meta);
        copy.Recipients = Applicable(d.Recipients, r => r.Meta);
        copy.Contacts = Applicable(d.Contacts, r => r.Meta);
        copy.PrimarySenders = Applicable(d.PrimarySenders, r => r.Meta);
        return copy;
    }
}
