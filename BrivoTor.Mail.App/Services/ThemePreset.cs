/*
 * Defines named presets, each pairing an id, a display name and an optional theme id with an Apply
 * function that returns a copy of the given ViewSettings through a `with` expression. Apply
 * overwrites only the arrangement fields it names and keeps every other field of the input as it
 * was. Where a preset sets Columns, WithWidths takes the set and order of columns from the preset
 * and the widths from the user's current settings. Find looks a preset up by its id.
 */
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// A named arrangement the app can apply to its view settings, with the theme that goes with it.
/// </summary>
public sealed record ThemePreset(string Id, string Name, string? Theme, Func<ViewSettings, ViewSettings> Apply);

/// <summary>
/// The interfaces this app grew out of, offered as starting points. Each changes the
/// arrangement (list layout, reading-pane position, density, hover buttons, confirmation) and
/// the surface theme - and nothing else: not the accounts, the signature, or any account's
/// server settings.
/// </summary>
public static class Presets
{
    /// <summary>The column widths are part of an arrangement; the *set* of columns isn't.</summary>
    private static IReadOnlyList<ColumnSetting> WithWidths(ViewSettings current, IReadOnlyList<ColumnSetting> columns)
    {
        // Maps each current column to its width. ToDictionary throws if the current settings list
        // the same column more than once.
        var widths = current.Columns.ToDictionary(c => c.Column, c => c.Width);
        // The preset's list decides which columns appear and in what order, and the current
        // settings decide their widths. For example, if the current settings have Date at 90 and
        // no Subject, a preset listing Date 76 and Subject 400 gives Date 90 and Subject 400. A
        // column the preset leaves out is dropped, whatever its current width.
        return columns.Select(c => c with { Width = widths.GetValueOrDefault(c.Column, c.Width) }).ToList();
    }

    /// <summary>
    /// A freshly constructed ViewSettings, read only inside the Apply functions when they run, so
    /// "reset to default" means whatever the ViewSettings constructor sets.
    /// </summary>
    private static readonly ViewSettings Defaults = new();

    /// <summary>
    /// Each Apply sets the same group of arrangement fields, either to a fixed value or to the one
    /// in Defaults. The third preset doesn't set Columns, so applying it keeps the user's current
    /// columns and widths.
    /// </summary>
    public static IReadOnlyList<ThemePreset> All { get; } =
    [
        new(
            "brivotor",
            Branding.ProductName,
            Themes.Default.Id,
            s => s with
            {
                Layout = Defaults.Layout,
                ReadingPane = Defaults.ReadingPane,
                Density = Defaults.Density,
                PreviewLines = Defaults.PreviewLines,
                GroupBy = Defaults.GroupBy,
                Pinned = Defaults.Pinned,
                Columns = WithWidths(s, Defaults.Columns),
                ConfirmHoverDelete = Defaults.ConfirmHoverDelete,
                Checkboxes = Defaults.Checkboxes,
                ActionBar = Defaults.ActionBar,
                PageSize = Defaults.PageSize,
                InboxTabs = Defaults.InboxTabs,
                FlagColumn = Defaults.FlagColumn,
            }),

        new(
            "squirrelmail",
            "BrivoTor Webmail (old version)",
            "squirrelmail",
            s => s with
            {
                Layout = ListLayout.Columns,
                ReadingPane = ReadingPanePosition.Bottom,
                Density = Density.Compact,
                PreviewLines = 0,
                GroupBy = MessageGrouping.None,
                Pinned = PinnedPlacement.InPlace,
                ConfirmHoverDelete = true,
                Checkboxes = true,
                ActionBar = true,
                PageSize = 15,
                InboxTabs = Defaults.InboxTabs,
                FlagColumn = Defaults.FlagColumn,
                // No sender *address* column - the webmail it imitates doesn't have one.
                Columns = WithWidths(s,
                [
                    new ColumnSetting(MessageColumn.Date, 76),
                    new ColumnSetting(MessageColumn.Correspondent, 200),
                    new ColumnSetting(MessageColumn.Recipients, 150),
                    new ColumnSetting(MessageColumn.Subject, 400),
                    // Where it drew the attachment clip.
                    new ColumnSetting(MessageColumn.Status, 80),
                ]),
            }),

        new(
            "roundcube",
            "BrivoTor Webmail (new version)",
            "roundcube",
            s => s with
            {
                Layout = ListLayout.Stacked,
                ReadingPane = ReadingPanePosition.Right,
                Density = Density.Normal,
                PreviewLines = 0,
                GroupBy = MessageGrouping.None,
                 Pinned = PinnedPlacement.Top,
                ConfirmHoverDelete = Defaults.ConfirmHoverDelete,
                Checkboxes = Defaults.Checkboxes,
                ActionBar = Defaults.ActionBar,
                PageSize = Defaults.PageSize,
                InboxTabs = Defaults.InboxTabs,
                FlagColumn = Defaults.FlagColumn,
            }),

        new(
            "gmail",
            "Like Gmail",
            "gmail",
            s => s with
            {
                Layout = ListLayout.Columns,
                ReadingPane = ReadingPanePosition.Bottom,
                Density = Density.Normal,
                PreviewLines = 0,
                GroupBy = MessageGrouping.None,
                Pinned = PinnedPlacement.Top,
                ConfirmHoverDelete = Defaults.ConfirmHoverDelete,
                Checkboxes = true,
                ActionBar = true,
                PageSize = 50,
                InboxTabs = true,
                FlagColumn = true,
                Columns = WithWidths(s,
                [
                    new ColumnSetting(MessageColumn.Date, 76),
                    new ColumnSetting(MessageColumn.Correspondent, 200),
                    new ColumnSetting(MessageColumn.Subject, 400),
                    new ColumnSetting(MessageColumn.Recipients, 150),
                ]),
            }),
    ];

    /// <summary>
    /// Returns null when no preset has this id.
    /// </summary>
    public static ThemePreset? Find(string id)
    {
        // The match is ordinal and case-sensitive, and if two presets shared an id the earlier one
        // in All would be returned.
        return All.FirstOrDefault(p => p.Id == id);
    }
}
