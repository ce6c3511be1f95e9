using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace NorraVio.WinUI.Helpers;

/// <summary>
/// Applies mouse-wheel deltas to a <see cref="ScrollViewer"/> by changing its offset directly.
/// </summary>
public static class NativeMouseWheelScrollHelper
{
    /// <param name="delta">
    /// Raw wheel delta in the same sign convention as WinUI: positive = scroll up, negative = scroll down.
    /// </param>
    public static bool TryScrollViewerByWheelDelta(ScrollViewer scrollViewer, int delta)
    {
        // Nothing to do for a zero delta or content that fits the viewport; returning false tells
        // the caller the wheel input was not consumed.
        if (delta == 0 || scrollViewer.ScrollableHeight <= 0d)
        {
            return false;
        }

        // new = old - delta
        var target = System.Math.Clamp(scrollViewer.VerticalOffset - delta, 0d, scrollViewer.ScrollableHeight);
        // A move under a tenth of a pixel means the offset is already at an edge, so the wheel is
        // reported as not consumed.
        const double epsilon = 0.1d;
        if (System.Math.Abs(target - scrollViewer.VerticalOffset) < epsilon)
        {
            return false;
        }

        // Animation is off so the offset lands on the target at once and the next wheel delta
        // starts from it.
        scrollViewer.ChangeView(
            horizontalOffset: null,
            verticalOffset: target,
            zoomFactor: null,
            disableAnimation: true);
        return true;
    }

    /// <summary>
    /// Depth-first search for the first <see cref="ScrollViewer"/> under <paramref name="root"/> that can pan vertically
    /// (uses nested <see cref="VisualTreeHelper.GetChildrenCount"/>).
    /// </summary>
    public static ScrollViewer? FindFirstScrollViewer(DependencyObject? root)
    {
        // A ScrollViewer that cannot pan vertically is passed over and the search goes on into its
        // children.
        if (root is ScrollViewer sv && sv.ScrollableHeight > 0d)
        {
            return sv;
        }

        // With a null root the search relies on GetChildrenCount's handling of null.
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var found = FindFirstScrollViewer(VisualTreeHelper.GetChild(root, i));
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }
}
