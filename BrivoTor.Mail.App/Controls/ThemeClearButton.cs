using System.Windows;
using System.Windows.Controls;

namespace BrivoTor.Mail.App.Controls;

/// <summary>
/// Hides the clear button ("DeleteButton") that a theme's text box template may carry.
/// </summary>
public static class ThemeClearButton
{
    public static readonly DependencyProperty HiddenProperty =
        DependencyProperty.RegisterAttached("Hidden", typeof(bool), typeof(ThemeClearButton),
            new PropertyMetadata(false, OnHiddenChanged));

    public static bool GetHidden(DependencyObject d) => (bool)d.GetValue(HiddenProperty);

    public static void SetHidden(DependencyObject d, bool value) => d.SetValue(HiddenProperty, value);

    private static void OnHiddenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a TextBox set to true is affected. False does not bring the button back.
        if (d is not TextBox box || e.NewValue is not true) return;
        box.Loaded += (_, _) => Hide(box);
        // Again on focus, in case the template shows it then.
        box.GotKeyboardFocus += (_, _) => Hide(box);
    }

    private static void Hide(TextBox box)
    {
        // FindName only finds parts once the template is applied, hence Loaded. A missing template
        // or part is skipped.
        if (box.Template?.FindName("DeleteButton", box) is UIElement button)
            button.Visibility = Visibility.Collapsed;
    }
}
