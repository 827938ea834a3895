using System;
using System.Collections.Generic;

namespace BrivoTor.Mail.Core.SettingsSync;

/// <summary>One primary-sender entry — the sending identity. <see cref="Address"/> is the identity key.</summary>
public sealed record PrimarySenderRow(string Address, SyncMeta Meta);

/// <summary>
/// One contact - an explicit, user-authored address-book entry. <see cref="Id"/> (the content id) is the
/// identity key; <see cref="Addresses"/> is the address LIST (one contact can carry many). <see cref="VCard"/>
/// is the verbatim vCard export - the authoritative round-trip payload; the scalar fields are a plain copy
/// of that card's first value for each, refreshed as a DERIVED CACHE and not synced separately.
/// <para>
/// Four fields carry an imported contact's provenance (see <see cref="Contacts.ContactSources"/>) and default to
/// absent on a contact authored in the app. <see cref="Source"/> is the typed origin tag; <see cref="SourceKey"/>
/// the origin mailbox's stable key; <see cref="Phone"/> and <see cref="Company"/> the profile taken alongside
/// the email.
/// </para>
/// </summary>
public sealed record ContactRow(
	string Id,
	string Name,
	IReadOnlyList<string> Addresses,
	string Phone,
	string Company,
	string Notes,
	string Source,
	string SourceKey,
	string VCard,
	SyncMeta Meta);

/// <summary>
/// The whole cross-device document. <see cref="Format"/> versions the stream so a future change can
/// reject or migrate an old file. The two <b>any-wins</b> (replace) kinds are singleton/replace fields;
/// the four <b>per-item</b> kinds are the Pin rows, the Reminder rows, and - remote kinds merge
/// at the <c>EmailStore</c>, never by overwrite - the RemoteContent and RemoteContentSenders rows.
///
/// <para>
/// <see cref="PrimarySenders"/> and <see cref="Contacts"/> are <b>per-item</b> like the four above, not an
/// any-wins replace: many distinct identities that ordinary last-write-wins is the right model for.
/// Each lists every device's identities, not this device's alone: a contact or sender another device
/// deleted has to come down as a TOMBSTONE, because a row merely absent from the newer file would stay
/// live here forever - a delete could never spread.
/// Recipients is append-oldest-dropping, not LWW - union + Id-dedup, so divergent devices keep one row per
/// distinct ask.
/// </para>
/// </summary>
public sealed record SyncDocument
{
	/// <summary>Current on-disk format. Bump when the envelope/doc shape changes incompatibly.</summary>
	public const int CurrentFormat = 1;

	/// <summary>
	/// Defaults to CurrentFormat. SyncMerge.Merge leaves out any document whose Format is above
	/// CurrentFormat and reports only its Machine.
	/// </summary>
	public int Format { get; init; } = CurrentFormat;

	public string Device { get; init; } = "";

	/// <summary>
	/// This is the name listed in MergeResult's skipped machines when this document's format is too
	/// new to merge.
	/// </summary>
	public string Machine { get; init; } = "";

	public string Written { get; init; } = "";

	/// <summary>
	/// Null means this document carries no favorites row at all. IsEmpty and the merge both treat
	/// that as nothing on offer.
	/// </summary>
	public FavoritesRow? Favorites { get; set; }

	public AppearanceRow? Appearance { get; set; }

	/// <summary>
	/// The lists default to empty, but a JSON null still replaces that default on read. That is why
	/// SyncDocumentCheck.IsSound tests each list for null. The lists are settable because Orderable
	/// and Merge assign them after construction.
	/// </summary>
	public IReadOnlyList<PinRow> Pins { get; set; } = Array.Empty<PinRow>();

	public IReadOnlyList<ReminderRow> Reminders { get; set; } = Array.Empty<ReminderRow>();

	public IReadOnlyList<RemoteContentRow> RemoteContent { get; set; } = Array.Empty<RemoteContentRow>();

	public IReadOnlyList<RemoteSenderRow> RemoteContentSenders { get; set; } = Array.Empty<RemoteSenderRow>();

	public IReadOnlyList<RecipientRow> Recipients { get; set; } = Array.Empty<RecipientRow>();

	public IReadOnlyList<ContactRow> Contacts { get; set; } = Array.Empty<ContactRow>();

	public IReadOnlyList<PrimarySenderRow> PrimarySenders { get; set; } = Array.Empty<PrimarySenderRow>();

	/// <summary>True when there is nothing at all to carry (no field returned — the app uses its built-in defaults).</summary>
	public bool IsEmpty => Favorites is null && Appearance is null
		&& Pins.Count == 0 && Reminders.Count == 0 && RemoteContent.Count == 0 && RemoteContentSenders.Count == 0
		&& Recipients.Count == 0 && Contacts.Count == 0 && PrimarySenders.Count == 0;
}
