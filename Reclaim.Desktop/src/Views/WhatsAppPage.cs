/*
 * Runs a three-part page for WhatsApp backups: a scan lists the backups on the first authorized
 * phone, a save step copies and verifies them into a chosen folder, and an inspection step checks
 * backup files already in a folder. All the work runs through main.RunAsync, and the results go
 * into two observable collections that the grids show directly. The scan result and the device are
 * kept in fields, and saving or exporting a report refuses to run until a complete scan has set
 * them. Saving and inspecting both record the folder that the open-folder button later opens.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Reclaim.Core;
using System.Collections.ObjectModel;

namespace Reclaim.Desktop.Views;

internal sealed class WhatsAppPage : UserControl
{
    private readonly MainWindow main;
    private readonly ObservableCollection<WhatsAppBackup> backups = new();
    private readonly ObservableCollection<WhatsAppBackupInspection> inspections = new();
    private readonly TextBlock headline = Ui.H2("Find an older WhatsApp backup");
    private readonly TextBlock summary = Ui.Muted("WhatsApp keeps a daily backup on the phone and replaces older ones after about a week. A backup made before the messages were deleted may still have them, so save copies first.", 14);
    private readonly TextBlock keyStatus = new()
    {
        Classes = { "label" },
        TextWrapping = TextWrapping.Wrap,
        Text = "Key access hasn't been checked."
    };
    private readonly Button openFolder = Ui.Ghost("Open saved folder");
    /// <summary>
    /// Set only by a scan that finished. It is cleared when each scan starts and again if the scan
    /// fails, so PreserveAsync and ExportAsync never work from a partial result.
    /// </summary>
    private WhatsAppBackupScan? scan;
    private AndroidDevice? device;
    /// <summary>
    /// Holds the folder from the last save or inspection; the open-folder button stays disabled
    /// until one of them sets it.
    /// </summary>
    private string savedFolder = "";

    public WhatsAppPage(MainWindow main)
    {
        this.main = main;

        var find = Ui.Primary("Find WhatsApp backups");
        find.Click += async (_, _) => await ScanAsync();
        var preserve = Ui.Primary("Save verified copies →");
        preserve.Click += async (_, _) => await PreserveAsync();
        var inspect = Ui.Ghost("Inspect a saved folder…");
        inspect.Click += async (_, _) => await InspectFolderAsync();
        var export = Ui.Ghost("Save scan report…");
        export.Click += async (_, _) => await ExportAsync();
        openFolder.IsEnabled = false;
        // The existence check covers a folder that was moved or deleted after it was recorded; in
        // that case the click does nothing.
        openFolder.Click += (_, _) =>
        {
            if (Directory.Exists(savedFolder)) MainWindow.OpenUrl(savedFolder);
        };

        // Both grids read straight from the observable collections, so clearing or adding items in
        // the task methods updates the rows with no further code.
        var backupGrid = new DataGrid
        {
            ItemsSource = backups, IsReadOnly = true, AutoGenerateColumns = false, Height = 230,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal
        };
        backupGrid.Columns.Add(new DataGridTextColumn { Header = "Backup file", Binding = new Binding("Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        backupGrid.Columns.Add(new DataGridTextColumn { Header = "Date", Binding = new Binding("DateLabel"), Width = new DataGridLength(120) });
        backupGrid.Columns.Add(new DataGridTextColumn { Header = "Kind", Binding = new Binding("KindLabel"), Width = new DataGridLength(170) });
        backupGrid.Columns.Add(new DataGridTextColumn { Header = "Account", Binding = new Binding("Profile"), Width = new DataGridLength(110) });

        var savedGrid = new DataGrid
        {
            ItemsSource = inspections, IsReadOnly = true, AutoGenerateColumns = false, Height = 170,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal
        };
        savedGrid.Columns.Add(new DataGridTextColumn { Header = "Backup file", Binding = new Binding("FileName"), Width = new DataGridLength(220) });
        savedGrid.Columns.Add(new DataGridTextColumn { Header = "Header", Binding = new Binding("HeaderStatus"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        savedGrid.Columns.Add(new DataGridTextColumn { Header = "Checksum", Binding = new Binding("ChecksumStatus"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

        var header = new DockPanel();
        // A DockPanel lays out its children in order and the last child fills the remaining space,
        // so the right-docked control must be added before the content it sits beside.
        header.Children.Add(DockR(find));
        header.Children.Add(Ui.Stack(headline, Pad(summary, 8), Pad(keyStatus, 10)));

        var backupHeader = new DockPanel();
        backupHeader.Children.Add(DockR(Ui.Row(8, export, preserve)));
        backupHeader.Children.Add(Ui.H2("Backups on the phone"));

        var backupNote = new TextBlock { Text = "Each copy is checked against the phone before and after saving. Backups stay encrypted; nothing on the phone changes." };
        backupNote.Classes.Add("label");
        backupNote.TextWrapping = TextWrapping.Wrap;

        var savedHeader = new DockPanel();
        savedHeader.Children.Add(DockR(Ui.Row(8, inspect, openFolder)));
        savedHeader.Children.Add(Ui.H2("Saved copies on this computer"));

        Content = new ScrollViewer
        {
            Content = Ui.Stack(
                Ui.Card(header),
                Ui.Card(Ui.Stack(
                    backupHeader,
                    backupGrid.WithMarginTop(12),
                    Pad(backupNote, 10))),
                Ui.Card(Ui.Stack(
                    savedHeader,
                    savedGrid.WithMarginTop(12),
                    Pad(Ui.Note("WhatsApp backups are locked with a key that only WhatsApp holds. To read old messages, reinstall WhatsApp with the same phone number, put the saved backup back in its Databases folder (renamed to the plain msgstore name), and choose Restore when asked. Reclaim keeps the backup safe; it doesn't unlock it."), 12)), 0))
        };
    }

    private async Task ScanAsync()
    {
        await main.RunAsync(async ct =>
        {
            // Old results are cleared before any device call, so a new scan never shows rows from
            // an earlier phone next to new ones.
            scan = null;
            backups.Clear();
            headline.Text = "Looking for WhatsApp backups…";
            var complete = false;
            try
            {
                var devices = await main.RefreshDevicesAsync(ct);
                // Only the first authorized device is used, and any other connected phones are
                // ignored. If there is none, the exception ends the scan through the finally block
                // below.
                device = devices.FirstOrDefault(d => d.IsAuthorized)
                    ?? throw new InvalidOperationException("No ready phone found. Unlock the phone, approve USB debugging, then try again.");
                main.Status = "Checking WhatsApp backup folders on " + device.Model + "…";
                scan = await main.Adb.CheckWhatsAppBackupsAsync(device.Serial, ct);
                // Backups are listed newest first, ordered by the date in their file names.
                foreach (var backup in scan.Backups.OrderByDescending(b => b.FilenameDate))
                    backups.Add(backup);
                headline.Text = backups.Count > 0 ? $"{backups.Count} encrypted backups found" : "No WhatsApp backups found on the phone";
                summary.Text = $"{device.Model}: {scan.FullCandidates} full backups and {scan.IncrementalComponents} incremental parts. "
                    + (scan.Warnings.Count > 0 ? "Some folders couldn't be read completely." : "Checked WhatsApp, WhatsApp Business and older backup folders.");
                keyStatus.Text = scan.KeyAccess + "\n" + scan.RunAsAccess;
                main.Status = backups.Count > 0 ? "Save copies now, before WhatsApp replaces them." : "No backups found. Check Google Drive backups in WhatsApp settings on the phone.";
                main.RecordTask("Checked WhatsApp backups", device.Model, $"{scan.FullCandidates} full, {scan.IncrementalComponents} incremental.", null);
                complete = true;
            }
            finally
            {
                // complete is set only as the last step of the try block. Any exception or
                // cancellation after the clear, including one from RecordTask, therefore lands
                // here and leaves the list empty with an incomplete-check message instead of half
                // the results.
                if (!complete)
                {
                    scan = null;
                    backups.Clear();
                    headline.Text = "WhatsApp check incomplete";
                    summary.Text = "See the status below and try again. An incomplete check doesn't mean there are no backups.";
                }
            }
        }, false);
    }

    private async Task PreserveAsync()
    {
        // All three values are needed: the scan supplies the backups, and the device goes to the
        // licence check and is named in the task record.
        if (scan == null || scan.Backups.Count == 0 || device == null)
        {
            main.Status = "Find WhatsApp backups first.";
            return;
        }
        if (!await main.RequireLicenseAsync("Saving WhatsApp backups", device)) return;

        var folders = await main.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose a folder for verified WhatsApp backup copies",
            AllowMultiple = false
        });
        // TryGetLocalPath gives null for a folder with no local file-system path, so that choice
        // ends the method silently, the same as closing the picker.
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } dest) return;

        // The lambda uses these locals instead of the fields, so it works with the scan and phone
        // as they were when the folder was picked, even if the fields are reassigned later.
        var current = scan;
        var phone = device;
        await main.RunAsync(async ct =>
        {
            inspections.Clear();
            // Progress<T> raises its callback on the context that created it, here the UI thread,
            // so the handler can set the status and progress directly. For example, 3 of 12 saved
            // reports 25.
            var progress = new Progress<ExportProgress>(p =>
            {
                main.ReportProgress(p.Completed * 100d / p.Total);
                main.Status = $"Saving backup {p.Completed} of {p.Total}: {p.Name}";
            });
            var report = await new WhatsAppPreservationService(main.Adb).PreserveAsync(current.Serial, current.Backups, dest, progress, ct);
            savedFolder = report.Folder;
            openFolder.IsEnabled = true;
            // Entries with no inspection are skipped, so the saved grid can show fewer rows than
            // the report has entries.
            foreach (var entry in report.Entries)
            {
                if (entry.Inspection != null) inspections.Add(entry.Inspection);
            }
            // Cancellation is checked first, so a cancelled run that also had failures reads as
            // stopped. Only a run that neither stopped nor failed reads as verified.
            headline.Text = report.Cancelled ? "Saving stopped — see the saved report"
                : report.Failed > 0 ? "Some backups couldn't be saved"
                : "Backups saved and verified";
            var message = $"{report.Verified} verified copies, {report.Failed} failed, {report.NotAttempted} not attempted. A report is saved with them.";
            summary.Text = message;
            main.Status = message;
            main.RecordTask("Saved WhatsApp backups", phone.Model, message, report.Folder);
        }, true);
    }

    private async Task InspectFolderAsync()
    {
        var folders = await main.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose a folder with saved WhatsApp msgstore backups",
            AllowMultiple = false
        });
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } path) return;

        await main.RunAsync(async ct =>
        {
            inspections.Clear();
            main.Status = "Inspecting saved WhatsApp backups…";
            var result = await FolderScanner.ScanAsync(path, null, ct);
            var errors = 0;
            // Only files whose names WhatsAppBackup.FromName recognizes are inspected; other files
            // in the folder are skipped without being counted as errors.
            foreach (var file in result.Files.Where(f => WhatsAppBackup.FromName(f.Name, "", "Local") != null))
            {
                // This check runs before each file, so a cancel stops the loop between files.
                ct.ThrowIfCancellationRequested();
                // Only read and permission errors are counted and skipped. Any other exception
                // leaves the loop and ends the task before savedFolder is set.
                try
                {
                    inspections.Add(await WhatsAppBackupInspector.InspectAsync(file.SourcePath, ct));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    errors++;
                }
            }
            savedFolder = path;
            openFolder.IsEnabled = true;
            main.Status = $"{inspections.Count} backups inspected, {errors} couldn't be read. They're intact files, still locked by WhatsApp's key.";
        }, false);
    }

    private async Task ExportAsync()
    {
        // scan stays null until a scan completes, so the report always describes a finished scan.
        if (scan == null)
        {
            main.Status = "Find WhatsApp backups first.";
            return;
        }
        await main.SaveReportAsync("Save WhatsApp backup scan report (includes device and file identifiers)", "reclaim-whatsapp-scan.json",
            new ReportHeader<string, WhatsAppBackupScan, string>("QuavoVex", scan, "Recognized filenames in standard shared backup folders and permission checks at standard personal WhatsApp key paths. No key acquired, no messages read."));
    }

    /// <summary>
    /// Replaces the whole margin instead of adding to it, and returns the same control so it can be
    /// used inline.
    /// </summary>
    private static Control Pad(Control c, double top)
    {
        c.Margin = new Thickness(0, top, 0, 0);
        return c;
    }

    /// <summary>
    /// Sets the attached Dock property on the control, which takes effect only while the control is
    /// a child of a DockPanel.
    /// </summary>
    private static Control DockR(Control c)
    {
        DockPanel.SetDock(c, Dock.Right);
        return c;
    }
}
