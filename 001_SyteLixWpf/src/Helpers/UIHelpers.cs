using System.Windows;
using System.Windows.Media;

namespace SyteLix.Wpf.Helpers;

public static class UIHelpers
{
    /// <summary>
    /// The nearest ancestor of type T above <paramref name="child"/> (visual tree, or the content
    /// tree for text elements), or null.
    /// </summary>
    public static T TryFindParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = child == null ? null : GetParent(child);
        while (parent != null && parent is not T)
            parent = GetParent(parent);
        return parent as T;
    }

    private static DependencyObject GetParent(DependencyObject d) => d switch
    {
        Visual or System.Windows.Media.Media3D.Visual3D => VisualTreeHelper.GetParent(d),
        ContentElement c => ContentOperations.GetParent(c) ?? LogicalTreeHelper.GetParent(c),
        _ => null
    };
}
