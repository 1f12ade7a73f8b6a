/*
 * Shows the deleted-item candidates found on a connected Android phone, filters them by type,
 * opens the phone's own trash apps, and copies the selected candidates to a folder on this
 * computer. The constructor builds the whole layout in code and wires each button to a handler.
 * CheckAsync, OpenAppAsync and SaveAsync run their work inside main.RunAsync. CheckAsync replaces
 * the full result list and records the device, then Filter rebuilds the grid's bound collection
 * from it. SaveAsync depends on an earlier successful check, because it reads that device and the
 * per-file IsSelected flags, which survive filtering.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Reclaim.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Reclaim.Desktop.Views;

internal sealed class DeletedPage : UserControl
{
    /// <summary>
    /// Advice switches on the selected index, so entries 1 to 3 must stay in this order. Index 0
    /// and any other index get the default text.
    /// </summary>
    private static readonly string[] Incidents =
    [
        "I'm not sure what happened",
        "I deleted it recently",
        "I emptied the trash",
        "The phone was factory reset"
    ];
    /// <summary>
    /// Filter uses the position of each entry: index 0 shows everything, and any other index n
    /// keeps files whose RecoveryCategory has numeric value n - 1.
    /// </summary>
    private static readonly string[] Categories =
    [
        "All types",
        "Photos & videos",
        "Documents",
        "Other files",
        "Apps",
        "Messages"
    ];

    private readonly MainWindow main;
    /// <summary>
    /// This is the collection the grid is bound to, so Clear and Add here update the grid directly.
    /// It always holds a subset of all, in the same order.
    /// </summary>
    private readonly ObservableCollection<RecoverableFile> shown = [];
    private readonly List<RecoverableFile> all = [];
    private readonly DataGrid grid;
    private readonly ComboBox incidentBox;
    private readonly ComboBox categoryBox;
    private readonly TextBlock advice;
    private readonly TextBlock headline;
    private readonly TextBlock summary;
    /// <summary>
    /// This stays null until a check succeeds, and SaveAsync refuses to run while it is null. A
    /// later failed check leaves it unchanged.
    /// </summary>
    private AndroidDevice? device;

    public DeletedPage(MainWindow main)
    {
        this.main = main;
        incidentBox = new ComboBox { ItemsSource = Incidents, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The handler is attached after the initializer sets SelectedIndex, so it doesn't fire
        // during construction while advice is still unassigned. The next line gives advice its
        // starting text instead.
        incidentBox.SelectionChanged += (_, _) => advice.Text = Advice(incidentBox.SelectedIndex);
        advice = Ui.Muted(Advice(0));
        categoryBox = new ComboBox { ItemsSource = Categories, SelectedIndex = 0, MinWidth = 170 };
        // Each category change rebuilds the visible rows from the full list, so nothing is fetched
        // from the phone again.
        categoryBox.SelectionChanged += (_, _) => Filter();
        headline = Ui.H2("Not checked yet");
        summary = Ui.Muted("Connect your phone, then choose Check deleted items.");

        var scan = Ui.Primary("Check deleted items");
        scan.Click += async (_, _) => await CheckAsync();
        var photos = Ui.Ghost("Open Photos on phone");
        photos.Click += async (_, _) => await OpenAppAsync(PhoneRecoveryApp.Photos);
        var messages = Ui.Ghost("Open Messages on phone");
        messages.Click += async (_, _) => await OpenAppAsync(PhoneRecoveryApp.Messages);
        var files = Ui.Ghost("Open Files on phone");
        files.Click += async (_, _) => await OpenAppAsync(PhoneRecoveryApp.Files);
        var help = Ui.Ghost("Messages trash help ↗");
        // This opens an external help page directly, without RunAsync or a connected phone.
        help.Click += (_, _) => MainWindow.OpenUrl("https://support.google.com/messages/answer/16962293");

        grid = new DataGrid
        {
            ItemsSource = shown,
            IsReadOnly = true,
            AutoGenerateColumns = false,
            Height = 300,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            SelectionMode = DataGridSelectionMode.Extended
        };
        grid.Columns.Add(Ui.SelectColumn());
        grid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new Binding(nameof(RecoverableFile.Name)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Found as", Binding = new Binding(nameof(RecoverableFile.Evidence)), Width = new DataGridLength(140) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Size", Binding = new Binding(nameof(RecoverableFile.SizeLabel)), Width = new DataGridLength(90) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Folder", Binding = new Binding(nameof(RecoverableFile.SourceFolderLabel)), Width = new DataGridLength(140) });

        var selectAll = Ui.Ghost("Select all");
        // Select all marks only the rows visible under the current filter. Clear unselects every
        // row, including hidden ones. SaveAsync reads selections from all, so rows selected
        // earlier and then filtered out are still saved.
        selectAll.Click += (_, _) => { foreach (var f in shown) f.IsSelected = true; };
        var clear = Ui.Ghost("Clear");
        clear.Click += (_, _) => { foreach (var f in all) f.IsSelected = false; };
        var save = Ui.Primary("Save selected files →");
        save.Click += async (_, _) => await SaveAsync();

        // Three cards are stacked: the incident question beside the check result, the buttons that
        // open the phone's apps, and the results grid with its save row.
        Content = new ScrollViewer
        {
            Content = Ui.Stack(
                // Question and headline.
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,16,*"),
                    Children =
                    {
                        Col(Ui.Card(Ui.Stack(Ui.H2("What happened?"), Pad(incidentBox, 12), Pad(advice, 10))), 0),
                        Col(Ui.Card(new DockPanel { Children = { DockR(scan), Ui.Stack(headline, Pad(summary, 8)) } }), 2)
                    }
                }.WithMarginBottom(16),

                // How to restore: the phone owns its trash.
                Ui.Card(Ui.Stack(
                    Ui.H2("Check the phone's own trash"),
                    Pad(Ui.Muted("Google Photos, Messages and Files keep deleted items in their own trash, which only the phone can open. These buttons open the app on the phone so you can restore from there."), 8),
                    Pad(Ui.Row(8, photos, messages, files, help), 12)), 16),

                // Results.
                Ui.Card(Ui.Stack(
                    new DockPanel
                    {
                        Children =
                        {
                            DockR(Ui.Row(8, categoryBox, selectAll, clear)),
                            Ui.H2("Possible recoveries")
                        }
                    },
                    grid.WithMarginTop(12),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(0, 14, 0, 0),
                        Children =
                        {
                            new TextBlock { Text = "Copies are saved to this computer and checked. Nothing on the phone changes.", Classes = { "label" }, VerticalAlignment = VerticalAlignment.Center },
                            Col(save, 1, 8)
                        }
                    }))
            )
        };
    }

    private static string Advice(int incident) => incident switch
    {
        1 => "Trash may still contain your items. Check the files below, then the phone's own trash in Photos, Messages and Files.",
        2 => "If the trash was emptied, a surviving backup or another copy is usually the best path. Encrypted phone storage that has been erased can't be read.",
        3 => "After a factory reset, focus on cloud or computer backups made before the reset. The phone's previous storage can't be recovered.",
        _ => "Start with trash and backups the phone can still reach. Pick a type below to narrow the results; the check covers all file types."
    };

    /// <summary>Category filter: 0 = all, otherwise maps to RecoveryCategory + 1.</summary>
    private void Filter()
    {
        // For example, picking "Documents" (index 2) keeps files whose category value is 1. Index
        // 0, or -1 when nothing is selected, keeps every file.
        var category = categoryBox.SelectedIndex;
        shown.Clear();
        foreach (var item in all.Where(f => category <= 0 || (int)f.RecoveryCategory == category - 1))
            shown.Add(item);
    }

    private async Task CheckAsync()
    {
        await main.RunAsync(async ct =>
        {
            // This flag is set only as the last step of the success path. As a result, the finally
            // block rewrites the headline whenever anything throws or the token cancels midway.
            var completed = false;
            headline.Text = "Checking…";
            summary.Text = "Looking for trash markers and possible backups across all file types.";
            try
            {
                var devices = await main.RefreshDevicesAsync(ct);
                // Only the first authorized device is used. If no device is authorized, this
                // throws and the exception leaves the lambda through RunAsync.
                var phone = devices.FirstOrDefault(d => d.IsAuthorized) ?? throw new InvalidOperationException("No ready phone found. Unlock the phone, approve USB debugging, then check again.");
                main.Status = $"Checking {phone.Model} for deleted-item candidates…";
                var found = await main.Adb.CheckDeletedItemsAsync(phone.Serial, ct);

                // The device changes together with the results, so a failed check keeps an earlier
                // device with its own rows. The results are replaced completely before filtering,
                // so a new check never mixes in rows from an earlier device or an earlier run.
                device = phone;
                all.Clear();
                all.AddRange(found.Candidates.Files);
                Filter();

                // The Evidence string must equal "Trash candidate" exactly, and every other row
                // counts as a backup. For example, 10 results with 7 trash matches give 3 possible
                // backups.
                var trash = all.Count(f => f.Evidence == "Trash candidate");
                var backups = all.Count - trash;
                headline.Text = all.Count == 0 ? $"{device.Model}: nothing found in reachable trash" : $"{device.Model}: {all.Count:N0} possible recoveries";
                // The note about unreadable folders is added only when the scan returned at least
                // one warning.
                summary.Text = $"{trash:N0} in trash · {backups:N0} possible backups. {found.AccessibleFilesChecked:N0} files checked{(found.Candidates.Warnings.Count > 0 ? " (some folders couldn't be read)" : "")}.";
                main.Status = "Check finished. Photos and Messages app trash must be checked on the phone.";
                main.RecordTask("Checked deleted items", device.Model, $"{trash:N0} trash, {backups:N0} backups.");
                completed = true;
            }
            finally
            {
                if (!completed)
                {
                    headline.Text = "Check incomplete";
                    summary.Text = "See the status below. An incomplete check doesn't mean your items are gone.";
                }
            }
        });
    }

    private async Task OpenAppAsync(PhoneRecoveryApp app)
    {
        await main.RunAsync(async ct =>
        {
            var devices = await main.RefreshDevicesAsync(ct);
            var phone = devices.FirstOrDefault(d => d.IsAuthorized) ?? throw new InvalidOperationException("No ready phone found. Unlock it and approve USB debugging.");
            await main.Adb.OpenRecoveryAppAsync(phone.Serial, app, ct);
            main.Status = $"Opened {app} on {phone.Model}. Restore from its trash on the phone.";
        });
    }

    private async Task SaveAsync()
    {
        // The guards run in this order: device, selection, licence, folder picker, local path.
        // Cancelling the picker or choosing a folder with no local path returns without changing
        // the status.
        if (device is null) { main.Status = "Check the phone first."; return; }
        // Selections come from the full list, not from the filtered view.
        var selected = all.Where(f => f.IsSelected).ToArray();
        if (selected.Length == 0) { main.Status = "Select at least one file."; return; }
        if (!await main.RequireLicenseAsync("Saving recovered files", device)) return;
        var folders = await main.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose where to save copies", AllowMultiple = false });
        if (folders.Count == 0) return;
        if (folders[0].TryGetLocalPath() is not { } dest) return;
        // The field is copied to a local so the export keeps using this device and serial even if
        // the field is reassigned while the export runs.
        var phone = device;
        await main.RunAsync(async ct =>
        {
            var source = new RecoverySource(SourceKind.Device, phone.Serial, phone.Model);
            var progress = new Progress<ExportProgress>(p =>
            {
                // Completed and Total are scaled to a percentage. For example, 3 of 12 gives 3 *
                // 100.0 / 12 = 25.
                main.ReportProgress(p.Completed * 100.0 / p.Total);
                main.Status = $"Saving {p.Completed:N0} of {p.Total:N0} · {p.Name}";
            });
            var service = new RecoveryService(main.Adb);
            // The export writes into the chosen folder. The report supplies the saved and failed
            // counts and the folder shown in the task record.
            var report = await service.ExportAsync(source, selected, dest, progress, ct);
            main.Status = $"Finished. {report.Saved:N0} saved · {report.Failed:N0} failed.";
            main.RecordTask("Saved deleted-item candidates", phone.Model, $"{report.Saved:N0} saved, {report.Failed:N0} failed.", report.Folder);
        }, showProgress: true);
    }

    /// <summary>
    /// The column index is always set, but the margin is replaced only when left is positive, so a
    /// control keeps its own margin otherwise. All three helpers return the same control so they
    /// can be used inline in collection initializers.
    /// </summary>
    private static Control Col(Control c, int col, double left = 0) { Grid.SetColumn(c, col); if (left > 0) c.Margin = new Thickness(left, 0, 0, 0); return c; }
    /// <summary>
    /// This replaces the whole margin with a top-only margin, so any earlier left, right or bottom
    /// margin is lost.
    /// </summary>
    private static Control Pad(Control c, double top) { c.Margin = new Thickness(0, top, 0, 0); return c; }
    /// <summary>
    /// Docking right must be set before the panel's last child, which fills the remaining space, as
    /// in the two DockPanels built above.
    /// </summary>
    private static Control DockR(Control c) { DockPanel.SetDock(c, Dock.Right); return c; }
}
