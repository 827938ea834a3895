using System.Collections;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using BrivoTor.Mail.Core.Settings;
using ThemeMode = System.Windows.ThemeMode;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// The app's colour themes: WPF's own light and dark (following Windows when asked), a set of
/// greys, and palettes modelled on the older BrivoTor webmail designs and on Gmail. A theme the
/// user made is turned into brushes at run time. Under Windows' high contrast the system
/// colours are used instead.
/// </summary>
public static class Themes
{
    /// <summary>
    /// The built-in themes, the first being the default.
    /// </summary>
    public static IReadOnlyList<ThemeDefinition> All { get; } =
    [
        new("light", "Light", ThemeMode.Light, Palette: "Light.xaml"),
        new("system", "Match Windows", ThemeMode.System),

        new("light-grey", "Light grey", ThemeMode.Light, Palette: "LightGrey.xaml"),
        new("medium-grey", "Medium grey", ThemeMode.Light, Palette: "MediumGrey.xaml"),
        new("dark", "Dark grey", ThemeMode.Dark, Palette: "DarkGrey.xaml"),
        new("black", "Black", ThemeMode.Dark, Palette: "Black.xaml"),

        // The original BrivoTor webmail designs, both light.
        new("squirrelmail", "BrivoTor Webmail (old version)", ThemeMode.Light, Palette: "SquirrelMail.xaml"),
        new("roundcube", "BrivoTor Webmail (new version)", ThemeMode.Light, Palette: "Roundcube.xaml"),

        // Gmail's colours, to make swapping between the two feel familiar.
        new("gmail", "Like Gmail", ThemeMode.Light, Palette: "Gmail.xaml"),
    ];

    /// <summary>
    /// The theme last applied; null until the first Apply, which is also what subscribes to
    /// Windows' setting changes.
    /// </summary>
    private static ThemeDefinition? _current;
    /// <summary>
    /// The palette whose entries were last copied into the application's resources, kept so exactly
    /// those keys can be removed before the next theme goes on.
    /// </summary>
    private static ResourceDictionary? _palette;

    /// <summary>
    /// Whether Windows' high contrast was on when the palette was last applied.
    /// </summary>
    private static bool _highContrast;

    /// <summary>
    /// Raised after every Apply, and when Windows changes its colours under "Match Windows".
    /// </summary>
    public static event Action? Changed;

    public static ThemeDefinition Default => All[0];
    public static ThemeDefinition? Current => _current;

    public static ThemeDefinition? BuiltIn(string id) => All.FirstOrDefault(t => t.Id == id);

    /// <summary>The picker label and the colours, for a theme the user made.</summary>
    public static ThemeDefinition Of(CustomLook look) =>
        new(look.Id, look.Name, LookPalette.IsDark(look.Background) ? ThemeMode.Dark : ThemeMode.Light, Look: look);

    /// <summary>A saved id back to a theme; one that no longer exists is the default.</summary>
    public static ThemeDefinition Resolve(string id, AppearanceSettings appearance) =>
        BuiltIn(id) ?? (appearance.Look(id) is { } look ? Of(look) : Default);

    /// <summary>
    /// Switches the app to this theme; does nothing if it is already showing and high contrast
    /// has not changed since.
    /// </summary>
    public static void Apply(ThemeDefinition theme)
    {
        var hc = SystemParameters.HighContrast;
        // Skipped only when both the theme and high contrast are unchanged, so toggling high
        // contrast re-applies the same theme.
        if (theme == _current && hc == _highContrast)
        {
            return;
        }
        // Follow Windows' colour changes from the first theme on.
        if (_current is null)
        {
            // Subscribed once and never removed; the handler lives as long as the process.
            SystemEvents.UserPreferenceChanged += OnWindowsSettingsChanged;
        }

        var app = Application.Current;

        if (_palette is not null)
        {
            // Remove the old keys first: a theme with no palette, such as "Match Windows", or one
            // with fewer keys, would otherwise keep the previous theme's brushes.
            foreach (var key in _palette.Keys)
            {
                app.Resources.Remove(key);
            }
        }

        app.ThemeMode = theme.Mode;
        if (!hc)
        {
            var look = theme.Look;
            // A user's look wins over a palette file; a theme with neither leaves only WPF's own
            // colours.
            _palette = look is not null ? Brushes(look) : theme.Palette is { } p ? new ResourceDictionary
            {
                Source = new($"/LorveVia;component/Themes/Palettes/{p}", UriKind.Relative),
            } : null;
        }
        // Under high contrast the system's colours replace any palette.
        else
        {
            _palette = HighContrastPalette();
        }

        if (_palette is not null)
        {
            foreach (DictionaryEntry entry in _palette)
            {
                // Copied key by key rather than merged, so the removal loop above can take them
                // out again.
                app.Resources[entry.Key] = entry.Value!;
            }
        }

        _current = theme;
        _highContrast = hc;
        RaiseChanged();
    }

    /// <summary>
    /// The current theme's colours for showing a message, taken from the application's resources.
    /// </summary>
    public static WebColors Web()
    {
        var background = ColorOf("WindowBackground", Colors.White);
        // Rec. 709 weights on the raw bytes; #202020 gives 32/255 ≈ 0.13, so it counts as dark.
        var dark = Luminance(background) < 0.5;

        var onDark = dark ? Colors.White : Colors.Black;
        // Theme text brushes can be translucent, so they are flattened onto the background to get
        // an opaque colour.
        var textColour = Over(ColorOf("TextFillColorPrimaryBrush", onDark), background);
        var link = Over(ColorOf("AccentTextFillColorPrimaryBrush", onDark), background);

        // A dark or custom theme paints the page's background; otherwise it is left as it is.
        return new WebColors(background, textColour, link, dark, dark || _current?.Look is not null);
    }

    /// <summary>Background, text and highlight, packed as 0xRRGGBB.</summary>
    public static (uint Background, uint Text, uint Highlight) CurrentColors()
    {
        if (_current?.Look is { } look)
        {
            return (look.Background, look.Text, look.Highlight);
        }

        var web = Web();
        // Used when no accent brush is found.
        var accent = ColorOf("AccentFillColorDefaultBrush", Color.FromRgb(0, 120, 212));
        var highlight = Over(accent, web.Background);
        return (Rgb(web.Background), Rgb(web.Text), Rgb(highlight));
    }

    /// <summary>
    /// Brushes for a theme the user made, one per palette key.
    /// </summary>
    private static ResourceDictionary Brushes(CustomLook look)
    {
        var d = new ResourceDictionary();
        foreach (var (key, argb) in LookPalette.Build(look))
        {
            d[key] = Frozen(argb);
        }
        return d;
    }

    private static ResourceDictionary HighContrastPalette()
    {
        var d = new ResourceDictionary();
        // Opaque, whatever alpha the system colour has.
        var window = SystemColors.WindowColor;
        // Forces alpha to 0xFF.
        d["WindowBackground"] = Frozen(0xFF000000u | LookPalette.Pack(window.R, window.G, window.B));
        // Tints of the system highlight colour, as the palettes have for their own.
        var highlight = SystemColors.HighlightColor;
        foreach (var (key, argb) in LookPalette.Tints(LookPalette.Pack(highlight.R, highlight.G, highlight.B), 2))
        {
            d[key] = Frozen(argb);
        }
        return d;
    }

    private static SolidColorBrush Frozen(uint argb)
    {
        // 0xFF336699 unpacks to A=FF, R=33, G=66, B=99; each cast keeps the low byte.
        var b = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        // Frozen brushes can be shared and are not change-tracked.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Windows announces accessibility, colour and general setting changes here: high contrast
    /// switching on or off means applying the theme again, and under "Match Windows" the
    /// listeners are told.
    /// </summary>
    private static void OnWindowsSettingsChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category is not (UserPreferenceCategory.General or UserPreferenceCategory.Color or
                               UserPreferenceCategory.Accessibility))
        {
            return;
        }

        // Windows can raise this off the UI thread, so the work is marshalled to the dispatcher.
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // High contrast must always win, whatever theme was being shown.
            if (_current is not null && SystemParameters.HighContrast != _highContrast)
            {
                Apply(_current);
            }
            else if (_current?.Mode == ThemeMode.System)
            {
                RaiseChanged();
            }
        });
    }

    internal static void RaiseChanged() =>
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, () => Changed?.Invoke());

    private static Color ColorOf(string key, Color fallback) =>
        Application.Current.TryFindResource(key) is SolidColorBrush { Color: var c } ? c : fallback;

    private static Color Over(Color top, Color under)
    {
        var a = top.A / 255.0;
        // Alpha blend: white at alpha 128 over black gives 128.
        byte Mix(byte t, byte u) => (byte)Math.Round(t * a + u * (1 - a));
        return Color.FromRgb(Mix(top.R, under.R), Mix(top.G, under.G), Mix(top.B, under.B));
    }

    private static uint Rgb(Color c) => LookPalette.Pack(c.R, c.G, c.B);

    private static double Luminance(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;
}
