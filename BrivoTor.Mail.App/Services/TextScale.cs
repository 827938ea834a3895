using System.Windows;
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// How big the text is everywhere, by replacing the base sizes in the application's resources
/// that the styles read.
/// </summary>
public static class TextScale
{
    /// <summary>The scale the last <see cref="Apply"/> set, which every size is stated against.</summary>
    public static double Current { get; private set; } = 1;

    private static TextSize? _applied;

    /// <summary>
    /// The sizes the interface states at a scale of 1, with the key each one is stored under.
    /// </summary>
    private static readonly (string Key, double Size)[] Scale =
    [
        ("FontSize.Caption", 12),
        ("FontSize.Body", 14),
        ("FontSize.Subtitle", 16),
        ("FontSize.Title", 20),
        ("FontSize.Icon", 16),
    ];

    public static void Apply(TextSize size)
    {
        // A repeat of the same size does nothing and raises no change. _applied starts null, so
        // the first call always applies.
        if (size == _applied)
        {
            return;
        }
        _applied = size;
        Current = TextSizes.Scale(size);

        var resources = Application.Current.Resources;
        foreach (var (key, at) in Scale)
        {
            // For example, Body at 14 with a scale of 1.25 becomes 17.5. Sizes are rounded to one
            // decimal.
            resources[key] = Math.Round(at * Current, 1);
        }
        // The system status font is kept the same size as Caption, starting from 12 at a scale of
        // 1.
        resources[SystemFonts.StatusFontSizeKey] = Math.Round(12 * Current, 1);

        // Let what listens for a look change know the sizes moved too.
        Themes.RaiseChanged();
    }
}
