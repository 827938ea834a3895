using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Core.Settings;

/// <summary>
/// How the user wants the mail UI arranged. Not credentials and not server
/// state.
///
/// <para>
/// The default preset is <c>brivotor</c>.
/// </para>
///
/// <para>
/// Two settings are equal when their serialized forms are, so the column and
/// hover-action lists compare by content rather than by reference.
/// </para>
/// </summary>
public sealed record ViewSettings
{
    public string Preset { get; init; } = "brivotor";

    public bool FolderPaneCollapsed { get; init; }

    /// <summary>Width of the folder list pane.</summary>
    public double FolderPaneWidth { get; init; } = 240;

    /// <summary>Where the reading pane sits.</summary>
    public ReadingPanePosition ReadingPane { get; init; } = ReadingPanePosition.Right;

    /// <summary>The message list's width when reading is beside it.</summary>
    public double MessageListWidth { get; init; } = 420;

    /// <summary>The list's height above the reader when reading is below it.</summary>
    public double MessageListHeight { get; init; } = 300;

    /// <summary>
    /// With SortDescending below, the default is newest date first.
    /// </summary>
    public MessageSortField SortBy { get; init; } = MessageSortField.Date;

    /// <summary>Newest first by default.</summary>
    public bool SortDescending { get; init; } = true;

    /// <summary>
    /// The default groups rows by date, matching the default date sort.
    /// </summary>
    public MessageGrouping GroupBy { get; init; } = MessageGrouping.Date;

    public PinnedPlacement Pinned { get; init; } = PinnedPlacement.Top;

    public ListLayout Layout { get; init; } = ListLayout.Classic;

    /// <summary>Body lines shown under the subject in the classic layout.</summary>
    public int PreviewLines { get; init; } = 1;

    public Density Density { get; init; } = Density.Normal;

    /// <summary>Which cells a classic-layout row has, and how wide each is.</summary>
    public IReadOnlyList<ColumnSetting> Columns { get; init; } =
        new List<ColumnSetting>
        {
            new(MessageColumn.Status, 76),
            new(MessageColumn.Correspondent, 200),
            new(MessageColumn.Subject, 340),
            new(MessageColumn.Date, 150),
            new(MessageColumn.Size, 80),
        };

    /// <summary>The hover strip's slots from the left.</summary>
    public IReadOnlyList<MessageAction> HoverActions { get; init; } =
        new List<MessageAction>
        {
            MessageAction.Pin,
            MessageAction.Flag,
            MessageAction.Remind,
            MessageAction.Delete,
        };

    public bool ConfirmHoverDelete { get; init; }

    /// <summary>Off by default.</summary>
    public bool Checkboxes { get; init; }

    /// <summary>Off by default.</summary>
    public bool FlagColumn { get; init; }

    /// <summary>Whether the persistent action bar shows. Off by default.</summary>
    public bool ActionBar { get; init; }

    /// <summary>Messages fetched at a time.</summary>
    public int PageSize { get; init; } = 200;

    /// <summary>On by default.</summary>
    public bool TaskbarBadge { get; init; } = true;

    /// <summary>Off by default.</summary>
    public bool NewMailNotification { get; init; }

    /// <summary>Off by default.</summary>
    public bool NewMailSound { get; init; }

    /// <summary>Off by default.</summary>
    public bool AlwaysLoadPictures { get; init; }

    /// <summary>Off by default.</summary>
    public bool InboxTabs { get; init; }

    /// <summary>
    /// Records otherwise compare Columns and HoverActions by reference, so two loaded copies with
    /// equal lists would differ. Comparing the serialized JSON compares them by content instead,
    /// and order counts: the same columns in another order are not equal.
    /// </summary>
    public bool Equals(ViewSettings? other) =>
        other is not null && Canonical() == other.Canonical();

    /// <summary>
    /// Hashes the same string Equals compares, so equal settings always hash alike; keep both on
    /// Canonical.
    /// </summary>
    public override int GetHashCode() => Canonical().GetHashCode();

    /// <summary>
    /// Serializes the whole record on every comparison or hash, so any property added here takes
    /// part automatically.
    /// </summary>
    private string Canonical() => JsonSerializer.Serialize(this);
}
