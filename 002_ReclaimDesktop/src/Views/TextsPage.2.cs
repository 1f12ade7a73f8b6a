using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Reclaim.Core;

namespace Reclaim.Desktop.Views;

/// <summary>
/// Page for texts: connects to the phone through a helper app, lists conversations, saves a
/// conversation and, after saving, deletes the selected messages.
/// </summary>
sealed class TextsPage : UserControl
{
    readonly MainWindow main;
    readonly ObservableCollection<TextThread> threads = new();
    readonly ObservableCollection<TextMessage> messages = new();
    readonly TextBlock headline = Ui.H2("Not connected");
    readonly Button connect;
    readonly ListBox threadList;
    readonly ListBox messageList;
    readonly Panel messagePane;
    TextsHelperClient? helper;
    string? serial;
    string deviceName = "";
    TextThread? openThread;
    /// <summary>
    /// The helper package ships in a "helper" folder beside the program; connecting refuses to
    /// start without it.
    /// </summary>
    static string HelperApk => Path.Combine(AppContext.BaseDirectory, "helper", "reclaim-helper.apk");

    public TextsPage(MainWindow main)
    {
        this.main = main;
        connect = Ui.Primary("Connect phone for texts");
        connect.Click += async (_, _) => await ConnectAsync();

        threadList = new() { ItemsSource = threads, Height = 440, ItemTemplate = new FuncDataTemplate<TextThread>((t, _) => Ui.Stack(
                 new DockPanel
                 {
                     Children =
                     {
                         DockR(new TextBlock { Text = t?.SizeLabel ?? "", FontWeight = FontWeight.SemiBold, Foreground = Ui.Brush("#087E78") }),
                         new TextBlock { Text = t?.Title ?? "", FontWeight = FontWeight.SemiBold },
                     }
                 },
                 new TextBlock { Text = t?.Detail ?? "", Classes = { "label" } }))
        };
        threadList.SelectionChanged += async (_, _) => { if (threadList.SelectedItem is TextThread t) await OpenThreadAsync(t); };

        messageList = new()
        {
            ItemsSource = messages,
            ItemTemplate = new FuncDataTemplate<TextMessage>((m, _) =>
            {
                // Each message row puts a check box bound to the message's IsSelected beside its
                // summary and details.
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
                row.Children.Add(DockLeft(new CheckBox
                {
                    [!ToggleButton.IsCheckedProperty] = new Avalonia.Data.Binding("IsSelected"),
                    Margin = new Thickness(0, 2, 8, 0),
                }));
                row.Children.Add(Ui.Stack(
                    new TextBlock { Text = m?.Summary ?? "" },
                    new TextBlock { Text = m?.Meta ?? "", Classes = { "label" } }));
                return row;
            })
        };

        var save = Ui.Primary("Save conversation");
        save.Click += async (_, _) => await CleanupAsync(false);
        var saveThenDelete = Ui.Gold("Save, then delete selected");
        saveThenDelete.Click += async (_, _) => await CleanupAsync(true);
        var selectAll = Ui.Ghost("Select all");
        selectAll.Click += (_, _) => { foreach (var m in messages) m.IsSelected = true; };

        messagePane = new Panel { IsVisible = false };
        var pane = new DockPanel { LastChildFill = true };
        pane.Children.Add(DockTop(Ui.Row(8, selectAll)));
        var bottom = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(0, 12, 0, 0) };
        bottom.Children.Add(new TextBlock { Text = "The whole conversation is saved first; only then are the selected messages deleted.", Classes = { "label" }, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        bottom.Children.Add(Col(save, 1, 8));
        bottom.Children.Add(Col(saveThenDelete, 2, 8));
        pane.Children.Add(DockBottom(bottom));
        pane.Children.Add(messageList);
        messagePane.Children.Add(pane);

        Content = Ui.Stack(
            Ui.Card(new DockPanel
            {
                Children =
                {
                    DockR(connect),
                    Ui.Stack(headline,
                        Pad(Ui.Muted("Reclaim installs a small helper on the phone to read your texts. Your usual messaging app stays in charge; the helper only becomes the messaging app for the moment it deletes, then hands it straight back.", 14), 8)),
                }
            }, 16),
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("340,16,*"),
                Children =
                {
                    Ui.Card(Ui.Stack(new TextBlock { Text = "CONVERSATIONS · LARGEST FIRST", FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Ui.Brush("#697B85") },
                        threadList.WithMarginTop(10)), 0),
                    Col(Ui.Card(messagePane, 0), 2),
                }
            });
    }

    async Task ConnectAsync()
    {
        // The same button connects and disconnects; a live helper means this click disconnects.
        if (helper is not null) { await DisconnectAsync(); return; }
        if (!File.Exists(HelperApk)) { main.Status = "The phone helper app is missing from this build."; return; }
        await main.RunAsync(async ct =>
        {
            headline.Text = "Connecting…";
            var devices = await main.RefreshDevicesAsync(ct);
            // Only the first authorised device is used; unauthorised ones are skipped.
            var device = devices.FirstOrDefault(d => d.IsAuthorized);
            if (device is null) { main.Status = "No ready phone found."; headline.Text = "Not connected"; return; }

            // The serial and model are stored only after the helper started, so a failed start
            // leaves the page with no helper and no serial.
            helper = await TextsHelperClient.StartAsync(main.Adb, device.Serial, HelperApk, ct);
            serial = device.Serial; deviceName = device.Model;
            connect.Content = "Disconnect";
            var found = await helper.ThreadsAsync(ct);
            threads.Clear(); foreach (var t in found) threads.Add(t);
            headline.Text = $"{device.Model}: {found.Count:N0} conversations";
            main.Status = "Connected. Nothing is changed until you choose it.";
        });
    }

    async Task DisconnectAsync()
    {
        // The helper is detached and the page reset before disposal is awaited, so a second click
        // or a thread selection during disposal finds no helper and does nothing.
        var h = helper;
        helper = null; serial = null; openThread = null;
        threads.Clear(); messages.Clear();
        messagePane.IsVisible = false;
        connect.Content = "Connect phone for texts";
        headline.Text = "Disconnected";
        // An IOException while shutting the helper down is ignored, so the page still ends up
        // disconnected and the status message below is still shown.
        if (h is not null) { try { await h.DisposeAsync(); } catch (IOException) { } }
        main.Status = "Disconnected. Your usual messaging app is in charge.";
    }

    async Task OpenThreadAsync(TextThread thread)
    {
        if (helper is null) return;
        // The helper is captured here so the load finishes against the connection it began on,
        // even if the page disconnects meanwhile.
        var h = helper;
        await main.RunAsync(async ct =>
        {
            var loaded = await h.MessagesAsync(thread.Id, ct);
            // The thread is marked open only after its messages loaded, so a failed load leaves
            // the previous thread as the one saved or deleted.
            openThread = thread;
            messages.Clear(); foreach (var m in loaded) messages.Add(m);
            messagePane.IsVisible = true;
            main.Status = $"{thread.Title}: {loaded.Count:N0} messages.";
        });
    }

    async Task CleanupAsync(bool delete)
    {
        if (helper is null || openThread is null || serial is null) return;
        if (delete)
        {
            // A delete with nothing ticked stops before the licence check and folder picker, so
            // the user is not asked for either.
            if (messages.Count(m => m.IsSelected) == 0) { main.Status = "Select messages to delete."; return; }
            // The licence check comes before the folder picker; a refusal ends here without asking
            // for a folder.
            if (!await main.RequireLicenseAsync("Deleting texts", new AndroidDevice(serial, "device", deviceName))) return;
        }
        else if (!await main.RequireLicenseAsync("Saving texts", new AndroidDevice(serial, "device", deviceName))) return;

        var destinations = await main.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        { Title = "Choose where to save this conversation", AllowMultiple = false });
        // Cancelling the picker, or choosing a folder with no local path, ends quietly with
        // nothing saved or deleted.
        if (destinations.Count == 0 || destinations[0].TryGetLocalPath() is not { } dest) return;

        var h = helper;
        var thread = openThread;
        // The selection is copied before the work runs, so ticking or unticking boxes while it
        // runs does not change what gets deleted.
        var selected = messages.Where(m => m.IsSelected).ToArray();
        await main.RunAsync(async ct =>
        {
            // The save uses the messages already shown on this page rather than reading the thread
            // again from the phone, so the saved file matches what the user saw when choosing.
            var loaded = new Dictionary<long, IReadOnlyList<TextMessage>> { [thread.Id] = messages.ToArray() };
            TextsHelperClient.DeleteWindow? window = null;
            // The delete window is opened only through this callback, so the helper becomes the
            // messaging app only after the save has run; with delete false an empty selection is
            // passed.
            var report = await new TextCleanupService().SaveThenDeleteAsync(
                h, [thread], loaded, delete ? selected : Array.Empty<TextMessage>(), dest, delete, null, ct,
                async c =>
                {
                    // The helper becomes the phone's messaging app only for the delete.
                    main.Status = "Saved. Switching the phone's messaging app for the delete…";
                    window = await h.EnterDeleteWindowAsync(c); return window;
                });

            // The list is reloaded only when something was actually deleted; after a save alone,
            // or when every delete failed, the shown messages and their ticks stay as they were.
            if (report.Deleted > 0)
            {
                var refreshed = await h.MessagesAsync(thread.Id, ct);
                messages.Clear(); foreach (var m in refreshed) messages.Add(m);
            }
            // Deleted and kept counts appear only for a delete, and the kept count only when some
            // deletes failed, for example "Done. Saved 120 · deleted 30 · 2 kept."
            main.Status = $"Done. Saved {report.Saved:N0}" + (delete ? $" · deleted {report.Deleted:N0}" + (report.Failed > 0 ? $" · {report.Failed:N0} kept" : "") : "") + ".";
            main.RecordTask(delete ? "Saved and deleted texts" : "Saved a conversation", deviceName,
                $"{thread.Title}: {report.Saved:N0} saved" + (delete ? $", {report.Deleted:N0} deleted" : "") + ".",
                report.ExportFolder);
        });
    }

    static Control Col(Control c, int col, double left = 0) { Grid.SetColumn(c, col); if (left > 0) c.Margin = new Thickness(left, 0, 0, 0); return c; }
    static Control Pad(Control c, double top) { c.Margin = new Thickness(0, top, 0, 0); return c; }
    static Control DockR(Control c) { DockPanel.SetDock(c, Dock.Right); return c; }
    static Control DockLeft(Control c) { DockPanel.SetDock(c, Dock.Left); return c; }
    static Control DockTop(Control c) { DockPanel.SetDock(c, Dock.Top); return c; }
    static Control DockBottom(Control c) { DockPanel.SetDock(c, Dock.Bottom); return c; }
}
