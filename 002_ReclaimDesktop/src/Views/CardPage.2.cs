using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Reclaim.Core;

namespace Reclaim.Desktop.Views;

/// <summary>Scans a memory card (or a card-image file) and restores its photos and videos.</summary>
internal sealed class CardPage : UserControl
{
    private readonly MainWindow main;
    private readonly ComboBox driveBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly CheckBox showAll = new() { Content = "Show all drives (some card readers appear as a fixed drive)" };
    private readonly TextBlock headline = Ui.H2("No card scanned yet");
    private readonly TextBlock summary = Ui.Muted("Choose the memory card above, then Scan card for photos & videos.", 14);
    private readonly ProgressBar space = new() { Height = 10, Minimum = 0, Maximum = 100,
        Foreground = Ui.Brush("#087E78"), IsVisible = false };
    private readonly TextBlock spaceLabel = new() { Classes = { "label" } };
    private List<CardDrive> drives = [];
    /// <summary>
    /// Holds the last preview's found count; -1 means no pending license offer.
    /// </summary>
    private int previewFound = -1;

    public CardPage(MainWindow main)
    {
        this.main = main;
        showAll.IsChecked = main.Settings.ShowAllCardDrives;
        // The tick is saved to settings right away and the list is rebuilt, so the new filter
        // applies at once.
        showAll.IsCheckedChanged += (_, _) =>
        {
            main.Settings.ShowAllCardDrives = showAll.IsChecked == true;
            main.Settings.Save();
            RefreshDrives();
        };

        var scan = Ui.Primary("Scan card for photos & videos");
        scan.Click += async (_, _) => await ScanDriveAsync();
        var refresh = Ui.Ghost("Refresh");
        refresh.Click += (_, _) => RefreshDrives();
        var scanImage = Ui.Ghost("Scan a card image file instead…");
        scanImage.Click += async (_, _) => await ScanImageAsync();

        driveBox.ItemTemplate = new FuncDataTemplate<CardDrive>((d, _) =>
            new TextBlock { Text = d?.Display ?? "" });

        var head = Ui.Card(Ui.Stack(
            new DockPanel
            {
                Children =
                {
                    Put(scan, Dock.Right),
                    Ui.Stack(Ui.H2("Choose the memory card."),
                        Ui.Muted("Take the microSD card out of the phone and put it in a card reader on this PC. Reclaim reads the whole card, including space where deleted files used to be."))
                }
            },
            Pad(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { driveBox, Put(refresh, 1, 8) }
            }, 14),
            Pad(space, 6),
            spaceLabel,
            Pad(new DockPanel { Children = { Put(scanImage, Dock.Right), showAll } }, 12),
            Ui.Note("• Stop using the card. New photos or files can overwrite the deleted ones.\n" +
                    "• If your system asks to format the card, choose Cancel.\n" +
                    "• Recovered files are saved to a folder on this computer, never onto the card.")));

        var card = Ui.Card(Ui.Stack(headline, Pad(summary, 8)));
        var limits = Ui.Card(Ui.Stack(Ui.H2("What this can and can't find"),
            Pad(Ui.Muted("Finds JPEG, PNG, GIF, WebP, HEIC and AVIF photos and MP4, MOV, 3GP and AVI videos, " +
                "whether deleted or not. Names, folders and dates can't be recovered, so files are named by where they " +
                "were found. A photo cut off by other data goes in the Partial folder; a video with no index is skipped."), 8),
            Pad(Ui.Muted("A card set up as internal phone storage is encrypted and can't be read on a computer. " +
                "A phone's built-in storage can't be scanned this way either."), 8)), 0);
        Content = new ScrollViewer { Content = Ui.Stack(head, card, limits) };

        driveBox.SelectionChanged += (_, _) => UpdateSpace();
        RefreshDrives();
    }

    private void RefreshDrives()
    {
        // A drive listing that fails with an I/O or access error shows an empty list instead of
        // crashing the page.
        try { drives = [.. CardRecoveryService.ListDrives(showAll.IsChecked == true)]; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { drives = []; }
        driveBox.ItemsSource = drives;
        // Picks the first drive, or null when none, which hides the space bar through UpdateSpace.
        driveBox.SelectedItem = drives.FirstOrDefault();
        if (drives.Count == 0)
        {
            summary.Text = "No removable drive found. Insert the card in a reader, then Refresh. " +
                           "Some built-in readers appear as fixed drives — tick Show all drives.";
        }
        UpdateSpace();
    }

    private void UpdateSpace()
    {
        // A drive with unknown or zero size hides the bar, so no used percentage is shown for it.
        if (driveBox.SelectedItem is CardDrive drive && drive.Size > 0)
        {
            space.IsVisible = true;
            space.Value = drive.UsedPercent;
            spaceLabel.Text = drive.SpaceLabel;
        }
        else
        {
            space.IsVisible = false;
            spaceLabel.Text = "";
        }
    }

    private async Task ScanDriveAsync()
    {
        // Ignores clicks while another task is running on the main window.
        if (!main.IsIdle) return;
        if (driveBox.SelectedItem is not CardDrive drive)
        {
            main.Status = "Choose the memory card first.";
            return;
        }
        string? destination = null;
        // Licensed users choose the output folder before scanning; cancelling that picker cancels
        // the scan.
        if (main.IsLicensed)
        {
            destination = await PickFolderAsync("Choose where to save recovered photos and videos — on this computer");
            if (destination is null) return;
        }
        // A drive with an empty label is shown as "memory card" in the headline and the task
        // record.
        await ScanAsync(() => CardRecoveryService.OpenDrive(drive), drive.Label.Length == 0 ? "memory card" : drive.Label, destination);
        await OfferLicenseAsync();
    }

    private async Task ScanImageAsync()
    {
        if (!main.IsIdle) return;
        var files = await main.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a memory card image",
            AllowMultiple = false
        });
        // A picked file without a local path cannot be opened as an image, so the picker result is
        // ignored.
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
        string? destination = null;
        if (main.IsLicensed)
        {
            destination = await PickFolderAsync("Choose where to save recovered photos and videos");
            if (destination is null) return;
        }
        await ScanAsync(() => CardRecoveryService.OpenImage(path), Path.GetFileName(path), destination);
        await OfferLicenseAsync();
    }

    private async Task ScanAsync(Func<ICardSource> open, string name, string? destination)
    {
        await main.RunAsync(async ct =>
        {
            headline.Text = "Scanning " + name + "…";
            summary.Text = "Reading the whole card for photos and videos. Nothing is written to the card.";
            ICardSource source;
            // Only a permission failure is turned into an on-page message; any other exception
            // from opening goes on to RunAsync.
            try { source = open(); }
            catch (UnauthorizedAccessException ex)
            {
                headline.Text = "Permission needed";
                summary.Text = ex.Message;
                return;
            }
            // The source is disposed even when the scan throws or is cancelled, so the drive or
            // image file is released.
            using (source)
            {
                // A null destination means the user is not licensed, so the scan only counts files
                // and saves nothing.
                bool preview = destination is null;
                var progress = new Progress<CardProgress>(p =>
                {
                    // Total can be zero for an empty or unsized source; the guard avoids dividing
                    // by it, and the status text still updates.
                    if (p.Total > 0) main.ReportProgress(p.Scanned * 100.0 / p.Total);
                    main.Status = $"Scanning… {FileTypes.FormatSize(p.Scanned)} of {FileTypes.FormatSize(p.Total)} · {p.Recovered:N0} found";
                });
                var report = await CardRecoveryService.RecoverAsync(source, destination, progress, ct);
                // Only a preview result is kept, so OfferLicenseAsync has a count to show once
                // RunAsync has returned.
                if (preview) previewFound = report.Recovered;
                headline.Text = report.Recovered == 0
                    ? report.Cancelled ? "Scan stopped — nothing found yet" : "No photos or videos found"
                    : preview ? $"About {report.Recovered:N0} photos and videos can be recovered"
                              : $"{report.Recovered:N0} files recovered";
                // The overwritten-or-encrypted explanation is given only when a full read found
                // nothing; a stopped scan falls through to the counts.
                summary.Text = report.Recovered == 0 && !report.Cancelled
                    ? "The card was read completely. If it was internal phone storage it is encrypted; otherwise the deleted files were most likely overwritten."
                    : $"{report.Photos:N0} photos · {report.Videos:N0} videos · {report.SmallImages:N0} small images · {report.Partial:N0} partial."
                      + (preview ? " Nothing was saved yet — activate to save them to your computer." : " Saved to " + report.Folder + ".");
                main.Status = preview
                    ? $"Free preview finished. About {report.Recovered:N0} files can be recovered."
                    : $"Card scan finished. {report.Recovered:N0} files saved.";
                // A preview records no folder because nothing was written.
                main.RecordTask(preview ? "Memory card preview" : "Memory card scan", name,
                    $"{report.Recovered:N0} files ({report.Photos:N0} photos, {report.Videos:N0} videos).", preview ? null : report.Folder);
            }
        }, releasesAccess: true);
    }

    private async Task OfferLicenseAsync()
    {
        // The count is reset on every path, so a later licensed scan or failed scan never reopens
        // the offer with a stale number.
        if (previewFound <= 0 || main.IsLicensed) { previewFound = -1; return; }
        int found = previewFound;
        previewFound = -1;
        if (await main.ShowLicenseAsync($"The free scan found about {found:N0} photos and videos on this card. Activate to save them."))
            main.Status = "Activated. Choose Scan card again to save the photos and videos.";
    }

    private async Task<string?> PickFolderAsync(string title)
    {
        var dialog = await main.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        // Returns null when the picker is cancelled or the folder has no local path; callers then
        // abort.
        return dialog.Count > 0 ? dialog[0].TryGetLocalPath() : null;
    }

    private static Control Put(Control c, Dock dock) { DockPanel.SetDock(c, dock); return c; }
    private static Control Put(Control c, int col, double left = 0) { Grid.SetColumn(c, col); c.Margin = new Thickness(left, 0, 0, 0); return c; }
    private static Control Pad(Control c, double top) { c.Margin = new Thickness(0, top, 0, 0); return c; }
}
