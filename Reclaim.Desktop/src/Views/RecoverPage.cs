/*
 * Lets the user scan a connected phone or a local folder for files, narrow the results, and copy
 * or move the chosen ones to the computer. Each scan becomes a FileSearchSnapshot that is shown
 * and then saved under SearchFolder, and the newest saved search is reopened when the page loads.
 * Display installs a snapshot and rebuilds the extension list, then Filter computes `shown`, which
 * the grid, the select and clear buttons and SaveAsync all act on. Long work is passed to
 * main.RunAsync, which hands each step its cancellation token.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Reclaim.Core;

namespace Reclaim.Desktop.Views;

/// <summary>Restore reviewed phone files onto this computer.</summary>
sealed class RecoverPage : UserControl
{
    /// <summary>
    /// The owning window supplies status text, progress, device discovery, the Adb client, the
    /// storage provider and RunAsync.
    /// </summary>
    private readonly MainWindow main;
    private readonly ComboBox deviceBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Backs deviceBox; ShowDevices refills this same collection rather than replacing it, so the
    /// combo box keeps its binding.
    /// </summary>
    private readonly ObservableCollection<AndroidDevice> devices = [];
    private readonly TextBox search = new() { Watermark = "Filter by name, extension or folder" };
    /// <summary>
    /// Filter matches these strings exactly, so renaming one means changing its switch too; "PDFs"
    /// is a separate flag and "All files" means no kind filter.
    /// </summary>
    private readonly ComboBox type = new() { ItemsSource = new[] { "All files", "Documents", "Images", "PDFs", "Videos", "Audio", "Other" }, SelectedIndex = 0 };
    /// <summary>
    /// Display replaces these items for every snapshot; the first entry always means no extension
    /// filter.
    /// </summary>
    private readonly ComboBox extension = new() { MinWidth = 130, MaxWidth = 200, ItemsSource = new[] { "All extensions" }, SelectedIndex = 0 };
    private readonly TextBlock details = Ui.Muted("");
    /// <summary>
    /// Display makes this visible only for snapshots whose source is a device.
    /// </summary>
    private readonly Button move = Ui.Ghost("Move off phone…");
    private readonly DataGrid grid;
    /// <summary>
    /// The filtered rows currently in the grid; rows hidden by the filter are never saved or moved,
    /// even if they were selected earlier.
    /// </summary>
    private IReadOnlyList<RecoverableFile> shown = [];
    /// <summary>
    /// Null until the first Display, and briefly null inside Display; Filter does nothing while it
    /// is null.
    /// </summary>
    private FileSearchSnapshot? snapshot;
    /// <summary>
    /// Scans are saved here, and RestoreLatest and OpenSavedAsync read from here.
    /// </summary>
    private static readonly string SearchFolder = Path.Combine(AppSettings.Folder, "File searches");

    public RecoverPage(MainWindow main)
    {
        this.main = main;
        deviceBox.ItemsSource = devices;
        // A null item renders as empty text.
        deviceBox.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<AndroidDevice>((d, _) =>
            new TextBlock { Text = d?.Label ?? "" });
        var refresh = Ui.Ghost("Refresh"); refresh.Click += async (_, _) => await RefreshAsync();
        var scan = Ui.Primary("Find phone files"); scan.Click += async (_, _) => await ScanPhoneAsync();
        var folder = Ui.Ghost("Choose folder…"); folder.Click += async (_, _) => await ScanFolderAsync();
        var deviceCard = Ui.Card(Ui.Stack(
            Ui.H2("Connect your Android"),
            Pad(Ui.Muted("Unlock your phone and connect it with a USB data cable. Approve USB debugging if asked."), 8),
            Pad(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { deviceBox, Col(refresh, 1, 8) }
            }, 14),
            Pad(scan, 10)), 16);
        var folderCard = Ui.Card(Ui.Stack(Ui.H2("Use a backup folder or SD card"),
            Pad(Ui.Muted("Browse an extracted backup, or files on a mounted SD card. Existing files only — originals stay in place."), 8),
            Pad(folder, 14)), 0);

        grid = new DataGrid
        {
            IsReadOnly = true, AutoGenerateColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, Height = 360,
            CanUserResizeColumns = true, SelectionMode = DataGridSelectionMode.Extended
        };
        grid.Columns.Add(Ui.SelectColumn());
        grid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new Avalonia.Data.Binding("Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Type", Binding = new Avalonia.Data.Binding("KindLabel"), Width = new DataGridLength(90) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Size", Binding = new Avalonia.Data.Binding("SizeLabel"), Width = new DataGridLength(90) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Path", Binding = new Avalonia.Data.Binding("RelativePath"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

        var save = Ui.Primary("Save selected files →"); save.HorizontalAlignment = HorizontalAlignment.Right;
        save.Click += async (_, _) => await SaveAsync(false);
        // Moving reuses the save path with remove set to true.
        move.Click += async (_, _) => await SaveAsync(true);
        move.IsVisible = false;
        var openSaved = Ui.Ghost("Open saved search…"); openSaved.Click += async (_, _) => await OpenSavedAsync();
        // Every change to the text, type or extension reruns Filter over the current snapshot.
        search.TextChanged += (_, _) => Filter();
        type.SelectionChanged += (_, _) => Filter();
        extension.SelectionChanged += (_, _) => Filter();
        var selectShown = Ui.Ghost("Select shown");
        // Only rows passing the current filter change, so hidden rows keep their selection state.
        selectShown.Click += (_, _) => { foreach (var f in shown) f.IsSelected = true; };
        var clear = Ui.Ghost("Clear");
        clear.Click += (_, _) => { foreach (var f in shown) f.IsSelected = false; };
        var results = Ui.Card(Ui.Stack(
            new DockPanel { Children = { DockRight(openSaved), Ui.H2("Your files") } },
            Pad(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Children = { search, Col(type, 1, 8), Col(extension, 2, 8) }
            }, 10),
            Pad(new DockPanel { Children = { DockRight(Ui.Row(8, selectShown, clear)), details } }, 10),
            Pad(Ui.Row(8, save, move), 8),
            grid.WithMarginTop(8)), 16);

        Content = new ScrollViewer { Content = Ui.Stack(
            new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*"), Children = { deviceCard, Col(folderCard, 2) } },
            results) };
        // On load, the most recent saved search is shown without rescanning.
        Loaded += RestoreLatest;
    }

    public void ShowDevices(IReadOnlyList<AndroidDevice> list)
    {
        devices.Clear();
        foreach (var d in list) devices.Add(d);
        // Prefers the first authorized device, falls back to the first device, and leaves no
        // selection when the list is empty.
        deviceBox.SelectedItem = devices.FirstOrDefault(d => d.IsAuthorized) ?? devices.FirstOrDefault();
    }

    async Task RefreshAsync() => await main.RunAsync(async ct =>
    {
        main.Status = "Looking for Android devices…";
        ShowDevices(await main.RefreshDevicesAsync(ct));
        main.Status = devices.Any(d => d.IsAuthorized) ? "Phone found. Choose Find phone files." :
            devices.Count == 0 ? "No phone found. Check the cable and USB debugging." : "Phone detected but not ready. Unlock and approve this computer.";
    });

    async Task ScanPhoneAsync()
    {
        // Unauthorized devices are rejected here because the scan needs an approved connection.
        if (deviceBox.SelectedItem is not AndroidDevice device || !device.IsAuthorized)
        { main.Status = "Choose a ready phone first."; return; }
        await main.RunAsync(async ct =>
        {
            main.Status = "Finding accessible files on " + device.Model + "…";
            var result = await main.Adb.ScanAsync(device.Serial, cancellation: ct);
            // The serial becomes the source id and the model its display name; SaveAsync later
            // uses that serial to find the phone again.
            await FinishScanAsync(new RecoverySource(SourceKind.Device, device.Serial, device.Model), result, ct);
        });
    }

    async Task ScanFolderAsync()
    {
        var folders = await main.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose a backup folder or SD card", AllowMultiple = false });
        // A cancelled picker, or a folder with no local path, returns without changing anything.
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } path) return;
        await main.RunAsync(async ct =>
        {
            main.Status = "Finding files…";
            var result = await FolderScanner.ScanAsync(path, new Progress<ScanProgress>(p =>
                main.Status = $"Finding files… {p.Count:N0} found"), ct);
            // Folder sources store the full path as id and the folder name as name; Filter shows
            // the id for folders.
            await FinishScanAsync(new RecoverySource(SourceKind.Folder, Path.GetFullPath(path), new DirectoryInfo(path).Name), result, ct);
        });
    }

    async void RestoreLatest(object? sender, RoutedEventArgs e) => await main.RunAsync(async ct =>
    {
        if (!Directory.Exists(SearchFolder)) return;
        // Picks the .reclaimscan file with the latest write time; with none, nothing is shown.
        if (new DirectoryInfo(SearchFolder).EnumerateFiles("*.reclaimscan").MaxBy(f => f.LastWriteTimeUtc) is { } file)
            Display(await FileSearchSnapshot.OpenAsync(file.FullName, ct));
    });

    async Task OpenSavedAsync() => await main.RunAsync(async ct =>
    {
        if (!Directory.Exists(SearchFolder)) { main.Status = "Run a file search first. Completed searches are saved automatically."; return; }
        var folder = await main.StorageProvider.TryGetFolderFromPathAsync(SearchFolder);
        var picked = (await main.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open a saved file search", SuggestedStartLocation = folder,
            FileTypeFilter = [new FilePickerFileType("Phone Reclaim searches") { Patterns = ["*.reclaimscan"] }]
        })).FirstOrDefault()?.TryGetLocalPath();
        // Cancelling the picker leaves the current results on screen.
        if (picked is not null) Display(await FileSearchSnapshot.OpenAsync(picked, ct));
    });

    async Task FinishScanAsync(RecoverySource src, ScanResult result, CancellationToken ct)
    {
        var snapshot = new FileSearchSnapshot(src, DateTimeOffset.Now, result);
        // The results appear before the save runs; the status changes only after the save
        // completes.
        Display(snapshot);
        await snapshot.SaveAsync(SearchFolder, ct);
        main.Status = $"Search saved on this computer. {result.Files.Count:N0} files found.";
    }

    void Display(FileSearchSnapshot result)
    {
        var selectedExtension = extension.SelectedItem as string;
        // Extensions are lower-cased, deduplicated and sorted ordinally; e.g. "a.JPG", "b.jpg" and
        // "notes" give "", ".jpg", so the list is "All extensions", "No extension", ".jpg".
        var extensions = result.Results.Files.Select(f => Path.GetExtension(f.RelativePath).ToLowerInvariant())
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Select(ext => ext.Length == 0 ? "No extension" : ext)
            .Prepend("All extensions")
            .ToArray();
        // Clearing snapshot first makes the SelectionChanged raised by swapping items hit Filter's
        // null guard, so filtering runs once at the end against the new snapshot.
        snapshot = null; extension.ItemsSource = extensions;
        // Keeps the user's extension choice when the new results still contain it, otherwise
        // resets to all extensions.
        extension.SelectedItem = extensions.Contains(selectedExtension) ? selectedExtension : extensions[0];
        snapshot = result;
        move.IsVisible = result.Source.Kind == SourceKind.Device;
        Filter();
    }
    void Filter()
    {
        if (snapshot is null) return;
        // "All files" and "PDFs" both yield no kind; PDFs are narrowed by the boolean argument
        // below instead.
        FileKind? kind = (type.SelectedItem as string) switch
        {
            "Documents" => FileKind.Document, "Images" => FileKind.Photo, "Videos" => FileKind.Video,
            "Audio" => FileKind.Audio, "Other" => FileKind.Other, _ => null
        };
        var ext = extension.SelectedItem as string;
        // "No extension" maps to the empty string, matching what Path.GetExtension returns for
        // names with no extension.
        shown = snapshot.Filter(search.Text, kind, type.SelectedItem as string == "PDFs", ext switch
        {
            "All extensions" => null, "No extension" => "", _ => ext
        });
        grid.ItemsSource = shown;
        var s = snapshot.Source;
        // For a folder, the full path is shown; for a phone, its model.
        details.Text = $"{shown.Count:N0} of {snapshot.Results.Files.Count:N0} files · {(s.Kind == SourceKind.Folder ? s.Id : s.Name)} · scanned {snapshot.ScannedAt.LocalDateTime:g}" +
            (snapshot.Results.Warnings.Count > 0 ? " · Some paths could not be read." : "");
    }

    async Task SaveAsync(bool remove)
    {
        // The snapshot is captured locally so a Display during the operation cannot change the
        // source or file list in use; nothing happens while another task runs.
        var current = snapshot; if (current is null || !main.IsIdle) return;
        var src = current.Source;
        var selected = shown.Where(f => f.IsSelected).ToArray();
        if (selected.Length == 0) { main.Status = "Select at least one file."; return; }
        int protectedCount = 0;
        if (remove)
        {
            // Protected paths are removed from the selection only when moving; plain saves keep
            // them.
            var removable = selected.Where(f => !MediaOriginClassifier.IsExcludedPath(f.RelativePath)).ToArray();
            // Kept so the confirmation and final status can report the skipped files.
            protectedCount = selected.Length - removable.Length;
            selected = removable;
            if (selected.Length == 0) { main.Status = "These files are in protected locations and cannot be moved."; return; }
        }
        await main.RunAsync(async ct =>
        {
            AndroidDevice? moveDevice = null;
            if (src.Kind == SourceKind.Device)
            {
                // The device list is re-read so a phone that was unplugged or relocked since
                // scanning is caught before any copying; only the same serial, now authorized,
                // qualifies.
                var devices = await main.RefreshDevicesAsync(ct);
                moveDevice = devices.FirstOrDefault(d => d.IsAuthorized && d.Serial == src.Id);
                if (moveDevice is null)
                    throw new IOException($"Reconnect and unlock {src.Name} to copy files from this search.");
            }
            // The license check comes before the folder picker, so an unlicensed user is not asked
            // for a destination.
            if (!await main.RequireLicenseAsync(remove ? "Moving files off the phone" : "Saving files", moveDevice)) return;
            var chosen = await main.PickFolderAsync("Choose where to save copies");
            if (chosen is null) return;
            // Only moves ask for confirmation, since they delete phone originals.
            if (remove && !await main.ConfirmAsync($"Move {selected.Length:N0} selected files off {src.Name}?",
                $"The current files at the selected paths will be copied to {chosen}. Each phone original is removed after its copy passes SHA-256 verification.{(protectedCount > 0 ? $" {protectedCount:N0} files in protected locations will be skipped." : "")}",
                "Copy, verify and remove", true)) return;
            var progress = new Progress<ExportProgress>(p =>
            {
                main.ReportProgress(p.Completed * 100d / p.Total);
                main.Status = $"Saving {p.Completed:N0} of {p.Total:N0} · {p.Name}";
            });
            // moveDevice is set only for device sources, so a removal request from any other
            // source takes the plain copy path below.
            if (remove && moveDevice is not null)
            {
                var moveReport = await new PhoneSpaceService(main.Adb).CopyToComputerAsync(src.Id, selected, chosen, deleteFromPhone: true, progress: progress, ct: ct);
                // Ordinal set of source paths whose phone originals were actually deleted; entries
                // that failed verification are not in it.
                var removed = moveReport.Entries.Where(entry => entry.DeletedFromPhone).Select(entry => entry.Source).ToHashSet(StringComparer.Ordinal);
                // Example: 12 selected, 2 protected so 10 sent, 7 removed gives "7 removed · 5
                // kept on phone." because 10 + 2 − 7 = 5.
                var done = $"{removed.Count:N0} removed · {selected.Length + protectedCount - removed.Count:N0} kept on phone." +
                    (moveReport.StoppedForSpace ? " The computer is low on space." : moveReport.Cancelled ? " Move cancelled." : "");
                main.Status = done; main.RecordTask("Moved phone files", src.Name, done, moveReport.Folder);
                if (removed.Count > 0)
                {
                    // With-expressions build a new snapshot whose file list drops every file whose
                    // SourcePath was deleted, leaving the rest unchanged.
                    var pruned = current with { Results = current.Results with
                    {
                        Files = current.Results.Files.Where(f => !removed.Contains(f.SourcePath)).ToArray()
                    } };
                    Display(pruned);
                    // Saved back to SearchFolder so reopening this search no longer lists the
                    // deleted files.
                    await pruned.SaveAsync(SearchFolder);
                }
                return;
            }
            // Copies only; originals stay in place and the snapshot is left unchanged.
            var report = await new RecoveryService(main.Adb).ExportAsync(src, selected, chosen, progress, ct);
            main.Status = $"Finished. {report.Saved:N0} saved · {report.Failed:N0} failed.";
            main.RecordTask("Saved files", src.Name, $"{report.Saved:N0} saved, {report.Failed:N0} failed.", report.Folder);
        }, true);
    }

    /// <summary>
    /// Sets the grid column and adds a left gap only when one is given.
    /// </summary>
    static Control Col(Control c, int col, double left = 0)
    { Grid.SetColumn(c, col); if (left > 0) c.Margin = new Thickness(left, 0, 0, 0); return c; }
    /// <summary>
    /// Replaces the whole margin with just a top gap; a null control throws here.
    /// </summary>
    static Control Pad(Control? c, double top) { c!.Margin = new Thickness(0, top, 0, 0); return c; }
    static Control DockRight(Control c) { DockPanel.SetDock(c, Dock.Right); return c; }
}
