/*
 * Floats a card with a title and a detail line above an element's adorner layer. Show builds it
 * hidden and adds it to the layer, each MoveTo positions it through a translate transform and
 * reveals it, and Remove takes it off the layer. The card is built once and is the adorner's only
 * visual child.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace BrivoTor.Mail.App.Controls;

// The card that follows the pointer while a list row is dragged: an adorner
// over a whole pane, so it can float past the list's own clip.
public sealed class DragCardAdorner : System.Windows.Documents.Adorner
{
    /// <summary>
    /// Keeps the card off the cursor: a pointer at (100, 50) puts the card's corner at (116, 62).
    /// </summary>
    private static readonly Vector Offset = new(16, 12);
    private readonly Border _card;
    private readonly TranslateTransform _at = new();

    private DragCardAdorner(UIElement root, string title, string detail) : base(root)
    {
        // Without this, hit tests under the cursor would find the card rather than the element
        // beneath it.
        IsHitTestVisible = false;
        _card = Build(title, detail);
        _card.RenderTransform = _at;
        // Being a logical child too lets the card's resource references resolve, not just render.
        AddVisualChild(_card);
        AddLogicalChild(_card);
    }

    public static DragCardAdorner? Show(FrameworkElement root, string title, string detail)
    {
        var layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(root);
        // No layer means no card, so callers must handle null.
        if (layer == null)
        {
            return null;
        }

        // Starts hidden so it doesn't flash at the origin before the first MoveTo.
        var adorner = new DragCardAdorner(root, title, detail) { Visibility = Visibility.Hidden };
        layer.Add(adorner);
        return adorner;
    }

    public void MoveTo(Point pointer)
    {
        // The pointer is taken in the adorned element's coordinates, which the adorner covers.
        _at.X = pointer.X + Offset.X;
        _at.Y = pointer.Y + Offset.Y;
        Visibility = Visibility.Visible;
    }

    // Hidden rather than removed, so the next MoveTo shows it again.
    public void Hide() => Visibility = Visibility.Hidden;

    /// <summary>
    /// Looks the layer up again and does nothing if there is none.
    /// </summary>
    public void Remove() => System.Windows.Documents.AdornerLayer.GetAdornerLayer(AdornedElement)?.Remove(this);

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _card;

    protected override Size MeasureOverride(Size constraint)
    {
        // Unbounded space lets the card keep its fixed width instead of being squeezed to the
        // pane.
        _card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return _card.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Always arranged at the origin; position comes only from the transform, so moving needs
        // no new layout pass.
        _card.Arrange(new Rect(_card.DesiredSize));
        return finalSize;
    }

    private static Border Build(string title, string detail)
    {
        var icon = new TextBlock { Text = "\uE715", FontSize = 22, Margin = new Thickness(0, 0, 12, 0) };
        icon.SetResourceReference(FrameworkElement.StyleProperty, "Icon");
        icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        DockPanel.SetDock(icon, Dock.Left);

        var words = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        var count = new TextBlock { Text = detail };
        count.SetResourceReference(FrameworkElement.StyleProperty, "Text.Secondary");

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(words);
        text.Children.Add(count);

        var content = new DockPanel();
        content.Children.Add(icon);
        content.Children.Add(text);

        var card = new Border
        {
            Width = 280,
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Opacity = 0.9,
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.35 },
            Child = content,
        };
        card.SetResourceReference(Border.BackgroundProperty, "SolidBackgroundFillColorBaseAltBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "DividerStrokeColorDefaultBrush");
        return card;
    }
}
