using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Reclaim.Core;
using System.Collections.ObjectModel;

namespace Reclaim.Desktop.Views;

/// <summary>
/// This page is for finding files on a phone or in a folder and saving copies of the chosen files.
/// Every long task goes through MainWindow.RunAsync.
/// </summary>
internal sealed class RecoverPage : UserControl
{
    private readonly MainWindow main;
    private readonly ComboBox deviceBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ObservableCollection<AndroidDevice> devices = [];
    private readonly ObservableCollection<RecoverableFile> files = [];
    private readonly DataGrid grid;
    private RecoverySource source;

    public RecoverPage(MainWindow main)
    {
        this.main = main;
        deviceBox.ItemsSource = devices;
        deviceBox.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<AndroidDevice>((d, _) =>
            new TextBlock { Text = d?.Label ?? "" }, false);

        var refresh = Ui.Ghost("Refresh");
        refresh.Click += async (_, _) => await RefreshAsync();
        var scan = Ui.Primary("Find phone files");
        scan.Click += async (_, _) => await ScanPhoneAsync();
        var openFolder = Ui.Ghost("Choose folder…");
        openFolder.Click += async (_, _) => await ScanFolderAsync();

        var phone = Ui.Card(Ui.Stack(
            Ui.H2("Connect your Android"),
            Pad(Ui.Muted("Unlock your phone and connect it with a USB data cable. Approve USB debugging if asked.", 14), 8),
            Pad(new Grid { ColumnDefinitions = new("*,Auto"),
                Children = { deviceBox, Col(refresh, 1, 8) } }, 14),
            Pad(scan, 10)), 16);

        var backup = Ui.Card(Ui.Stack(
            Ui.H2("Use a backup folder or SD card"),
            Pad(Ui.Muted("Browse an extracted backup, or files on a mounted SD card. Existing files only — originals stay in place.", 14), 8),
            Pad(openFolder, 14)), 0);

        grid = new DataGrid
        {
            ItemsSource = files,
            IsReadOnly = true,
            AutoGenerateColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Height = 360,
            CanUserResizeColumns = true,
            SelectionMode = DataGridSelectionMode.Extended
        };
        grid.Columns.Add(Ui.SelectColumn());
        grid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new Avalonia.Data.Binding("Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Type", Binding = new Avalonia.Data.Binding("KindLabel"), Width = new DataGridLength(90) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Size", Binding = new Avalonia.Data.Binding("SizeLabel"), Width = new DataGridLength(90) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Folder", Binding = new Avalonia.Data.Binding("SourceFolderLabel"), Width = new DataGridLength(140) });

        var save = Ui.Primary("Save selected files →");
        save.HorizontalAlignment = HorizontalAlignment.Right;
        save.Click += async (_, _) => await SaveAsync();
        var all = Ui.Ghost("Select all");
        all.Click += (_, _) => { foreach (var f in files) f.IsSelected = true; };
        var none = Ui.Ghost("Clear");
        none.Click += (_, _) => { foreach (var f in files) f.IsSelected = false; };

        Content = new ScrollViewer { Content = Ui.Stack(
            new Grid { ColumnDefinitions = new("*,16,*"), Children = { phone, Col(backup, 2) } },
            Ui.Card(Ui.Stack(
                new DockPanel { Children = {
                    DockRight(Ui.Row(8, all, none)),
                    Ui.H2("Your files") } },
                grid.WithMarginTop(12)), 16),
            new DockPanel { Children = { save } }) };
    }

    public void ShowDevices(IReadOnlyList<AndroidDevice> list)
    {
        devices.Clear();
        foreach (var d in list) devices.Add(d);
        // An authorised phone is chosen first. If there is none, the first device is chosen so the
        // user can still see it, and the scan button will then turn it away. An empty list leaves
        // nothing selected.
        deviceBox.SelectedItem = devices.FirstOrDefault(d => d.IsAuthorized) ?? devices.FirstOrDefault();
    }

    private async Task RefreshAsync() => await main.RunAsync(async ct =>
    {
        main.Status = "Looking for Android devices…";
        var found = await main.RefreshDevicesAsync(ct);
        ShowDevices(found);
        // There are three outcomes. At least one authorised phone means ready. An empty list means
        // nothing is connected. Otherwise a phone is present but locked or not yet approved.
        main.Status = devices.Any(d => d.IsAuthorized)
            ? "Phone found. Choose Find phone files."
            : devices.Count == 0 ? "No phone found. Check the cable and USB debugging."
            : "Phone detected but not ready. Unlock and approve this computer.";
    }, false);

    private async Task ScanPhoneAsync()
    {
        // Only a phone that is selected and authorised can be scanned. An unauthorised device is
        // listed but cannot yet be read.
        if (deviceBox.SelectedItem is not AndroidDevice device || !device.IsAuthorized)
        {
            main.Status = "Choose a ready phone first.";
            return;
        }
        await main.RunAsync(async ct =>
        {
            main.Status = $"Finding accessible files on {device.Model}…";
            var found = await main.Adb.ScanAsync(device.Serial, null, ct);
            // The source is set only after the scan succeeds, so a scan that fails or is cancelled
            // keeps the earlier source and file list.
            source = new RecoverySource(SourceKind.AndroidDevice, device.Serial, device.Model);
            Fill(found);
            main.Status = $"Found {files.Count:N0} files. Choose the ones to save.";
        }, false);
    }

    private async Task ScanFolderAsync()
    {
        var picked = await main.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose a backup folder or SD card", AllowMultiple = false });
        // Picking is cancelled, or a folder with no local file-system path is ignored, and nothing
        // is scanned.
        if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } path) return;
        await main.RunAsync(async ct =>
        {
            main.Status = "Finding files…";
            var found = await FolderScanner.ScanAsync(path, new Progress<ScanProgress>(p => main.Status = $"Finding files… {p.Count:N0} found"), ct);
            // The name is taken from the folder path with any trailing separator removed. Without
            // that, "D:\Backup\" would give an empty file name and not "Backup".
            source = new RecoverySource(SourceKind.Folder, Path.GetFullPath(path), Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)));
            Fill(found);
            main.Status = $"Found {files.Count:N0} files.";
        }, false);
    }

    private void Fill(ScanResult result)
    {
        // Each scan replaces the list completely, so results never mix files from two sources.
        files.Clear();
        foreach (var file in result.Files) files.Add(file);
    }

    private async Task SaveAsync()
    {
        if (source is null) return;
        // The selection is copied into an array here. Changes made to the list after this point do
        // not alter the set being saved.
        var selected = files.Where(f => f.IsSelected).ToArray();
        if (selected.Length == 0) { main.Status = "Select at least one file."; return; }
        // This finds the device again by serial in the current list. It is null for folder
        // sources, or when a refresh has dropped the phone, and the licence check gets that null.
        var device = source.Kind == SourceKind.AndroidDevice ? devices.FirstOrDefault(d => d.Serial == source.Id) : null;
        if (!await main.RequireLicenseAsync("Saving files", device)) return;
        var picked = await main.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose where to save copies", AllowMultiple = false });
        if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } dest) return;
        // The source is copied before the export starts, so a scan that finishes during the save
        // cannot switch the files in mid-export to a different phone or folder.
        var src = source;

        await main.RunAsync(async ct =>
        {
            var progress = new Progress<ExportProgress>(p =>
            {
                // The percentage comes from Completed over Total, for example 25 of 200 gives
                // 12.5.
                main.ReportProgress(p.Completed * 100.0 / p.Total);
                main.Status = $"Saving {p.Completed:N0} of {p.Total:N0} · {p.Name}";
            });
            var report = await new RecoveryService(main.Adb).ExportAsync(src, selected, dest, progress, ct);
            main.Status = $"Finished. {report.Saved:N0} saved · {report.Failed:N0} failed.";
            main.RecordTask("Saved files", src.Name, $"{report.Saved:N0} saved, {report.Failed:N0} failed.", report.Folder);
        }, true);
    }

    private static Control Col(Control c, int col, double left = 0) { Grid.SetColumn(c, col); if (left > 0) c.Margin = new Thickness(left, 0, 0, 0); return c; }
    private static Control Pad(Control c, double top) { c.Margin = new Thickness(0, top, 0, 0); return c; }
    private static Control DockRight(Control c) { DockPanel.SetDock(c, Dock.Right); return c; }
}

internal static class ControlExtensions
{
    public static T WithMarginTop<T>(this T c, double top) where T : Control { c.Margin = new Thickness(0, top, 0, 0); return c; }
}
