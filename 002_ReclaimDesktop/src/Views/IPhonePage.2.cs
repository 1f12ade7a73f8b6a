using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Reclaim.Core;

namespace Reclaim.Desktop.Views;

/// <summary>
/// Page for iPhones, which Google's adb can't reach, with what they really support.
/// </summary>
internal sealed class IPhonePage : UserControl
{
    private readonly MainWindow main;
    private readonly IPhoneService service = new();
    private readonly ComboBox deviceBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly System.Collections.ObjectModel.ObservableCollection<IPhoneDevice> devices = [];
    private readonly ProgressBar bar = new() { Height = 10, Maximum = 100, Foreground = Ui.Brush("#087E78"), IsVisible = false };
    private readonly TextBlock label = new() { Classes = { "label" } };
    private readonly TextBlock headline = Ui.H2("No iPhone checked yet");

    public IPhonePage(MainWindow main)
    {
        this.main = main;
        deviceBox.ItemsSource = devices;
        deviceBox.ItemTemplate = new FuncDataTemplate<IPhoneDevice>((d, _) => new TextBlock { Text = d?.Label ?? "" });
        var check = Ui.Primary("Check iPhone");
        check.Click += async (_, _) => await CheckAsync();
        var refresh = Ui.Ghost("Refresh");
        refresh.Click += async (_, _) => await ListAsync();
        var copy = Ui.Primary("Copy photos & videos to computer");
        copy.Click += async (_, _) => await CopyPhotosAsync();

        var body = Ui.Stack(
            Ui.Card(new DockPanel
            {
                Children =
                {
                    DockR(check),
                    Ui.Stack(headline, Pad(new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children = { deviceBox, Col(refresh, 1, 8) } }, 14), bar.WithMarginTop(12), label.WithMarginTop(6)),
                },
            }, 16),
            Ui.Card(Ui.Stack(Ui.H2("Copy photos and videos"),
                Pad(Ui.Muted("Reclaim opens the iPhone's camera roll and copies your photos and videos to a folder on this computer, checking each copy. "
                       + "Deleting iPhone photos uses Apple's photo app; deleting texts on an iPhone isn't possible from a computer.", 14), 8),
                Pad(copy, 14)), 16),
            Ui.Card(Ui.Note(service.ToolsAvailable
                ? "Connect the iPhone with a cable and tap Trust on the phone if asked."
                : "iPhone support needs Apple's device connection. On Windows, install the Apple Devices app (or iTunes); " +
                  "on a Mac, install libimobiledevice (brew install libimobiledevice ifuse). Then reconnect the iPhone and tap Trust.",
                service.ToolsAvailable ? "#EDF3EF" : "#FFF6E5"), 0));
        Content = new ScrollViewer { Content = body };
        // Fire-and-forget listing so the page fills itself in on open; ListAsync catches
        // IOException itself so that case never goes unobserved.
        _ = ListAsync();
    }

    private async Task ListAsync()
    {
        try
        {
            var found = await service.ListDevicesAsync();
            devices.Clear();
            foreach (var d in found) devices.Add(d);
            // Prefers a phone that is already paired, since that one can be queried; otherwise
            // falls back to the first listed phone, or clears the selection when the list is
            // empty.
            deviceBox.SelectedItem = devices.FirstOrDefault(d => d.Paired) ?? devices.FirstOrDefault();
            if (devices.Count == 0) headline.Text = "No iPhone found";
        }
        catch (IOException error)
        {
            headline.Text = "iPhone support not set up";
            label.Text = error.Message;
        }
    }

    private async Task CheckAsync()
    {
        // Runs inside main.RunAsync, which supplies the cancellation token; the same token is
        // handed to the storage query below.
        await main.RunAsync(async ct =>
        {
            headline.Text = "Checking the iPhone…";
            // Refreshes the list first so the selection below reflects the phone as connected
            // right now, not as it was at the last refresh.
            await ListAsync();
            if (deviceBox.SelectedItem is not IPhoneDevice device)
            {
                main.Status = "Connect an iPhone and tap Trust.";
                return;
            }
            var storage = await service.GetStorageAsync(device.Udid, ct);
            // A null result still leaves the phone reported as connected; the usage bar and
            // breakdown simply stay hidden.
            if (storage is not null)
            {
                bar.IsVisible = true;
                bar.Value = storage.UsedPercent;
                label.Text = $"{storage.Label} · photos {FileTypes.FormatSize(storage.Photos)}, videos {FileTypes.FormatSize(storage.Videos)}";
            }
            headline.Text = storage is null ? device.Name + " connected" : device.Name + ": " + FileTypes.FormatSize(storage.Free) + " free";
            main.Status = "iPhone checked.";
            main.RecordTask("Checked iPhone", device.Name, storage?.Label ?? "connected");
        });
    }

    private async Task CopyPhotosAsync()
    {
        if (deviceBox.SelectedItem is not IPhoneDevice device) { main.Status = "Check the iPhone first."; return; }
        // The licence check takes an AndroidDevice, so the iPhone's Udid and Name are wrapped in
        // one with the kind "device".
        if (!await main.RequireLicenseAsync("Copying iPhone photos",
                new AndroidDevice(device.Udid, "device", device.Name))) return;
        var folders = await main.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose where to save photos and videos",
            AllowMultiple = false,
        });
        // Returns quietly when the picker is cancelled or the chosen folder has no local
        // file-system path.
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } dest) return;

        await main.RunAsync(async ct =>
        {
            main.Status = "Opening the iPhone's photos…";
            var mount = await service.MountMediaAsync(device.Udid, ct);
            try
            {
                var files = (await FolderScanner.ScanAsync(mount,
                    new Progress<ScanProgress>(p => main.Status = $"Finding photos… {p.Count:N0} found"), ct))
                    .Files.Where(f => f.Kind is FileKind.Image or FileKind.Video).ToArray();
                if (files.Length == 0) { main.Status = "No photos or videos found on the iPhone."; return; }
                var source = new RecoverySource(SourceKind.IPhone, mount, device.Name);
                var progress = new Progress<ExportProgress>(p =>
                {
                    // Converts to a percentage, for example 30 of 120 done gives 25.
                    main.ReportProgress(p.Completed * 100.0 / p.Total);
                    main.Status = $"Copying {p.Completed:N0} of {p.Total:N0} · {p.Name}";
                });
                var report = await new RecoveryService(main.Adb).ExportAsync(source, files, dest, progress, ct);
                main.Status = $"Finished. {report.Saved:N0} photos and videos copied from {device.Name}.";
                main.RecordTask("Copied iPhone photos", device.Name,
                    $"{report.Saved:N0} copied, {report.Failed:N0} failed.", report.Folder);
            }
            finally { await service.UnmountAsync(mount, CancellationToken.None); }
        }, progressBar: true);
    }

    /// <summary>
    /// Places the control in the given grid column and adds a left gap only when one is asked for,
    /// so an existing margin is otherwise kept.
    /// </summary>
    private static Control Col(Control c, int col, double left = 0) { Grid.SetColumn(c, col); if (left > 0) c.Margin = new Avalonia.Thickness(left, 0, 0, 0); return c; }
    /// <summary>
    /// Replaces the whole margin with a top-only one.
    /// </summary>
    private static Control Pad(Control c, double top) { c.Margin = new Avalonia.Thickness(0, top, 0, 0); return c; }
    private static Control DockR(Control c) { DockPanel.SetDock(c, Dock.Right); return c; }
}
