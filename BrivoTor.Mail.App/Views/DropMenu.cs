using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BrivoTor.Mail.App.Views;

/// <summary>
/// Drop a small ContextMenu beneath the same button that opened it.
///
/// <para>A ContextMenu opens at the mouse by default, which can leave it
/// away from the button that was clicked. Placing it below the button as
/// its target keeps the menu visibly anchored to its button.</para>
/// </summary>
internal static class DropMenu
{
    public static void Open(object sender)
    {
        // Throws InvalidCastException if sender is not a Button.
        var button = (Button)sender;
        ContextMenu? menu = button.ContextMenu;
        if (menu is null)
        {
            return;
        }
        // Placement must be set before IsOpen so the menu opens under the button rather than at
        // the mouse.
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }
}
