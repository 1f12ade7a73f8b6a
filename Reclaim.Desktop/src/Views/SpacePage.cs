/*
 * Checks the first authorized phone and then acts on it. CheckAsync loads the phone's folder
 * groups, its largest apps and its file list into three observable collections that the on-screen
 * lists and grid are bound to, and remembers the phone's serial, model, storage totals and
 * user-installed packages. Every later action (clearing app data, uninstalling, copying or moving
 * files) returns early until a check has set the serial. Each action then asks the main window for
 * a license, and for a confirmation where data is lost, before handing its work to main.RunAsync.
 * Results come back by changing the same collections, so the bound controls update without
 * rebuilding the layout.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Reclaim.Core;

namespace Reclaim.Desktop.Views;

/// <summary>
/// Shows how the phone's memory is spent and moves files off the phone into a folder on
/// this computer (copied, and only then optionally removed from the phone).
/// </summary>
internal sealed class SpacePage : UserControl
{
    /// <summary>
    /// The owning window supplies the phone bridge (Adb), license checks, confirmations, pickers,
    /// status text and the task log that every action here goes through.
    /// </summary>
    private readonly MainWindow main;
    private readonly DataGrid grid;
    /// <summary>
    /// These collections are bound once in the constructor and are only cleared and refilled, never
    /// reassigned, so the bindings keep working.
    /// </summary>
    private readonly ObservableCollection<SpaceGroup> groups = [];
    private readonly ObservableCollection<PhoneAppUsage> apps = [];
    private readonly ObservableCollection<RecoverableFile> files = [];
    /// <summary>
    /// The bar works in percent, 0 to 100, matching UsedPercent.
    /// </summary>
    private readonly ProgressBar phoneBar = new() { Height = 10, Maximum = 100, Foreground = Ui.Brush("#087E78") };
    private readonly TextBlock phoneLabel = new() { Classes = { "label" } };
    private readonly TextBlock headline = Ui.H2("Phone not checked yet");

    /// <summary>
    /// Stays null until a check finds an authorized phone, and every action returns early while it
    /// is null.
    /// </summary>
    private string? serial;
    private string deviceName = "";
    private StorageSpace? phoneSpace;
    /// <summary>
    /// Starts empty, so no app row offers Clear data or Uninstall until a check has loaded the set;
    /// it is also set empty when loading fails with an IOException.
    /// </summary>
    private IReadOnlySet<string> userApps = new HashSet<string>();

    public SpacePage(MainWindow main)
    {
        this.main = main;

        var check = Ui.Primary("Check phone");
        check.Click += async (_, _) => await CheckAsync();

        // Where the phone's memory is going: pictures, downloads, other people's app data...
        var whatTakesSpace = new ItemsControl
        {
            ItemsSource = groups,
            ItemTemplate = new FuncDataTemplate<SpaceGroup>((g, _) =>
            {
                // The detail is docked right first, so the label, added last, fills the remaining
                // width.
                DockPanel row = new() { Margin = new(0, 6, 0, 0) };
                row.Children.Add(DockR(new TextBlock { Text = g?.Detail ?? "", Classes = { "label" } }));
                row.Children.Add(new TextBlock { Text = g?.Label ?? "", FontWeight = FontWeight.SemiBold });
                return row;
            })
        };

        // The files themselves, for selecting and pulling off.
        grid = new DataGrid();
        grid.Columns.Add(Ui.SelectColumn());
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Name", Binding = new Avalonia.Data.Binding("Name"), Width = new(1, DataGridLengthUnitType.Star)
        });
        grid.Columns.Add(new DataGridTextColumn { Header = "Size", Binding = new Avalonia.Data.Binding("SizeLabel"), Width = new(90) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Date", Binding = new Avalonia.Data.Binding("DateLabel"), Width = new(130) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Folder", Binding = new Avalonia.Data.Binding("SourceFolderLabel"), Width = new(140) });
        grid.ItemsSource = files;
        grid.Height = 320;
        grid.IsReadOnly = true;
        grid.AutoGenerateColumns = false;
        grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        grid.SelectionMode = DataGridSelectionMode.Extended;

        var selectAll = Ui.Ghost("Select all");
        // Select all and Clear only set each file's IsSelected flag, which is what MoveAsync
        // filters on.
        selectAll.Click += (_, _) => { foreach (var f in files) f.IsSelected = true; };
        var clear = Ui.Ghost("Clear");
        clear.Click += (_, _) => { foreach (var f in files) f.IsSelected = false; };
        var copy = Ui.Ghost("Copy to computer");
        // Both buttons share MoveAsync; the flag decides whether phone files are deleted after
        // copying.
        copy.Click += async (_, _) => await MoveAsync(false);
        var move = Ui.Primary("Copy, then delete from phone");
        move.Click += async (_, _) => await MoveAsync(true);

        // "Apps using the most space", each row with its own actions.
        var appList = new ItemsControl
        {
            ItemsSource = apps,
            ItemTemplate = new FuncDataTemplate<PhoneAppUsage>((a, _) => AppRow(a)),
        };

        // Col places the cards in columns 0 and 2 of the middle grid, leaving the 16-pixel column
        // 1 as a gap; in the bottom row, the note fills column 0 and the two buttons take the Auto
        // columns.
        Content = new ScrollViewer { Content = Ui.Stack(
            Ui.Card(new DockPanel
            {
                Children =
                {
                    DockR(check),
                    Ui.Stack(
                        headline,
                        Pad(new Grid
                        {
                            ColumnDefinitions = new("Auto,*"),
                            Children =
                            {
                                new TextBlock { Text = "PHONE", FontSize = 10, FontWeight = FontWeight.SemiBold,
                                    Foreground = Ui.Brush("#697B85") }
                            }
                        }, 14),
                        phoneBar.WithMarginTop(6),
                        phoneLabel.WithMarginTop(6))
                }
            }, 16),
            new Grid
            {
                ColumnDefinitions = new("*,16,*"),
                Children =
                {
                    Ui.Card(Ui.Stack(
                        Ui.H2("Where the space is going"),
                        Pad(Ui.Muted("Files by folder, largest first.", 14), 6),
                        whatTakesSpace.WithMarginTop(8))),
                    Col(Ui.Card(Ui.Stack(
                        Ui.H2("Apps using the most space"),
                        Pad(Ui.Muted("Downloads inside apps (like YouTube) can't be copied. Clear an "
                            + "app's data, or uninstall apps you don't use; Reclaim saves the app's installer first.", 14), 6),
                        appList.WithMarginTop(8))), 2)
                }
            }.WithMarginBottom(16),
            Ui.Card(Ui.Stack(
                Ui.H2("Copy or move files off the phone"),
                Pad(Ui.Row(8, selectAll, clear), 12),
                grid.WithMarginTop(10),
                new Grid
                {
                    ColumnDefinitions = new("*,Auto,Auto"),
                    Margin = new(0, 14, 0, 0),
                    Children =
                    {
                        Ui.Stack(
                            new TextBlock { Text = "A phone file is deleted only when its copy matches exactly.",
                                Classes = { "label" } }),
                        Col(copy, 1, 8),
                        Col(move, 2, 8)
                    }
                }))
        )};
    }

    /// <summary>
    /// Name and usage on one line - "Photos 3.4 GB" - with a quiet detail under it and, for
    /// an app the user installed, buttons to clear its data or to uninstall it, which Reclaim
    /// saves the installer for first.
    /// </summary>
    private Control AppRow(PhoneAppUsage? a)
    {
        // The template can be handed a null item, which gets an empty panel instead of a row.
        if (a is null) return new Panel();
        StackPanel name = Ui.Stack(
            new TextBlock { Text = a.Name, FontWeight = FontWeight.SemiBold },
            new TextBlock { Text = a.Detail, Classes = { "label" } });
        StackPanel usage = new()
        {
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                new TextBlock { Text = a.TotalLabel, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Right }
            }
        };
        // The set is read when the row is built, and CheckAsync replaces userApps before it
        // refills apps, so rebuilt rows always see the current phone's set.
        if (userApps.Contains(a.Package))
        {
            Button clear = new() { Content = "Clear data", FontSize = 11.5, Padding = new(8, 3) };
            clear.Click += async (_, _) => await ClearAppAsync(a);
            Button uninstall = new() { Content = "Uninstall", FontSize = 11.5, Padding = new(8, 3) };
            uninstall.Click += async (_, _) => await UninstallAsync(a);
            usage.Children.Add(Ui.Row(4, clear, uninstall));
        }

        // usage is docked right before name is added, so the name fills what is left.
        DockPanel row = new() { Margin = new(0, 7, 0, 0) };
        row.Children.Add(DockR(usage));
        row.Children.Add(name);
        return row;
    }

    /// <summary>
    /// Clears app data. This is destructive - the app's downloads go - so confirm, and note in
    /// plain words that nothing the user kept (photos) is touched and that the app keeps its
    /// place on the phone.
    /// </summary>
    private async Task ClearAppAsync(PhoneAppUsage app)
    {
        // No phone has been checked yet, so there is nothing to act on.
        if (serial is null) return;
        AndroidDevice device = new(serial, "device", deviceName);
        if (!await main.RequireLicenseAsync("Clearing an app's data", device)) return;
        // The quoted size is DataBytes plus CacheBytes, the amount clearing is expected to free.
        if (!await main.ConfirmAsync(
            $"Clear {app.Name}'s data?",
            $"This erases {app.Name}'s downloads, settings and sign-in on the phone "
                + $"(about {FileTypes.FormatSize(app.DataBytes + app.CacheBytes)}). "
                + "It can't be copied first or undone. Your photos and files in the gallery are not touched, "
                + "and you can sign back in to the app.", "Clear data", true)) return;

        // The local copy gives the deferred work the serial that passed the null check, even if a
        // later check reassigns the field.
        string s = serial;
        await main.RunAsync(async ct =>
        {
            await main.Adb.ClearAppDataAsync(s, app.Package, ct);
            // The app stays in the list with its old figures; only another check refreshes the
            // totals.
            main.Status = $"Cleared {app.Name}'s data. Check phone again to see the new totals.";
            main.RecordTask("Cleared app data", deviceName, app.Name);
        });
    }

    /// <summary>
    /// Uninstalls the app after saving its installer onto the computer - the one part of an
    /// app that can be restored. Firm about what then can't be recovered: the app's sign-in,
    /// downloads and settings go with it.
    /// </summary>
    private async Task UninstallAsync(PhoneAppUsage app)
    {
        if (serial is null) return;
        AndroidDevice device = new(serial, "device", deviceName);
        if (!await main.RequireLicenseAsync("Uninstalling apps", device)) return;
        if (!await main.ConfirmAsync(
            $"Uninstall {app.Name}?",
            $"Reclaim first saves {app.Name}'s installer to a folder you choose, so it can be put back. "
                + "Its sign-in, downloads and settings can't be saved and are removed with it. "
                + $"Frees about {FileTypes.FormatSize(app.Total)}.",
            "Choose folder and uninstall", true)) return;

        // Returning here when no folder is chosen means nothing on the phone has changed yet.
        string? folder = await main.PickFolderAsync("Choose where to save the app's installer");
        if (folder is null) return;
        string s = serial;
        await main.RunAsync(async ct =>
        {
            // Installers go into an "App installers" subfolder of the chosen folder.
            string target = Path.Combine(folder, "App installers");
            var saved = await main.Adb.SaveAppInstallerAsync(s, app.Package, target, ct);
            // Uninstall runs only after the save has finished; if the save throws, this line is
            // never reached and the app stays installed.
            await main.Adb.UninstallAppAsync(s, app.Package, ct);
            // Unlike clearing data, uninstalling removes the row at once, since the app is gone
            // from the phone.
            apps.Remove(app);
            // One saved file reads "1 file", three read "3 files".
            main.Status = $"Uninstalled {app.Name}. Its installer ({saved.Count} file{(saved.Count == 1 ? "" : "s")}) is in {target}.";
            main.RecordTask("Uninstalled an app", deviceName, app.Name, target);
        });
    }

    private async Task CheckAsync()
    {
        await main.RunAsync(async ct =>
        {
            headline.Text = "Checking the phone…";
            var devices = await main.RefreshDevicesAsync(ct);
            // Only the first authorized device is used; any others are ignored.
            AndroidDevice? device = devices.FirstOrDefault(d => d.IsAuthorized);
            // When no phone is ready, only the headline is reset; serial, files and apps keep
            // whatever an earlier check left.
            if (device is null)
            {
                main.Status = "No ready phone found. Unlock it and approve USB debugging.";
                headline.Text = "Phone not checked yet";
                return;
            }
            // The scan runs before any field is touched, so if it throws, the page keeps the
            // previous phone's state.
            var scan = await main.Adb.CheckPhoneSpaceAsync(device.Serial, ct);
            // Which apps are normal (not a built-in one), to decide which show an uninstall button.
            try { userApps = await main.Adb.GetUserAppsAsync(device.Serial, ct); }
            catch (IOException) { userApps = new HashSet<string>(); }
            // The remembered phone changes only after both calls have returned.
            serial = device.Serial;
            deviceName = device.Model;
            phoneSpace = scan.Storage;
            files.Clear();
            foreach (var f in scan.Files) files.Add(f);
            groups.Clear();
            foreach (var g in scan.Groups) groups.Add(g);
            apps.Clear();
            // At most ten apps are shown, in the order the scan returns them; fewer are all shown.
            foreach (var a in scan.Apps.Take(10)) apps.Add(a);
            // With no storage figures the bar and label keep their previous values, and the
            // headline just says the phone was checked.
            if (phoneSpace is not null)
            {
                phoneBar.Value = phoneSpace.UsedPercent;
                phoneLabel.Text = phoneSpace.Label;
            }
            headline.Text = phoneSpace is null ? $"{device.Model} checked" : $"{device.Model}: {FileTypes.FormatSize(phoneSpace.Free)} free";
            main.Status = "Phone checked. Nothing was changed.";
            // N0 prints the file count with digit grouping, so 12345 becomes "12,345" in English
            // cultures.
            main.RecordTask("Checked phone space", device.Model,
                phoneSpace is null ? $"{scan.Files.Count:N0} files." : $"{FileTypes.FormatSize(phoneSpace.Free)} free; {scan.Files.Count:N0} files.");
        });
    }

    private async Task MoveAsync(bool delete)
    {
        if (serial is null) return;
        // The selection is copied to an array now, so removing rows later cannot change the set
        // being copied.
        var selected = files.Where(f => f.IsSelected).ToArray();
        if (selected.Length == 0) { main.Status = "Select files first."; return; }
        AndroidDevice device = new(serial, "device", deviceName);
        if (!await main.RequireLicenseAsync(delete ? "Moving files off the phone" : "Copying files", device)) return;
        // An empty pick or a folder with no local path both become null, and nothing is copied.
        var picked = await main.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose where to save on this computer",
            AllowMultiple = false
        });
        string? dest = picked.Count == 0 ? null : picked[0].TryGetLocalPath();
        if (dest is null) return;

        string s = serial;
        await main.RunAsync(async ct =>
        {
            IProgress<ExportProgress> progress = new Progress<ExportProgress>(p =>
            {
                // Progress is sent as a percentage, so 30 of 120 files reports 25.
                main.ReportProgress(p.Completed * 100.0 / p.Total);
                main.Status = $"{(delete ? "Moving" : "Copying")} {p.Completed:N0} of {p.Total:N0} · {p.Name}";
            });
            var writer = new PhoneSpaceService(main.Adb);
            // The service receives the delete flag and decides per file whether the phone copy is
            // deleted; the report says which files were.
            var report = await writer.CopyToComputerAsync(s, selected, dest, delete, progress, ct);

            // Only the files that were actually deleted leave the list; the rest stay.
            var removed = new HashSet<string>(report.Entries.Where(x => x.DeletedFromPhone).Select(x => x.Source));
            // ToArray finishes the search before removing anything, since an ObservableCollection
            // cannot be changed while it is being enumerated.
            foreach (var f in files.Where(f => removed.Contains(f.SourcePath)).ToArray()) files.Remove(f);
            // Moving 40 files where 38 are removed and 2 fail gives "40 copied · 38 removed (…
            // freed) · 2 kept on phone."; copying alone leaves out the removed part.
            var summary = $"{report.Copied:N0} copied"
                + (delete ? $" · {report.Deleted:N0} removed ({FileTypes.FormatSize(report.BytesFreed)} freed)" : "")
                + (report.Failed > 0 ? $" · {report.Failed:N0} kept on phone" : "") + ".";
            main.Status = "Done. " + summary;
            main.RecordTask(delete ? "Moved phone files" : "Copied phone files", deviceName, summary, report.Folder);
        }, true);
    }

    /// <summary>
    /// Sets the grid column and, when left is positive, replaces the margin with that left gap;
    /// zero leaves the existing margin untouched.
    /// </summary>
    private static Control Col(Control c, int col, double left = 0)
    {
        Grid.SetColumn(c, col);
        if (left > 0) c.Margin = new Thickness(left, 0, 0, 0);
        return c;
    }

    /// <summary>
    /// Replaces the control's whole margin with a top-only one, so any earlier left, right or
    /// bottom margin is lost.
    /// </summary>
    private static Control Pad(Control c, double top)
    {
        c.Margin = new Thickness(0, top, 0, 0);
        return c;
    }

    /// <summary>
    /// Returns the same control so it can be added inline; the dock only matters inside a
    /// DockPanel.
    /// </summary>
    private static Control DockR(Control c)
    {
        DockPanel.SetDock(c, Dock.Right);
        return c;
    }
}
