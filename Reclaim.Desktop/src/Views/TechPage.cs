/*
 * Builds a scrollable page of two cards. One shows the detected Android tool path, with buttons to
 * probe for devices or open the Wi-Fi dialog. The other lists recent finished tasks. All content
 * is built once in the constructor from the given MainWindow, so the path and history shown
 * reflect that moment.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Reclaim.Core;

namespace Reclaim.Desktop.Views;

/// <summary>Device / ADB status and activity notes.</summary>
internal sealed class TechPage : UserControl
{
    public TechPage(MainWindow main)
    {
        // When main.Adb.Executable is null, the box shows install guidance instead of a path.
        var adb = new TextBox { Text = main.Adb.Executable ?? "Not found — install Android Platform Tools.", IsReadOnly = true };
        var probe = Ui.Ghost("Check devices");
        // The device count is the Count of the collection that RefreshDevicesAsync returns, and
        // main.RunAsync supplies the cancellation token.
        probe.Click += async (_, _) => await main.RunAsync(async ct => main.Status = $"{(await main.RefreshDevicesAsync(ct)).Count} device(s) detected.", false);
        var wifi = Ui.Ghost("Connect over Wi-Fi…");
        // Passing main as owner makes the Wi-Fi window modal to it, and the handler awaits until
        // the window closes.
        wifi.Click += async (_, _) => await new WifiWindow(main).ShowDialog(main);
        // Reverse puts the newest records first, and ToList snapshots at most 50 of them, so 120
        // records show as records 120 down to 71. The template shows empty text for null records.
        var activity = new ItemsControl { ItemsSource = main.Settings.History.AsEnumerable().Reverse().Take(50).ToList(), ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<TaskRecord>((r, _) =>
            new DockPanel { Margin = new Thickness(0, 7, 0, 0), Children = { DockR(new TextBlock { Text = r?.WhenLabel ?? "", Classes = { "label" } }), Ui.Stack(new Control[] { new TextBlock { Text = r?.Line ?? "", FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 13 }, new TextBlock { Text = r?.Result ?? "", Classes = { "label" } } }) } }) };

        Content = new ScrollViewer { Content = Ui.Stack(new Control[] {
            Ui.Card(Ui.Stack(new Control[] { Ui.H2("Android connection"), Pad(Ui.Muted("Northgate Phone Reclaim uses an existing installation of Google's Android Platform Tools. It never installs drivers or runs root, flash or erase commands.", 14), 8), adb.WithMarginTop(12), Pad(Ui.Row(8, probe, wifi), 12) }), 16),
            Ui.Card(Ui.Stack(new Control[] { Ui.H2("Recent activity"), Pad(Ui.Muted("Finished tasks are remembered between sessions. Logs are saved in your Northgate Software LLC app-data folder:\n" + AppSettings.Folder, 14), 6), new ScrollViewer { MaxHeight = 320, Content = activity.WithMarginTop(10) } }), 0)
        }) };
    }

    /// <summary>
    /// Replaces the whole margin, so any left, right or bottom margin set earlier is lost.
    /// </summary>
    private static Control Pad(Control c, double top) { c.Margin = new Thickness(0, top, 0, 0); return c; }
    private static Control DockR(Control c) { DockPanel.SetDock(c, Dock.Right); return c; }
}
