/*
 * Fluent helper that replaces a control's whole margin with a top gap and returns the same control
 * for chaining.
 */
using Avalonia;
using Avalonia.Controls;

namespace Reclaim.Desktop.Views;

internal static class ControlExtensions
{
    public static T WithMarginTop<T>(this T c, double top) where T : Control { c.Margin = new Thickness(0, top, 0, 0); return c; }
}
