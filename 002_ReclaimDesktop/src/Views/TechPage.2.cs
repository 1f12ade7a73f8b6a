using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Reclaim.Core;

namespace Reclaim.Desktop.Views;

/// <summary>Device / ADB status and activity notes.</summary>
internal sealed class TechPage : UserControl
{
    public TechPage(MainWindow main)
    {
        // A null executable shows an install hint instead, so the box is never empty.
        var path = new TextBox
        {
            Text = main.Adb.Executable ?? "Not found — install Android Platform Tools.",
            IsReadOnly = true
        };

        var refresh = Ui.Ghost("Check devices");
        // Device checks run through RunAsync with requireDevice false, since the point is to find
        // out whether any phone is connected at all.
        refresh.Click += async (_, _) => await main.RunAsync(async ct =>
        {
            var devices = await main.RefreshDevicesAsync(ct);
            main.Status = $"{devices.Count} device(s) detected.";
        }, requireDevice: false);

        // History is copied, reversed so the newest record comes first, and capped at 50; the
        // ToList snapshot means later additions do not appear until the page is rebuilt.
        var log = new ItemsControl
        {
            ItemsSource = main.Settings.History.AsEnumerable().Reverse().Take(50).ToList(),
            ItemTemplate = new FuncDataTemplate<TaskRecord>((r, _) => new DockPanel
            {
                Margin = new Thickness(0, 7, 0, 0),
                Children =
                {
                    DockR(new TextBlock { Text = r?.WhenLabel ?? "", Classes = { "label" } }),
                    Ui.Stack(
                        new TextBlock { Text = r?.Line ?? "", FontWeight = FontWeight.SemiBold, FontSize = 13 },
                        new TextBlock { Text = r?.Result ?? "", Classes = { "label" } })
                }
            }) 
        };

        Content = new ScrollViewer { Content = Ui.Stack(
            Ui.Card(Ui.Stack(
                Ui.H2("Android connection"),
                Pad(Ui.Muted("Phone Reclaim uses an existing installation of Google's Android Platform Tools. " +
                             "It never installs drivers or runs root, flash or erase commands."), 8),
                path.WithMarginTop(12),
                Pad(refresh, 12))),
            Ui.Card(Ui.Stack(
                Ui.H2("Recent activity"),
                Pad(Ui.Muted("Finished tasks are remembered between sessions. Logs are saved in your Contoso Labs app-data folder:\n" +
                             AppSettings.Folder), 6),
                new ScrollViewer { MaxHeight = 320, Content = log.WithMarginTop(10) }), 0)) };
    }

    /// <summary>
    /// Overwrites the whole margin, keeping only the top offset.
    /// </summary>
    private static Control Pad(Control c, double top)
    {
        c.Margin = new Thickness(0, top, 0, 0);
        return c;
    }

    private static Control DockR(Control c)
    {
        DockPanel.SetDock(c, Avalonia.Controls.Dock.Right);
        return c;
    }
}
