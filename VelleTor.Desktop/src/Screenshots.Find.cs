using System.Windows;
using System.Windows.Media;

namespace VelleTor.Desktop;

internal static partial class Screenshots
{
    /// <summary>The first element of type <typeparamref name="T"/> under <paramref name="node"/>, depth first; null when there is none.</summary>
    private static T? Find<T>(DependencyObject node) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is T found)
                return found;
            if (Find<T>(child) is { } deeper)
                return deeper;
        }

        return null;
    }
}
