using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.Core.Updates;

/// <summary>
/// One anonymous usage ping: which release is running, what it runs on, how its
/// auto-update is configured, and the crash and error tally. Carries no user
/// content, no account detail and nothing like a stable identifier.
/// </summary>
public sealed record UsageReport(
    string Version,
    string Windows,
    string Theme,
    string Preset,
    string Updates,
    string? Event,
    string? From,
    int Crashes,
    int Errors)
{
    /// <summary>The value any theme that is not built in is counted under.</summary>
    public const string CustomTheme = "custom";

    /// <summary>
    /// What happened to this install, measured against the version last reported.
    /// <c>(null, null)</c> is a restart on the same version: nothing is sent
    /// rather than a misleading "updated".
    /// </summary>
    public static (string? Event, string? From) EventFor(
        string? reported, string running) => reported switch
        {
            null => (New, null),
            _ when reported != running => (Updated, reported),
            _ => (null, null),
        };

    /// <summary>
    /// The value the theme is counted as: the built-ins by id,
    /// anything else as <see cref="CustomTheme"/>.
    /// </summary>
    public static string ThemeId(string? id, IEnumerable<string> builtInIds)
    {
        // Materialized once because the ids are both indexed and searched.
        var known = builtInIds.ToList();
        // A missing id counts as the first built-in, so builtInIds must then hold at least one id
        // or the indexer throws. Matching is exact and case-sensitive.
        return id is null ? known[0] : known.Contains(id) ? id : CustomTheme;
    }

    /// <summary>Wire word for <see cref="UpdateMode"/></summary>
    public static string ModeOf(UpdateMode mode) => mode.ToString().ToLowerInvariant();

    /// <summary>
    /// Every value escaped. The event and its origin are omitted rather than
    /// sent empty when there is none.
    /// </summary>
    public string ToQuery() =>
        $"?version={Uri.EscapeDataString(Version)}"
        + $"&windows={Uri.EscapeDataString(Windows)}"
        + $"&theme={Uri.EscapeDataString(Theme)}"
        + $"&preset={Uri.EscapeDataString(Preset)}"
        + $"&updates={Uri.EscapeDataString(Updates)}"
        + (Event is null ? "" : $"&event={Uri.EscapeDataString(Event)}")
        + (From is null ? "" : $"&from={Uri.EscapeDataString(From)}")
        + $"&crashes={Crashes}"
        + $"&errors={Errors}";

    /// <summary>The readable wording for <see cref="Event"/>.</summary>
    public string EventText => Event switch
    {
        New => "Yes, a new install",
        Updated => From is null ? "Yes" : $"Yes, from {From}",
        _ => "No",
    };

    /// <summary>
    /// Wire values for Event, also matched by EventText. For example, EventFor(null, "2.1") gives
    /// ("new", null), and EventFor("2.0", "2.1") gives ("updated", "2.0"). Renaming them changes
    /// what reports carry.
    /// </summary>
    public const string New = "new";
    public const string Updated = "updated";
}
