/*
 * Lets the user pick a removable drive or a card image file, scans it through CardRecoveryService
 * and shows the result on the page. Every scan runs inside main.RunAsync, and starts only when
 * main.IsIdle is true. A licensed user must first choose a destination folder. An unlicensed user
 * gets a preview scan with a null destination, and its count waits in previewFound until
 * OfferLicenseAsync uses it right after the scan to offer activation. The drive list, its
 * selection and the used-space bar are rebuilt together by RefreshDrives and UpdateSpace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Reclaim.Core;

namespace Reclaim.Desktop.Views
{
    /// <summary>
    /// Recovers photos and videos from a micro-SD card that is in a card reader, or from a card
    /// image file.
    /// </summary>
    internal sealed class CardPage : UserControl
    {
        private readonly MainWindow main;
        private readonly ComboBox driveBox;
        private readonly CheckBox showAll;
        private readonly TextBlock headline, summary;
        private readonly ProgressBar space;
        private readonly TextBlock spaceLabel;
        private List<CardDrive> drives = new();
        /// <summary>
        /// Count from the last preview scan, where -1 means no activation offer is pending. Only a
        /// preview scan sets it, and OfferLicenseAsync always puts it back to -1.
        /// </summary>
        private int previewFound = -1;

        public CardPage(MainWindow main)
        {
            this.main = main;

            driveBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            driveBox.ItemTemplate = new FuncDataTemplate<CardDrive>((d, _) =>
                new TextBlock { Text = d?.Display ?? "" });

            showAll = new CheckBox
            {
                Content = "Show all drives (some card readers appear as a fixed drive)",
                IsChecked = main.Settings.ShowAllCardDrives
            };
            // The choice is saved before the drives are listed again, so the list changes at once
            // and the checkbox starts from the saved value the next time this page is built.
            showAll.IsCheckedChanged += (_, _) =>
            {
                main.Settings.ShowAllCardDrives = showAll.IsChecked == true;
                main.Settings.Save();
                RefreshDrives();
            };

            var scan = Ui.Primary("Scan card or drive");
            scan.Click += async (_, _) => await ScanDriveAsync();
            var refresh = Ui.Ghost("Refresh");
            refresh.Click += (_, _) => RefreshDrives();
            var image = Ui.Ghost("Scan a card image file instead…");
            image.Click += async (_, _) => await ScanImageAsync();

            headline = Ui.H2("No card scanned yet");
            summary = Ui.Muted("Choose the card or drive above, then Scan card or drive.");

            space = new ProgressBar
            {
                Height = 10, Minimum = 0, Maximum = 100,
                Foreground = Ui.Brush("#087E78"), IsVisible = false
            };
            spaceLabel = new TextBlock { Classes = { "label" } };

            Content = new ScrollViewer
            {
                Content = Ui.Stack(new Control[]
                {
                    Ui.Card(Ui.Stack(new Control[]
                    {
                        new DockPanel
                        {
                            Children =
                            {
                                Put(scan, Dock.Right),
                                Ui.Stack(new Control[]
                                {
                                    Ui.H2("Choose the memory card or flash drive."),
                                    Ui.Muted("Put the microSD card (from a phone, camera, dash cam or drone) in a card reader, or plug in the USB " +
                                             "flash drive. Reclaim reads all of it, including space where deleted files used to be.")
                                })
                            }
                        },
                        Pad(new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { driveBox, Put(refresh, 1, 8) } }, 14),
                        Pad(space, 6),
                        spaceLabel,
                        Pad(new DockPanel { Children = { Put(image, Dock.Right), showAll } }, 12),
                        Ui.Note("• Stop using the card. New photos or files can overwrite the deleted ones.\n" +
                                "• If your system asks to format the card, choose Cancel.\n" +
                                "• Recovered files are saved to a folder on this computer, never onto the card.", "#FFF6E5")
                    })),
                    Ui.Card(Ui.Stack(new Control[] { headline, Pad(summary, 8) })),
                    Ui.Card(Ui.Stack(new Control[]
                    {
                        Ui.H2("What this can and can't find"),
                        Pad(Ui.Muted("Finds photos (JPEG, PNG, GIF, WebP, HEIC, AVIF), camera RAW files (Canon CR2 and " +
                                     "CR3, Nikon NEF, Sony ARW, DNG, Fujifilm RAF, Olympus ORF, Panasonic RW2, Pentax PEF), videos " +
                                     "(MP4, MOV, 3GP, AVI), music and recordings (MP3, M4A, WAV) and documents (PDF, Word, Excel, " +
                                     "PowerPoint), whether deleted or not. Names, folders and dates can't be recovered, so files are " +
                                     "named by where they were found. A file cut off by other data goes in the Partial folder; a " +
                                     "video with no index is skipped."), 8),
                        Pad(Ui.Muted("A card set up as internal phone storage is encrypted and can't be read on a computer. " +
                                     "A phone's built-in storage can't be scanned this way either."), 8)
                    }), 0)
                })
            };

            // Keeps the used-space bar and its label matched to whichever drive is chosen.
            driveBox.SelectionChanged += (_, _) => UpdateSpace();
            RefreshDrives();
        }

        /// <summary>
        /// Lists the drives again, passing whether Show all is ticked to ListDrives. An I/O or
        /// access error leaves an empty list instead of failing, and the first drive is then
        /// chosen, or nothing when the list is empty.
        /// </summary>
        private void RefreshDrives()
        {
            try
            {
                drives = CardRecoveryService.ListDrives(showAll.IsChecked == true).ToList();
            }
            catch (IOException)
            {
                drives = new List<CardDrive>();
            }
            catch (UnauthorizedAccessException)
            {
                drives = new List<CardDrive>();
            }

            driveBox.ItemsSource = drives;
            driveBox.SelectedItem = drives.FirstOrDefault();
            // The summary is replaced only when no drive is found; otherwise whatever it last
            // said, such as a scan result, stays.
            if (drives.Count == 0)
                summary.Text = "No removable drive found. Insert the card in a reader, then Refresh. " +
                               "Some built-in readers appear as fixed drives — tick Show all drives.";
            UpdateSpace();
        }

        private void UpdateSpace()
        {
            // The bar shows only for a chosen drive with a nonzero size. With no drive or a size
            // of 0, the bar is hidden and the label blanked, so no value from the previous drive
            // is left showing.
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
            // Returns without doing anything unless main reports it is idle.
            if (!main.IsIdle)
                return;
            if (driveBox.SelectedItem is not CardDrive drive)
            {
                main.Status = "Choose the memory card first.";
                return;
            }

            string? destination = null;
            // Only a licensed user is asked for a folder, and closing the picker ends here with
            // nothing scanned. An unlicensed user keeps a null destination, which ScanAsync treats
            // as a preview.
            if (main.IsLicensed)
            {
                destination = await PickFolderAsync("Choose where to save recovered photos and videos — on this computer");
                if (destination == null)
                    return;
            }

            // The drive is opened by the lambda inside ScanAsync, not here, so an access error is
            // shown on the page. An empty label falls back to "memory card" for the headline and
            // the task record.
            await ScanAsync(() => CardRecoveryService.OpenDrive(drive),
                drive.Label.Length == 0 ? "memory card" : drive.Label, destination);
            // Runs after every drive scan, but it only offers activation when a preview has just
            // found files.
            await OfferLicenseAsync();
        }

        private async Task ScanImageAsync()
        {
            if (!main.IsIdle)
                return;

            var picked = await main.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose a memory card image",
                AllowMultiple = false
            });
            // Stops when the picker is closed or the chosen file has no local path, since the
            // image is opened by path.
            if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } path)
                return;

            string? destination = null;
            if (main.IsLicensed)
            {
                destination = await PickFolderAsync("Choose where to save recovered photos and videos");
                if (destination == null)
                    return;
            }

            await ScanAsync(() => CardRecoveryService.OpenImage(path), Path.GetFileName(path), destination);
            await OfferLicenseAsync();
        }

        /// <summary>
        /// Runs one scan under main.RunAsync, which supplies the cancellation token. open is called
        /// inside, so an UnauthorizedAccessException becomes a "Permission needed" message; no
        /// other exception is caught here. The source is disposed when its using block ends, even
        /// when the scan throws or is cancelled, so the drive or image file is released.
        /// </summary>
        private async Task ScanAsync(Func<ICardSource> open, string name, string? destination)
        {
            await main.RunAsync(async ct =>
            {
                headline.Text = "Scanning " + name + "…";
                summary.Text = "Reading the whole card for photos, videos, music and documents. Nothing is written to it.";

                ICardSource source;
                try
                {
                    source = open();
                }
                catch (UnauthorizedAccessException e)
                {
                    headline.Text = "Permission needed";
                    summary.Text = e.Message;
                    return;
                }

                using (source)
                {
                    // A null destination means nothing is saved and only the counts are shown.
                    var preview = destination == null;

                    var progress = new Progress<CardProgress>(p =>
                    {
                        // The percentage is reported only when the total is known, which also
                        // avoids dividing by zero. For example, 512 MB scanned of 2 GB reports 25.
                        if (p.Total > 0)
                            main.ReportProgress(p.Scanned * 100.0 / p.Total);
                        main.Status = $"Scanning… {FileTypes.FormatSize(p.Scanned)} of {FileTypes.FormatSize(p.Total)} · {p.Recovered:N0} found";
                    });
                    var report = await CardRecoveryService.RecoverAsync(source, destination, progress, ct);

                    // Only a preview leaves a count for OfferLicenseAsync.
                    if (preview)
                        previewFound = report.Recovered;

                    // With nothing recovered, the headline tells a stopped scan apart from a
                    // complete one. Otherwise it says "About" for a preview, because those files
                    // were counted but not saved.
                    headline.Text = report.Recovered == 0
                        ? (report.Cancelled ? "Scan stopped — nothing found yet" : "No files found")
                        : preview
                            ? $"About {report.Recovered:N0} files can be recovered"
                            : $"{report.Recovered:N0} files recovered";

                    // The reason nothing was found is given only after a complete read. A stopped
                    // scan shows the per-type breakdown, even when every count is 0.
                    summary.Text =
                        report.Recovered == 0 && !report.Cancelled
                            ? "The card was read completely. If it was internal phone storage it is encrypted; otherwise the deleted files were most likely overwritten."
                            : $"{report.Photos:N0} photos · {report.RawPhotos:N0} RAW · {report.Videos:N0} videos · {report.Audio:N0} audio · {report.Documents:N0} documents · {report.SmallImages:N0} small images · {report.Partial:N0} partial." +
                              (preview ? " Nothing was saved yet — activate to save them to your computer." : " Saved to " + report.Folder + ".");

                    main.Status = preview
                        ? $"Free preview finished. About {report.Recovered:N0} files can be recovered."
                        : $"Card scan finished. {report.Recovered:N0} files saved.";
                    // A preview records no folder, since nothing was written.
                    main.RecordTask(preview ? "Memory card preview" : "Memory card scan", name,
                        $"{report.Recovered:N0} files ({report.Photos:N0} photos, {report.Videos:N0} videos).",
                        preview ? null : report.Folder);
                }
            }, showProgress: true);
        }

        /// <summary>
        /// Offers activation once for each preview that found at least one file. The count is
        /// copied and previewFound is reset before the dialog is awaited, so the same result is
        /// never offered twice. For a licensed user, or a count of 0 or -1, the method only clears
        /// previewFound. After activation the user must scan again to save, because the preview
        /// wrote nothing.
        /// </summary>
        private async Task OfferLicenseAsync()
        {
            if (previewFound <= 0 || main.IsLicensed)
            {
                previewFound = -1;
                return;
            }

            var count = previewFound;
            previewFound = -1;
            if (await main.ShowLicenseAsync($"The free scan found about {count:N0} files on this card. Activate to save them."))
                main.Status = "Activated. Choose Scan card or drive again to save the files.";
        }

        private async Task<string?> PickFolderAsync(string title)
        {
            var folders = await main.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = title,
                AllowMultiple = false
            });
            // Returns null both when the picker is closed and when the folder has no local path,
            // and both callers treat either case as cancelled.
            return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        }

        /// <summary>
        /// These helpers replace the whole Margin of the control they are given and return that
        /// control, so they can be used inline while the layout is built.
        /// </summary>
        private static Control Put(Control c, Dock dock) { DockPanel.SetDock(c, dock); return c; }
        private static Control Put(Control c, int col, double left = 0) { Grid.SetColumn(c, col); c.Margin = new Thickness(left, 0, 0, 0); return c; }
        private static Control Pad(Control c, double top) { c.Margin = new Thickness(0, top, 0, 0); return c; }
    }
}
