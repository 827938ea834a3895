using System.Windows;

namespace BrivoTor.Mail.App.Controls;

/// <summary>
/// Disables a whole region of a screen while an operation runs over it.
///
/// The actual form — scrim, spinner, the window frame kept live — is the
/// BusyOverlay in App.xaml: written once, so the boot screens that need
/// it before any view model exists and the screens that get it through
/// binding can't drift apart.
/// </summary>
public static class Busy
{
    /// <summary>
    /// Inherited, so setting it on a container makes every element beneath it report busy.
    /// </summary>
    public static readonly DependencyProperty IsBusyProperty =
        DependencyProperty.RegisterAttached("IsBusy", typeof(bool), typeof(Busy),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetIsBusy(DependencyObject d) => (bool)d.GetValue(IsBusyProperty);

    public static void SetIsBusy(DependencyObject d, bool value) => d.SetValue(IsBusyProperty, value);
}
