using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace BrivoTor.Mail.App.Services;

public static class VisualTree
{
    /// <summary>
    /// The element itself or the nearest one above it of type <typeparamref name="T"/>, or null. A text
    /// element (a Run, say) has no place in the visual tree, so its logical parent is taken instead.
    /// </summary>
    public static T? FindAncestor<T>(this DependencyObject element) where T : DependencyObject
    {
        // Each step picks the tree by the current node's type, so the walk can pass from a text
        // element into its visual parents. It ends when a parent is null.
        for (DependencyObject? at = element; at is not null;
             at = at is Visual or Visual3D ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
        {
            if (at is T found) return found;
        }
        return null;
    }
}
