/*
 * Builds a page with three cards: one checks a connected iPhone and shows its storage, one copies
 * the phone's photos and videos, and one exports data from an iPhone backup folder on disk. The
 * constructor wires each button to an async handler, starts listing devices without awaiting, and
 * scans for backups synchronously. Device work goes through a single IPhoneService, while backup
 * work uses IPhoneBackupReader's static calls and a reader opened for each export. Long operations
 * run inside main.RunAsync, which hands them a cancellation token, and status, progress and task
 * records all flow back through main.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Reclaim.Core;
using System.Collections.ObjectModel;

namespace Reclaim.Desktop.Views;

/// <summary>
/// Recovery from an iPhone: check it, copy its photos and videos off, or read
/// an iPhone backup that already sits on this computer. iPhones are pages of their own
/// because Google's adb can't reach them; this offers what they really support.
///
/// Nothing here writes to an iPhone, and a backup is only ever read.
/// </summary>
internal sealed class IPhonePage : UserControl
{
    /// <summary>
    /// The hosting window. Status text, progress, licence checks, folder picking and task records
    /// all go through it.
    /// </summary>
    private readonly MainWindow main;
    /// <summary>
    /// One instance serves listing, the storage check, mounting and unmounting. Its ToolsAvailable
    /// is read once in the constructor to pick the setup note.
    /// </summary>
    private readonly IPhoneService service = new();
    private readonly ComboBox deviceBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Bound to deviceBox. ListAsync clears and refills it, so every refresh resets the selection.
    /// </summary>
    private readonly ObservableCollection<IPhoneDevice> devices = [];
    /// <summary>
    /// Maximum is 100, so a storage check can assign UsedPercent straight to Value. The bar stays
    /// hidden until such a check returns data.
    /// </summary>
    private readonly ProgressBar bar = new() { Height = 10, Maximum = 100, Foreground = Ui.Brush("#087E78"), IsVisible = false };
    private readonly TextBlock label = new() { Classes = { "label" } };
    private readonly TextBlock headline = Ui.H2("No iPhone checked yet");

    private readonly ComboBox backupBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Bound to backupBox. FindBackups fills it, and a folder picked by hand is inserted at index
    /// 0, ahead of the found backups.
    /// </summary>
    private readonly ObservableCollection<IPhoneBackupInfo> backups = [];
    private readonly TextBlock backupLabel = Ui.Muted("Looking for iPhone backups on this computer…", 14);
    /// <summary>
    /// These four boxes are read once, when an export starts, so ticking them mid-export has no
    /// effect on it.
    /// </summary>
    private readonly CheckBox bPhotos = new() { Content = "Photos and videos", IsChecked = true };
    private readonly CheckBox bTexts = new() { Content = "Texts (with a printable PDF)", IsChecked = true };
    private readonly CheckBox bContacts = new() { Content = "Contacts", IsChecked = true };
    private readonly CheckBox bCalls = new() { Content = "Call history", IsChecked = true };

    public IPhonePage(MainWindow main)
    {
        this.main = main;

        deviceBox.ItemsSource = devices;
        // The null check renders a null item as an empty line instead of failing.
        deviceBox.ItemTemplate = new FuncDataTemplate<IPhoneDevice>((d, _) => new TextBlock { Text = d?.Label ?? "" }, false);

        var check = Ui.Primary("Check iPhone");
        check.Click += async (_, _) => await CheckAsync();
        var refresh = Ui.Ghost("Refresh");
        refresh.Click += async (_, _) => await ListAsync();
        var copyPhotos = Ui.Primary("Copy photos & videos to computer");
        copyPhotos.Click += async (_, _) => await CopyPhotosAsync();

        backupBox.ItemsSource = backups;
        backupBox.ItemTemplate = new FuncDataTemplate<IPhoneBackupInfo>((b, _) => new TextBlock { Text = b?.Label ?? "" }, false);

        var useBackup = Ui.Ghost("Choose backup folder…");
        useBackup.Click += async (_, _) =>
        {
            var folder = await main.PickFolderAsync("Choose an iPhone backup folder (it holds Manifest.db)");
            if (folder is null)
            {
                return;
            }
            // Describe returns null for a folder it does not treat as a backup. In that case
            // nothing is added and the status says which folder to choose.
            var chosen = IPhoneBackupReader.Describe(folder);
            if (chosen is null)
            {
                main.Status = "That folder isn't an iPhone backup. Choose the folder that holds Manifest.db.";
                return;
            }
            // Inserting at the top and selecting index 0 makes the picked backup current right
            // away. Setting the selection also refreshes the label through SelectionChanged.
            backups.Insert(0, chosen);
            backupBox.SelectedIndex = 0;
            ShowBackupLabel();
        };
        var export = Ui.Primary("Save to this computer");
        export.Click += async (_, _) => await ExportBackupAsync();
        // This fires on programmatic changes too, such as those from FindBackups and the folder
        // pick, so the label always follows the selection.
        backupBox.SelectionChanged += (_, _) => ShowBackupLabel();

        // The note is chosen once, here. Installing the tools later does not change it while this
        // page exists.
        var routeNote = service.ToolsAvailable
            ? Ui.Note("Connect the iPhone with a cable and tap Trust on the phone if asked.",
                "#EDF3EF")
            : Ui.Note("iPhone support needs Apple's device connection. On Windows, install the Apple Devices app (or iTunes); on a Mac, install libimobiledevice (brew install libimobiledevice ifuse). Then reconnect the iPhone and tap Trust.",
                "#FFF6E5");

        var page = new ScrollViewer { Content = Ui.Stack(
            Ui.Card(new DockPanel
            {
                Children =
                {
                    DockR(check),
                    Ui.Stack(headline,
                        Pad(new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { deviceBox, Col(refresh, 1, 8) } }, 14),
                        bar.WithMarginTop(12), label.WithMarginTop(6)),
                },
            }, 16),
            Ui.Card(Ui.Stack(
                Ui.H2("Copy photos and videos"),
                Pad(Ui.Muted(
                    "Reclaim opens the iPhone's camera roll and copies your photos and videos to a folder on this computer, checking each copy. Deleting iPhone photos uses Apple's photo app; deleting texts on an iPhone isn't possible from a computer.", 14), 8),
                Pad(copyPhotos, 14)), 16),

            // Reading a backup that's already on the computer. Nothing is
            // written to the backup, and none of it needs the phone connected.
            Ui.Card(Ui.Stack(
                new DockPanel
                {
                    Children =
                    {
                        DockR(export),
                        Ui.Stack(Ui.H2("Read an iPhone backup on this computer"),
                            Pad(Ui.Muted(
                                "If Finder, iTunes or the Apple Devices app ever backed up the iPhone to this computer, Reclaim can pull photos, texts, contacts and call history out of that backup. The iPhone doesn't need to be here, so this works when it's broken, lost or sold.", 14), 6)),
                    },
                },
                Pad(new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { backupBox, Col(useBackup, 1, 8) } }, 14),
                Pad(backupLabel, 6),
                Pad(Ui.Row(18, bPhotos, bTexts, bContacts, bCalls), 10),
                Pad(Ui.Note("Encrypted backups can't be read yet. In Finder or iTunes, untick \"Encrypt local backup\", back up again, then open the new backup here. The backup itself is only read, never changed.",
                    "#FFF6E5"), 12)), 16),

            Ui.Card(routeNote, 0)) };
        Content = page;
        // The device listing is started but not awaited, so the page appears while devices are
        // still being found. ListAsync sets the headline when it finishes, and catches IOException
        // itself so that case never goes unobserved.
        _ = ListAsync();
        // Runs synchronously during construction, so the backup list is filled before the page is
        // first shown.
        FindBackups();
    }

    // Backups Apple's software already wrote to this computer. A custom folder
    // joins the list too, so an odd location still works.
    private void FindBackups()
    {
        // Clearing also drops any folder added through the picker, since a rescan replaces the
        // whole list.
        backups.Clear();
        var found = IPhoneBackupReader.FindBackups();
        foreach (var backup in found)
        {
            backups.Add(backup);
        }
        // Selects the first backup, or -1 when there are none, so ShowBackupLabel shows the "none
        // found" text.
        backupBox.SelectedIndex = backups.Count > 0 ? 0 : -1;
        ShowBackupLabel();
    }

    private void ShowBackupLabel()
    {
        // With no selection, the hint appears only when the list is empty. If backups exist but
        // none is selected, the label is left blank.
        if (backupBox.SelectedItem is not IPhoneBackupInfo backup)
        {
            backupLabel.Text = backups.Count == 0
                ? "No iPhone backups found in the usual places. If you have one somewhere else, choose its folder."
                : "";
            return;
        }
        // Example: DeviceName "iPhone", IosVersion "X" and folder F give "iPhone, iOS X · F". An
        // empty IosVersion drops the ", iOS" part.
        backupLabel.Text = backup.Encrypted
            ? "This backup is encrypted, so it can't be read yet."
            : $"{backup.DeviceName}{(backup.IosVersion.Length > 0 ? ", iOS " + backup.IosVersion : "")} · {backup.Folder}";
    }

    /// <summary>Reads the chosen backup and writes what it holds to a chosen folder.</summary>
    private async Task ExportBackupAsync()
    {
        // The guards run in order: selection, encryption, licence, then the folder picker. A user
        // is never asked for a destination for a backup that cannot be read.
        if (backupBox.SelectedItem is not IPhoneBackupInfo info)
        {
            main.Status = "Choose a backup first.";
            return;
        }
        if (info.Encrypted)
        {
            main.Status = "This backup is encrypted, so it can't be read yet.";
            return;
        }
        if (!await main.RequireLicenseAsync("Saving from an iPhone backup"))
        {
            return;
        }

        var dest = await main.PickFolderAsync("Choose where to save");
        if (dest is null)
        {
            return;
        }

        // The checkbox states are captured here, before the work leaves the UI thread.
        bool photos = bPhotos.IsChecked == true;
        bool texts = bTexts.IsChecked == true;
        bool contacts = bContacts.IsChecked == true;
        bool calls = bCalls.IsChecked == true;

        await main.RunAsync(async ct =>
        {
            // The reader lives only for this run and is disposed when the lambda ends, whether it
            // finishes, fails or is cancelled.
            using var reader = IPhoneBackupReader.Open(info.Folder);
            var progress = new Progress<ExportProgress>(p =>
            {
                // The bar moves only when Total is above 1. For example, 50 of 200 gives 25, while
                // a single-item step just shows its name.
                if (p.Total > 1)
                {
                    main.ReportProgress(p.Completed * 100.0 / p.Total);
                }
                main.Status = "Saving · " + p.Name + (p.Total > 1 ? $" ({p.Completed:N0} of {p.Total:N0})" : "");
            });

            // Task.Run moves the export off the calling thread. The token goes to both Task.Run
            // and the export, so a cancel stops a queued or running export.
            var r = await Task.Run(() => reader.ExportAsync(
                dest, photos, texts, contacts, calls, pdf: true,
                ffmpeg: main.Ffmpeg, progress: progress, ct), ct);

            var summary = $"{r.Photos:N0} photos and videos, {r.Conversations:N0} conversations ({r.Messages:N0} messages), {r.Contacts:N0} contacts, {r.Calls:N0} calls.";
            // Only the first warning is added to the status line.
            main.Status = "Saved " + summary + (r.Warnings.Count > 0 ? " " + r.Warnings[0] : "");
            main.RecordTask("Saved from an iPhone backup", info.DeviceName, summary, r.Folder);
            MainWindow.OpenFolder(r.Folder);
        }, showProgress: true);
    }

    private async Task ListAsync()
    {
        try
        {
            // Called without a token, so a listing cannot be cancelled.
            var found = await service.ListDevicesAsync();
            devices.Clear();
            foreach (var d in found)
            {
                devices.Add(d);
            }
            // Prefers the first paired device, then any device. With an empty list the selection
            // becomes null.
            deviceBox.SelectedItem = devices.FirstOrDefault(d => d.Paired) ?? devices.FirstOrDefault();
            // The headline changes in the empty case, and when a device is back after a failed
            // listing, whose headline and error label are reset. Otherwise it keeps whatever text
            // it had before.
            if (devices.Count == 0)
            {
                headline.Text = "No iPhone found";
            }
            else if (headline.Text is "No iPhone found" or "iPhone support not set up")
            {
                headline.Text = "No iPhone checked yet";
                label.Text = "";
            }
        }
        catch (IOException ex)
        {
            // An IOException from the service is shown as missing setup, with its message in the
            // label. Other exceptions are not caught here.
            headline.Text = "iPhone support not set up";
            label.Text = ex.Message;
        }
    }

    private async Task CheckAsync()
    {
        await main.RunAsync(async ct =>
        {
            headline.Text = "Checking the iPhone…";
            // Relisting first makes the check use what is connected now. It also resets the
            // selection to the default, replacing any manual choice in the box.
            await ListAsync();
            if (deviceBox.SelectedItem is not IPhoneDevice device)
            {
                main.Status = "Connect an iPhone and tap Trust.";
                return;
            }

            // A null result still counts as a successful check. The headline just says the device
            // is connected, and the bar keeps its previous state.
            IPhoneStorage? storage = await service.GetStorageAsync(device.Udid, ct);
            if (storage is not null)
            {
                bar.IsVisible = true;
                bar.Value = storage.UsedPercent;
                label.Text = $"{storage.Label} · photos {FileTypes.FormatSize(storage.Photos)}, videos {FileTypes.FormatSize(storage.Videos)}";
            }
            headline.Text = storage is null ? $"{device.Name} connected" : $"{device.Name}: {FileTypes.FormatSize(storage.Free)} free";
            main.Status = "iPhone checked.";
            main.RecordTask("Checked iPhone", device.Name, storage?.Label ?? "connected");
        });
    }

    private async Task CopyPhotosAsync()
    {
        if (deviceBox.SelectedItem is not IPhoneDevice device)
        {
            main.Status = "Check the iPhone first.";
            return;
        }
        // The licence check receives the iPhone wrapped in an AndroidDevice built from its Udid
        // and Name.
        if (!await main.RequireLicenseAsync("Copying iPhone photos", new AndroidDevice(device.Udid, "device", device.Name)))
        {
            return;
        }

        // The destination first, so nothing is mounted and a cancel costs nothing.
        var folders = await main.StorageProvider.OpenFolderPickerAsync(new()
        {
            Title = "Choose where to save photos and videos",
            AllowMultiple = false,
        });
        // A pick with no local path is treated the same as a cancel.
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } dest)
        {
            return;
        }

        await main.RunAsync(async ct =>
        {
            main.Status = "Opening the iPhone's photos…";
            // Once this succeeds, the finally block unmounts the media on every exit path: the
            // early return when nothing is found, a failure, or a cancel.
            string mount = await service.MountMediaAsync(device.Udid, ct);
            try
            {
                var scan = await FolderScanner.ScanAsync(mount,
                    new Progress<ScanProgress>(p => main.Status = $"Finding photos… {p.Count:N0} found"), ct);
                // Keeps only Photo and Video kinds from the scan.
                RecoverableFile[] photos = [.. scan.Files.Where(f => f.Kind is FileKind.Photo or FileKind.Video)];
                if (photos.Length == 0)
                {
                    main.Status = "No photos or videos found on the iPhone.";
                    return;
                }

                var source = new RecoverySource(SourceKind.Folder, mount, device.Name);
                var progress = new Progress<ExportProgress>(p =>
                {
                    // Example: 30 of 120 gives 25 on the progress bar.
                    main.ReportProgress(p.Completed * 100.0 / p.Total);
                    main.Status = $"Copying {p.Completed:N0} of {p.Total:N0} · {p.Name}";
                });

                // The mounted media is exported like any folder source, through the same
                // RecoveryService used for other devices.
                ExportReport r = await new RecoveryService(main.Adb).ExportAsync(source, photos, dest, progress, ct);
                main.Status = $"Finished. {r.Saved:N0} photos and videos copied from {device.Name}.";
                main.RecordTask("Copied iPhone photos", device.Name, $"{r.Saved:N0} copied, {r.Failed:N0} failed.", r.Folder);
            }
            finally
            {
                // CancellationToken.None keeps a user's cancel from also stopping the unmount.
                await service.UnmountAsync(mount, CancellationToken.None);
            }
        }, showProgress: true);
    }

    /// <summary>
    /// Places a control in a grid column and sets an optional left gap. For example, Col(refresh,
    /// 1, 8) puts the button in column 1, 8 units from the box.
    /// </summary>
    private static Control Col(Control c, int col, double left = 0)
    {
        Grid.SetColumn(c, col);
        if (left > 0)
        {
            c.Margin = new(left, 0, 0, 0);
        }
        return c;
    }

    /// <summary>
    /// Replaces the whole margin with a top-only one, so any margin set earlier on the control is
    /// lost.
    /// </summary>
    private static Control Pad(Control c, double top) { c.Margin = new(0, top, 0, 0); return c; }
    private static Control DockR(Control c) { DockPanel.SetDock(c, Dock.Right); return c; }
}
