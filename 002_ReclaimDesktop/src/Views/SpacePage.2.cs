using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Reclaim.Core;
using System.Collections.ObjectModel;

namespace Reclaim.Desktop.Views;

internal sealed class SpacePage : UserControl
{
    private readonly MainWindow main;
    private readonly ObservableCollection<SpaceGroup> groups = [];
    private readonly ObservableCollection<PhoneAppUsage> apps = [];
    private readonly ObservableCollection<RecoverableFile> files = [];
    private readonly DataGrid grid;
    /// <summary>
    /// The bar works in percent, 0 to 100, matching UsedPercent.
    /// </summary>
    private readonly ProgressBar phoneBar = new() { Height = 10, Maximum = 100, Foreground = Ui.Brush("#087E78") };
    private readonly TextBlock phoneLabel = new() { Classes = { "label" } };
    private readonly TextBlock headline = Ui.H2("Phone not checked yet");
    private string? serial;
    private string deviceName = "";
    private StorageSpace? phoneSpace;

    public SpacePage(MainWindow main)
    {
        this.main = main;
        var check = Ui.Primary("Check phone");
        check.Click += async (_, _) => await CheckAsync();

        grid = new DataGrid
        {
            ItemsSource = files,
            IsReadOnly = true,
            AutoGenerateColumns = false,
            Height = 320,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            SelectionMode = DataGridSelectionMode.Extended
        };
        grid.Columns.Add(Ui.SelectColumn());
        grid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new Avalonia.Data.Binding("Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Size", Binding = new Avalonia.Data.Binding("SizeLabel"), Width = new DataGridLength(90) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Date", Binding = new Avalonia.Data.Binding("DateLabel"), Width = new DataGridLength(130) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Folder", Binding = new Avalonia.Data.Binding("SourceFolderLabel"), Width = new DataGridLength(140) });

        var all = Ui.Ghost("Select all");
        // Selection is kept on each file through IsSelected rather than in the grid's own
        // selection, so the select buttons and the copy action read the same flag.
        all.Click += (_, _) => { foreach (var f in files) f.IsSelected = true; };
        var none = Ui.Ghost("Clear");
        none.Click += (_, _) => { foreach (var f in files) f.IsSelected = false; };

        var copy = Ui.Ghost("Copy to computer");
        copy.Click += async (_, _) => await MoveAsync(delete: false);
        var move = Ui.Primary("Copy, then delete from phone");
        move.Click += async (_, _) => await MoveAsync(delete: true);

        var groupsList = new ItemsControl
        {
            ItemsSource = groups,
            ItemTemplate = new FuncDataTemplate<SpaceGroup>((g, _) => new DockPanel
            {
                Margin = new Thickness(0, 6, 0, 0),
                Children =
                {
                    DockR(new TextBlock { Text = g?.Detail ?? "", Classes = { "label" } }),
                    new TextBlock { Text = g?.Label ?? "", FontWeight = FontWeight.SemiBold }
                }
            })
        };

        var appsList = new ItemsControl
        {
            ItemsSource = apps,
            ItemTemplate = new FuncDataTemplate<PhoneAppUsage>((a, _) => new DockPanel
            {
                Margin = new Thickness(0, 7, 0, 0),
                Children =
                {
                    DockR(new TextBlock { Text = a?.TotalLabel ?? "", FontWeight = FontWeight.SemiBold }),
                    Ui.Stack(new TextBlock { Text = a?.Name ?? "", FontWeight = FontWeight.SemiBold }, new TextBlock { Text = a?.Detail ?? "", Classes = { "label" } })
                }
            })
        };

        Content = new ScrollViewer
        {
            Content = Ui.Stack(
                Ui.Card(new DockPanel
                {
                    Children = { DockR(check), Ui.Stack(headline,
                    Pad(new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Children = { new TextBlock { Text = "PHONE", FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Ui.Brush("#697B85") } } }, 14),
                    phoneBar.WithMarginTop(6),
                    phoneLabel.WithMarginTop(6)) }
                }, 16),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,16,*"),
                    Children =
                    {
                        Ui.Card(Ui.Stack(Ui.H2("Where the space is going"), Pad(Ui.Muted("Files by folder, largest first."), 6), groupsList.WithMarginTop(8)), 0),
                        Col(Ui.Card(Ui.Stack(Ui.H2("Apps using the most space"), Pad(Ui.Muted("Downloads inside apps (like YouTube) can't be copied; clear them in the app."), 6), appsList.WithMarginTop(8)), 0), 2)
                    }
                }.WithMarginBottom(16),
                Ui.Card(Ui.Stack(
                    Ui.H2("Copy or move files off the phone"),
                    Pad(Ui.Row(8, all, none), 12),
                    grid.WithMarginTop(10),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                        Margin = new Thickness(0, 14, 0, 0),
                        Children =
                        {
                            Ui.Stack(new TextBlock { Text = "A phone file is deleted only when its copy matches exactly.", Classes = { "label" } }),
                            Col(copy, 1, 8),
                            Col(move, 2, 8)
                        }
                    }), 0)
            )
        };
    }

    private async Task CheckAsync()
    {
        await main.RunAsync(async ct =>
        {
            headline.Text = "Checking the phone…";
            var devices = await main.RefreshDevicesAsync(ct);
            // The first authorised device is used; phones still waiting for USB debugging approval
            // are skipped.
            var device = devices.FirstOrDefault(d => d.IsAuthorized);
            if (device is null)
            {
                main.Status = "No ready phone found. Unlock it and approve USB debugging.";
                headline.Text = "Phone not checked yet";
                return;
            }

            var scan = await main.Adb.CheckPhoneSpaceAsync(device.Serial, ct);
            // The serial, name and storage are stored only after the scan returns, so a scan that
            // fails or is cancelled keeps the earlier phone's state for the copy buttons.
            serial = device.Serial;
            deviceName = device.Model;
            phoneSpace = scan.Storage;

            // Each list is cleared and refilled rather than replaced, because the grid and both
            // item lists stay bound to these same collection instances.
            files.Clear();
            foreach (var file in scan.Files) files.Add(file);
            groups.Clear();
            foreach (var group in scan.Groups) groups.Add(group);
            apps.Clear();
            // Only the ten largest apps are shown; the card has no scrolling of its own.
            foreach (var app in scan.Apps.Take(10)) apps.Add(app);

            // When storage could not be read, the bar and label keep their earlier values and only
            // the headline changes.
            if (phoneSpace is not null)
            {
                phoneBar.Value = phoneSpace.UsedPercent;
                phoneLabel.Text = phoneSpace.Label;
            }

            // The headline shows free space only when storage was read, otherwise just the model
            // name.
            headline.Text = phoneSpace is null ? $"{device.Model} checked" : $"{device.Model}: {FileTypes.FormatSize(phoneSpace.Free)} free";
            main.Status = "Phone checked. Nothing was changed.";
            main.RecordTask("Checked phone space", device.Model, phoneSpace is null ? $"{scan.Files.Count:N0} files." : $"{FileTypes.FormatSize(phoneSpace.Free)} free; {scan.Files.Count:N0} files.");
        }, false);
    }

    private async Task MoveAsync(bool delete)
    {
        // Nothing to act on until a check has set the serial, so both copy buttons do nothing
        // before the first successful check.
        if (serial is null) return;
        // The selection is taken before the folder picker opens, so ticks changed while it is open
        // do not affect this run.
        var selected = files.Where(f => f.IsSelected).ToArray();
        if (selected.Length == 0) { main.Status = "Select files first."; return; }
        // The device is rebuilt from the serial and model saved at check time, with a fixed state
        // string, so the licence check and the copy target the phone that was scanned, not
        // whichever phone is attached now.
        var device = new AndroidDevice(serial, "device", deviceName);
        if (!await main.RequireLicenseAsync(delete ? "Moving files off the phone" : "Copying files", device)) return;

        var storage = await main.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose where to save on this computer", AllowMultiple = false });
        // A cancelled picker, or a folder with no local path, ends the action before any work
        // starts or progress is shown.
        if (storage.Count == 0 || storage[0].TryGetLocalPath() is not { } dest) return;

        // The serial is copied into a local before the task starts, so a check run in the meantime
        // cannot change which phone this copy reads from.
        var s = serial;
        await main.RunAsync(async ct =>
        {
            var progress = new Progress<ExportProgress>(p =>
            {
                // Progress is shown as a percentage; for example 3 of 12 files gives 25. A report
                // with a total of zero would divide by zero here.
                main.ReportProgress(p.Completed * 100.0 / p.Total);
                main.Status = $"{(delete ? "Moving" : "Copying")} {p.Completed:N0} of {p.Total:N0} · {p.Name}";
            });

            var report = await new PhoneSpaceService(main.Adb).CopyToComputerAsync(s, selected, dest, delete, progress, ct);

            // Only rows deleted from the phone are removed; copied files stay listed.
            var removed = new HashSet<string>(report.Entries.Where(x => x.DeletedFromPhone).Select(x => x.Source));
            // Drop only rows whose path the report marks as deleted; files that were only copied,
            // or failed, stay listed so they can be retried or moved later.
            foreach (var file in files.Where(f => removed.Contains(f.SourcePath)).ToArray()) files.Remove(file);

            // The removed count and bytes freed appear only when moving; a failure count appears
            // only when there were failures, for example "5 copied · 4 removed (1.2 GB freed) · 1
            // kept on phone."
            var outcome = $"{report.Copied:N0} copied"
                + (delete ? $" · {report.Deleted:N0} removed ({FileTypes.FormatSize(report.BytesFreed)} freed)" : "")
                + (report.Failed > 0 ? $" · {report.Failed:N0} kept on phone" : "") + ".";
            main.Status = "Done. " + outcome;
            main.RecordTask(delete ? "Moved phone files" : "Copied phone files", deviceName, outcome, report.Folder);
        }, true);
    }

    /// <summary>
    /// Sets the grid column and, if given, a left gap. This replaces any margin the control already
    /// had.
    /// </summary>
    private static Control Col(Control c, int col, double left = 0) { Grid.SetColumn(c, col); if (left > 0) c.Margin = new Thickness(left, 0, 0, 0); return c; }
    /// <summary>
    /// Replaces the whole margin with a top gap only.
    /// </summary>
    private static Control Pad(Control c, double top) { c.Margin = new Thickness(0, top, 0, 0); return c; }
    private static Control DockR(Control c) { DockPanel.SetDock(c, Dock.Right); return c; }
}

internal static class SpaceExtensions
{
    /// <summary>
    /// Keeps the left, top and right margins and changes only the bottom one, so it can be chained
    /// after WithMarginTop.
    /// </summary>
    public static T WithMarginBottom<T>(this T c, double b) where T : Control
    {
        var m = c.Margin;
        c.Margin = new Thickness(m.Left, m.Top, m.Right, b);
        return c;
    }
}
