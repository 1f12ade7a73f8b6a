/*
 * Fluent helper that replaces only a control's bottom margin and returns the same control for
 * chaining.
 */
using Avalonia.Controls;

namespace Reclaim.Desktop.Views;

internal static class SpaceExtensions
{
    /// <summary>
    /// Keeps the left, top and right margins and changes only the bottom one, so it can be chained
    /// after WithMarginTop.
    /// </summary>
    public static T WithMarginBottom<T>(this T c, double b) where T : Control
    {
        var m = c.Margin; c.Margin = new Avalonia.Thickness(m.Left, m.Top, m.Right, b); return c;
    }
}
