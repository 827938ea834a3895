using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.App.Controls;

// A hand-built color picker in the app's own look. Closed it's a Dialog-style
// button that opens a popup; open it's a themed flyout with greys from white
// to black, eight hues in tints and shades, and the escape hatch for anything
// else — a color code, which is what every swatch's hover-tip shows.
// It owns SelectedColor and says nothing about what the color is for.
public sealed class ColorSwatchPicker : UserControl
{
    public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register(
            nameof(SelectedColor),
            typeof(Color),
            typeof(ColorSwatchPicker),
            new FrameworkPropertyMetadata(Colors.White, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((ColorSwatchPicker)d).ShowSelected()));

    public Color SelectedColor
    {
        get => (Color)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    private readonly Border _swatch;
    private readonly TextBlock _hex;
    private readonly Button _button;
    private readonly Popup _popup;
    private readonly TextBox _hexBox;
    private long _closedAt;

    public ColorSwatchPicker()
    {
        _swatch = Swatch(28, 18);
        _hex = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 6, 0) };
        _button = new Button { HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 4, 8, 4) };
        _popup = new Popup { StaysOpen = false, Placement = PlacementMode.Bottom, AllowsTransparency = true };
        _hexBox = new TextBox { Width = 96, MaxLength = 7 };

        // The control itself takes no focus, so Tab lands straight on the inner button.
        IsTabStop = false;
        Focusable = false;

        _button.SetResourceReference(StyleProperty, "Button.Dialog");
        _button.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { _swatch, _hex, new TextBlock { Text = "\uE70D", VerticalAlignment = VerticalAlignment.Center, FontSize = 10 }.AsIcon() },
        };
        // A press while the popup is open closes it first, and without this
        // gate the click would reopen it at once.
        _button.Click += (_, _) =>
        {
            if (!_popup.IsOpen && Environment.TickCount64 - _closedAt > 250)
            {
                _popup.IsOpen = true;
            }
        };
        _popup.Closed += (_, _) => _closedAt = Environment.TickCount64;
        _popup.PlacementTarget = _button;
        _popup.Child = BuildPanel();
        _popup.Opened += (_, _) =>
        {
            // Refilled on every open, so text left from an earlier visit never shows. Selecting it
            // all lets typing replace the code outright.
            _hexBox.Text = Hex(SelectedColor);
            _hexBox.SelectAll();
        };

        Content = new Grid { Children = { _button, _popup } };
        // The change callback doesn't fire for the default White, so the closed view is filled
        // here once.
        ShowSelected();
    }

    private static readonly uint[] Greys = { 0xFFFFFF, 0xE6E6E6, 0xCCCCCC, 0xA6A6A6, 0x808080, 0x616161, 0x3B3B3B, 0x000000 };

    // The palette's eight hues, tinted lighter and shaded darker below.
    // Fixed rather than theme-derived so a color reads the same whatever theme
    // is open.
    private static readonly uint[] Hues =
    {
        0xE81123, // red
        0xF7630C, // orange
        0xFFB900, // yellow
        0x107C10, // green
        0x008272, // teal
        0x0078D4, // blue
        0x881798, // purple
        0xE3008C, // pink
    };

    private UIElement BuildPanel()
    {
        // Greys first, then each hue from light tint to dark shade; a column is
        // one family, so the grid reads as tones rather than as a rainbow.
        var grid = new UniformGrid { Columns = Hues.Length };
        foreach (var rgb in Greys)
        {
            grid.Children.Add(SwatchButton(rgb));
        }

        // Five rows of eight. Positive values mix toward white, and negative ones are flipped to
        // mix toward black by their size. 0.0 is the plain hue row.
        foreach (var mix in new[] { 0.75, 0.45, 0.0, -0.30, -0.55 })
        {
            foreach (var hue in Hues)
            {
                grid.Children.Add(SwatchButton(mix >= 0
                    ? LookPalette.Mix(hue, 0xFFFFFF, mix)
                    : LookPalette.Mix(hue, 0x000000, -mix)));
            }
        }

        // Handlers on the shared _hexBox are added here, so BuildPanel must run only once or each
        // key and focus loss would commit twice.
        _hexBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                TakeHex();
            }
        };

        // Leaving the box commits just like Enter. A bad entry is reset rather than kept.
        _hexBox.LostKeyboardFocus += (_, _) => TakeHex();
        AutomationProperties.SetName(_hexBox, "Color code");

        var custom = new DockPanel { Margin = new Thickness(2, 8, 2, 2) };
        custom.Children.Add(new TextBlock { Text = "Or a color code", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        custom.Children.Add(_hexBox);

        var panel = new Border
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 2, 0, 0),
        };
        panel.SetResourceReference(Border.BackgroundProperty, "FlyoutBackground");
        panel.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        panel.Child = new StackPanel { Children = { grid, custom } };
        return panel;
    }

    // One tone; its color code is its tooltip, so no swatch is a mystery.
    private Button SwatchButton(uint rgb)
    {
        var color = Color.FromRgb((byte)LookPalette.R(rgb), (byte)LookPalette.G(rgb), (byte)LookPalette.B(rgb));
        var swatch = Swatch(22, 22);
        // A new frozen brush per swatch; frozen brushes can't be changed afterwards.
        swatch.Background = Frozen(color);
        var button = new Button
        {
            Content = swatch,
            Padding = new Thickness(3),
            ToolTip = Hex(color),
        };
        button.SetResourceReference(StyleProperty, "IconButton");
        AutomationProperties.SetName(button, Hex(color));
        button.Click += (_, _) =>
        {
            SelectedColor = color;
            _popup.IsOpen = false;
        };
        return button;
    }

    private void TakeHex()
    {
        var text = _hexBox.Text.Trim().TrimStart('#');
        // Only exactly six hex digits are taken, after trimming spaces and any leading '#'. Short
        // three-digit codes, alpha and empty text all fall to the else branch.
        if (text.Length == 6 && uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            // For example, 0x0078D4 gives R 0x00, G 0x78 and B 0xD4. The byte casts keep the low
            // eight bits of each shift, and alpha is always opaque.
            SelectedColor = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }
        else
        {
            _hexBox.Text = Hex(SelectedColor); // put back what's true
        }
    }

    private void ShowSelected()
    {
        _swatch.Background = Frozen(SelectedColor);
        _hex.Text = Hex(SelectedColor);
        // The control's own automation name is read at each color change. Trim drops the leading
        // space when it has none.
        AutomationProperties.SetName(_button, (AutomationProperties.GetName(this) + " " + Hex(SelectedColor)).Trim());
    }

    private static Border Swatch(double width, double height)
    {
        var swatch = new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        swatch.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        return swatch;
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Always "#RRGGBB" in uppercase with alpha dropped. For example, (0, 120, 212) gives
    /// "#0078D4".
    /// </summary>
    private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
}

internal static class IconText
{
    public static TextBlock AsIcon(this TextBlock block)
    {
        block.SetResourceReference(TextBlock.FontFamilyProperty, "Font.Icons");
        return block;
    }
}
