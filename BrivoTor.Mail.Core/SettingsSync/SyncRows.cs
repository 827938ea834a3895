/*
 * Immutable positional records, each pairing a row's data with a SyncMeta; as records they compare
 * field by field.
 */
using System.Collections.Generic;
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.Core.SettingsSync;

/// <summary>
/// Equality checks whether Keys is the same list object, not whether the lists hold the same keys.
/// </summary>
public sealed record FavoritesRow(IReadOnlyList<string> Keys, SyncMeta Meta);
public sealed record AppearanceRow(AppearanceSettings Value, SyncMeta Meta);
public sealed record PinRow(string Account, string MessageKey, SyncMeta Meta);
/// <summary>
/// Note is optional and defaults to an empty string, so callers may leave it out.
/// </summary>
public sealed record ReminderRow(
    string Account, string MessageKey, string Due, string TimeZone,
    string Subject, string Sender, bool Important, SyncMeta Meta, string Note = "");
public sealed record RemoteContentRow(string Account, string MessageKey, SyncMeta Meta);
public sealed record RemoteSenderRow(string Account, string Address, SyncMeta Meta);
public sealed record RecipientRow(
    string Address, string Name, long SendCount, string LastSent, SyncMeta Meta);
