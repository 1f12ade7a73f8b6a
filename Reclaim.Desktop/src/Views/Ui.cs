/*
 * Factory helpers build the page's common controls in one step: cards, text blocks, button
 * variants, vertical and horizontal stacks, colored pills and notes, and a checkbox column for
 * data grids. Each helper creates a new control, sets a few properties or a style class and
 * returns it, so views can nest the calls directly inside one layout expression. The look for
 * classes such as card, primary and gold comes from styles that match those class names.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Reclaim.Core;

namespace Reclaim.Desktop.Views;

internal static class Ui
{
    /// <summary>
    /// Only the bottom margin is set, so cards stacked in a panel are spaced apart with no gap
    /// above the first; passing 0 lets the last card end flush.
    /// </summary>
    public static Border Card(Control child, double bottom = 16)
    {
        var border = new Border { Child = child, Margin = new Thickness(0, 0, 0, bottom) };
        border.Classes.Add("card");
        return border;
    }

    public static TextBlock Text(string text, string? cls = null, double size = 14, FontWeight weight = FontWeight.Normal)
    {
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight };
        block.Classes.Add(cls ?? "");
        block.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        return block;
    }

    public static TextBlock H2(string text) =>
        new() { Text = text, FontSize = 17, FontWeight = FontWeight.SemiBold };

    public static TextBlock Muted(string text, double size = 14) =>
        new() { Text = text, FontSize = size, Foreground = Brush("#697B85"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    public static Button Primary(string text)
    {
        var button = new Button { Content = text };
        button.Classes.Add("primary");
        return button;
    }

    public static Button Gold(string text)
    {
        var button = new Button { Content = text };
        button.Classes.Add("gold");
        return button;
    }

    public static Button Ghost(string text) => new() { Content = text };

    /// <summary>
    /// Children are added in argument order, which is their top-to-bottom order on screen.
    /// </summary>
    public static StackPanel Stack(params Control[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    public static StackPanel Row(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = spacing };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// The cell template ignores its item argument. The checkbox's two-way binding resolves
    /// IsSelected against the row's data context, so ticking a box writes straight back to that
    /// row's RecoverableFile.
    /// </summary>
    public static DataGridTemplateColumn SelectColumn()
    {
        var column = new DataGridTemplateColumn { Header = "", Width = new DataGridLength(44) };
        column.CellTemplate = new FuncDataTemplate<RecoverableFile>((_, _) =>
            new CheckBox
            {
                [!ToggleButton.IsCheckedProperty] = new Binding("IsSelected") { Mode = BindingMode.TwoWay },
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            });
        return column;
    }

    /// <summary>
    /// Color.Parse throws on text it cannot read as a color, and each call builds a new brush
    /// instead of sharing one.
    /// </summary>
    public static IBrush Brush(string hex) => new SolidColorBrush(Avalonia.Media.Color.Parse(hex));

    public static Border Pill(string text, string background, string foreground) => new()
    {
        Background = Brush(background),
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(11, 6),
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
        Child = new TextBlock { Text = text, FontSize = 11, Foreground = Brush(foreground) }
    };

    public static Border Note(string text, string background = "#FFF6E5") => new()
    {
        Background = Brush(background), CornerRadius = new CornerRadius(8), Padding = new Thickness(14),
        Child = Muted(text, 14)
    };
}
