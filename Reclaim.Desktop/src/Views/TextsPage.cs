/*
 * Builds the texts page as one control whose shared state lives in fields: the helper client, the
 * phone's serial and model, and the open conversation. The connect button toggles: the first click
 * gets a helper client through the main window and fills the conversation list, and the next click
 * clears everything and disconnects. Picking a conversation loads its messages into the right
 * pane, where each row's checkbox is bound to that message's IsSelected. Saving, deleting and PDF
 * export all need a helper, an open conversation and a serial, then pass a license check and a
 * folder choice before running inside main.RunAsync with a cancellation token.
 */
namespace Reclaim.Desktop.Views;

using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Reclaim.Core;

/// <summary>
/// Texts: connect the phone, browse conversations, save one or make a PDF of it,
/// and optionally delete the selected messages after saving.
/// </summary>
internal sealed class TextsPage : UserControl
{
    /// <summary>
    /// The hosting window, which supplies licensing, the folder picker, status text, task history
    /// and the RunAsync wrapper that every phone operation goes through.
    /// </summary>
    private readonly MainWindow main;
    /// <summary>
    /// Items appear in the order ThreadsAsync returns them, because nothing here sorts them; the
    /// list is refilled on connect and cleared on disconnect.
    /// </summary>
    private readonly ObservableCollection<TextThread> threads = new();
    /// <summary>
    /// The loaded messages of the open conversation are also what gets saved, so a save writes
    /// whatever was last loaded into this list.
    /// </summary>
    private readonly ObservableCollection<TextMessage> messages = new();
    private readonly TextBlock headline = Ui.H2("Not connected");
    private readonly Button connect;
    private readonly ListBox threadList;
    private readonly ListBox messageList;
    private readonly Panel messagePane;

    /// <summary>
    /// A non-null helper means connected: ConnectAsync uses it to decide whether to connect or
    /// disconnect, and every action returns early while it is null.
    /// </summary>
    private TextsHelperClient? helper;
    private string? serial;
    private string? deviceName = "";
    /// <summary>
    /// Assigned only after MessagesAsync returns, so if loading fails, the previously opened
    /// conversation stays the target of save and delete.
    /// </summary>
    private TextThread? openThread;

    /// <summary>
    /// Only the date part of each pick is used; SavePdfAsync turns the pair into whole-day bounds.
    /// </summary>
    private readonly CalendarDatePicker fromDate = new() { Watermark = "First message", Width = 160 };
    private readonly CalendarDatePicker toDate = new() { Watermark = "Last message", Width = 160 };
    private readonly CheckBox withPictures = new()
    {
        Content = "Pictures in the PDF",
        IsChecked = true,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public TextsPage(MainWindow main)
    {
        this.main = main;

        connect = Ui.Primary("Connect phone for texts");
        // The same button both connects and disconnects; ConnectAsync checks helper to choose
        // which.
        connect.Click += async (_, _) => await ConnectAsync();

        threadList = new ListBox
        {
            ItemsSource = threads,
            Height = 440,
            ItemTemplate = new FuncDataTemplate<TextThread>((t, _) => Ui.Stack(
                new DockPanel
                {
                    Children =
                    {
                        DockR(new TextBlock { Text = t?.SizeLabel ?? "", FontWeight = FontWeight.SemiBold, Foreground = Ui.Brush("#087E78") }),
                        new TextBlock { Text = t?.Title ?? "", FontWeight = FontWeight.SemiBold },
                    },
                },
                new TextBlock { Text = t?.Detail ?? "", Classes = { "label" } })),
        };
        // A selection that becomes empty fails the type test and is ignored, so clearing the list
        // on disconnect does not try to load anything.
        threadList.SelectionChanged += async (_, _) =>
        {
            if (threadList.SelectedItem is TextThread t) await OpenThreadAsync(t);
        };

        messageList = new ListBox
        {
            ItemsSource = messages,
            ItemTemplate = new FuncDataTemplate<TextMessage>((m, _) =>
            {
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
                // The checkbox binds to the row's data context, the TextMessage, so a tick sets
                // the IsSelected flag that CleanupAsync filters on.
                row.Children.Add(DockLeft(new CheckBox
                {
                    [!ToggleButton.IsCheckedProperty] = new Avalonia.Data.Binding("IsSelected", Avalonia.Data.BindingMode.Default),
                    Margin = new Thickness(0, 2, 8, 0),
                }));
                row.Children.Add(Ui.Stack(
                    new TextBlock { Text = m?.Summary ?? "" },
                    new TextBlock { Text = m?.Meta ?? "", Classes = { "label" } }));
                return row;
            }),
        };

        var saveOnly = Ui.Primary("Save conversation");
        saveOnly.Click += async (_, _) => await CleanupAsync(delete: false);

        var saveDelete = Ui.Gold("Save, then delete selected");
        saveDelete.Click += async (_, _) => await CleanupAsync(delete: true);

        var pdf = Ui.Ghost("Save as PDF…");
        pdf.Click += async (_, _) => await SavePdfAsync();

        var selectAll = Ui.Ghost("Select all");
        // This only sets flags on the loaded messages, and it marks every one of them for the
        // delete path.
        selectAll.Click += (_, _) => { foreach (var m in messages) m.IsSelected = true; };

        // Hidden until a conversation opens, and hidden again on disconnect.
        messagePane = new Panel { IsVisible = false };
        // With LastChildFill, the message list is added last so that it fills the space between
        // the top toolbar and the bottom buttons; the order of the Children.Add calls matters.
        var conversation = new DockPanel { LastChildFill = true };
        conversation.Children.Add(DockTop(Ui.Stack(
            new DockPanel { Children = { DockR(pdf), Ui.Row(8, selectAll) } },
            Ui.Row(8, new TextBlock { Text = "PDF dates:", VerticalAlignment = VerticalAlignment.Center, Classes = { "label" } },
                fromDate, new TextBlock { Text = "to", VerticalAlignment = VerticalAlignment.Center, Classes = { "label" } },
                toDate, withPictures).WithMarginTop(8))));
        // The explanation text takes the remaining width, and the two buttons size to their
        // content, each with an 8-pixel gap on the left.
        conversation.Children.Add(DockBottom(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                new TextBlock { Text = "The whole conversation is saved first; only then are the selected messages deleted.", Classes = { "label" }, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center },
                Col(saveOnly, 1, 8),
                Col(saveDelete, 2, 8),
            },
        }));
        conversation.Children.Add(messageList);
        messagePane.Children.Add(conversation);

        // A status card sits above a grid: the conversation list is 340 pixels wide, then a
        // 16-pixel gap, and the message pane takes the rest.
        Content = Ui.Stack(
            Ui.Card(new DockPanel
            {
                Children =
                {
                    DockR(connect),
                    Ui.Stack(
                        headline,
                        Pad(Ui.Muted("Reclaim installs a small helper on the phone to read your texts. Your usual messaging app stays in charge; the helper only becomes the messaging app for the moment it deletes, then hands it straight back.", 14), 8)),
                },
            }, 16),
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("340,16,*"),
                Children =
                {
                    Ui.Card(Ui.Stack(
                        new TextBlock { Text = "CONVERSATIONS · LARGEST FIRST", FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Ui.Brush("#697B85") },
                        threadList.WithMarginTop(10)), 0),
                    Col(Ui.Card(messagePane, 0), 2),
                },
            });
    }

    private async Task ConnectAsync()
    {
        // A click while already connected disconnects instead of reconnecting.
        if (helper != null) { await DisconnectAsync(); return; }

        await main.RunAsync(async ct =>
        {
            headline.Text = "Connecting…";
            var (client, device) = await main.ConnectHelperAsync(ct);
            // These fields are set before the thread list is fetched, so if ThreadsAsync throws,
            // the page still holds the client and the button reads Disconnect.
            helper = client;
            serial = device.Serial;
            deviceName = device.Model;
            connect.Content = "Disconnect";

            var found = await helper.ThreadsAsync(ct);
            // The old list is cleared only after the new one has arrived, so it stays visible
            // while loading.
            threads.Clear();
            foreach (var t in found) threads.Add(t);
            headline.Text = $"{device.Model}: {found.Count:N0} conversations";
            main.Status = "Connected. Nothing is changed until you choose it.";
        });
    }

    private async Task DisconnectAsync()
    {
        // State is cleared before the await, so no action can reach the old client while the
        // helper is shutting down.
        helper = null;
        serial = null;
        openThread = null;
        threads.Clear();
        messages.Clear();
        messagePane.IsVisible = false;
        connect.Content = "Connect phone for texts";
        headline.Text = "Disconnected";
        await main.DisconnectHelperAsync();
        main.Status = "Disconnected. Your usual messaging app is in charge.";
    }

    private async Task OpenThreadAsync(TextThread thread)
    {
        if (helper == null) return;
        // Captured in a local so that the lambda keeps using this client even if a disconnect
        // nulls the field during the load.
        var client = helper;

        await main.RunAsync(async ct =>
        {
            var found = await client.MessagesAsync(thread.Id, ct);
            openThread = thread;
            messages.Clear();
            foreach (var m in found) messages.Add(m);
            messagePane.IsVisible = true;
            main.Status = $"{thread.Title}: {found.Count:N0} messages.";
        });
    }

    private async Task CleanupAsync(bool delete)
    {
        if (helper == null || openThread == null || serial == null) return;
        // A delete with nothing ticked stops here, before any license check or folder prompt.
        if (delete && messages.Count(m => m.IsSelected) == 0)
        {
            main.Status = "Select messages to delete.";
            return;
        }

        // Both branches run the same check with a different action label; a false result ends the
        // method without saving anything.
        if (delete ? !await main.RequireLicenseAsync("Deleting texts", new AndroidDevice(serial, "device", deviceName))
                   : !await main.RequireLicenseAsync("Saving texts", new AndroidDevice(serial, "device", deviceName))) return;

        var picked = await main.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Choose where to save this conversation", AllowMultiple = false });
        // A cancelled picker, or a folder that has no local file path, ends the method silently.
        if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } dest) return;

        var client = helper;
        var thread = openThread;
        // The fields and the selection are taken as a snapshot here, so later clicks in the list
        // do not change what this run deletes.
        var selected = messages.Where(m => m.IsSelected).ToArray();
        await main.RunAsync(async ct =>
        {
            // Keyed by thread id and holding every loaded message, so the whole conversation is
            // saved no matter which messages are ticked.
            var conversations = new Dictionary<long, IReadOnlyList<TextMessage>> { [thread.Id] = messages.ToArray() };
            var report = await new TextCleanupService().SaveThenDeleteAsync(
                client, [thread], conversations, delete ? selected : [], dest, delete,
                null, ct,
                deleteWindow: async c =>
                {
                    // SaveThenDeleteAsync calls this callback to enter the helper's delete window,
                    // and the status text assumes saving has already finished.
                    main.Status = "Saved. Switching the phone's messaging app for the delete…";
                    return await client.EnterDeleteWindowAsync(c);
                });

            // Refresh the open conversation from the phone so the pane shows what is there now.
            if (report.Deleted > 0)
            {
                // The list is reloaded only when something was actually deleted; otherwise the
                // loaded messages and their ticks are left as they were.
                var now = await client.MessagesAsync(thread.Id, ct);
                messages.Clear();
                foreach (var m in now) messages.Add(m);
            }
            // For example, saving 120 messages with 5 deleted and 1 failed gives "Done. Saved 120
            // · deleted 5 · 1 kept."; a save-only run gives "Done. Saved 120."
            main.Status = $"Done. Saved {report.Saved:N0}" +
                          (delete ? $" · deleted {report.Deleted:N0}" + (report.Failed > 0 ? $" · {report.Failed:N0} kept" : "") : "") + ".";
            // The task is logged against the export folder so that it can be found later.
            main.RecordTask(delete ? "Saved and deleted texts" : "Saved a conversation", deviceName,
                $"{thread.Title}: {report.Saved:N0} saved" + (delete ? $", {report.Deleted:N0} deleted" : "") + ".", report.ExportFolder);
        });
    }

    private async Task SavePdfAsync()
    {
        if (helper == null || openThread == null || serial == null) return;
        if (!await main.RequireLicenseAsync("Saving texts as a PDF", new AndroidDevice(serial, "device", deviceName))) return;

        var picked = await main.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Choose where to save the PDF", AllowMultiple = false });
        if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } dest) return;

        // Whole days, and the picked day included to its end.
        DateTimeOffset? from = fromDate.SelectedDate is { } f ? new DateTimeOffset(f.Date) : null;
        // The upper bound is midnight of the day after the picked To date, so the whole last day
        // is covered.
        DateTimeOffset? to = toDate.SelectedDate is { } t ? new DateTimeOffset(t.Date.AddDays(1)) : null;
        // For example, From 3 March and To 2 March give a To bound of midnight on 3 March, which
        // equals From and is rejected. The same day picked for both gives a full 24-hour span and
        // is allowed.
        if (from.HasValue && to.HasValue && to <= from) { main.Status = "The To date is before the From date."; return; }

        var client = helper;
        var thread = openThread;
        // The messages and the pictures option are read here, on the UI thread, before the
        // background run starts.
        var all = messages.ToArray();
        var pictures = withPictures.IsChecked == true;
        await main.RunAsync(async ct =>
        {
            main.Status = "Saving the conversation and making the PDF…";
            var conversations = new Dictionary<long, IReadOnlyList<TextMessage>> { [thread.Id] = all };
            // The print options carry the date bounds, the pictures flag, the device model and the
            // label "Me"; the ffmpeg setting comes from the main window.
            var report = await new TextExportService().ExportAsync(
                client, [thread], conversations, dest, null, ct,
                print: new PrintOptions(from, to, pictures, deviceName, "Me"), pdf: true, ffmpeg: main.Ffmpeg);

            // The first subfolder inside the export folder is used if there is one, otherwise the
            // export folder itself; that folder is reported, recorded and opened.
            var folder = Directory.EnumerateDirectories(report.Folder).FirstOrDefault() ?? report.Folder;
            // Only the first warning is shown in the status line.
            main.Status = $"Saved {report.Messages:N0} messages as a PDF in {folder}." +
                (report.Warnings.Count > 0 ? " " + report.Warnings[0] : "");
            main.RecordTask("Saved texts as PDF", deviceName,
                $"{thread.Title}: {report.Messages:N0} messages.", folder);
            MainWindow.OpenFolder(folder);
        });
    }

    /// <summary>
    /// Sets the grid column and, only when left is positive, replaces the whole margin with a
    /// left-only one; the control is returned so the call can sit inside an initializer.
    /// </summary>
    private static Control Col(Control c, int col, double left = 0)
    {
        Grid.SetColumn(c, col);
        if (left > 0) c.Margin = new Thickness(left, 0, 0, 0);
        return c;
    }

    /// <summary>
    /// Replaces the whole margin with a top-only one.
    /// </summary>
    private static Control Pad(Control c, double top) { c.Margin = new Thickness(0, top, 0, 0); return c; }
    /// <summary>
    /// Like the other dock helpers, this returns the same control so it can be nested inside
    /// Children initializers.
    /// </summary>
    private static Control DockR(Control c) { DockPanel.SetDock(c, Dock.Right); return c; }
    private static Control DockLeft(Control c) { DockPanel.SetDock(c, Dock.Left); return c; }
    private static Control DockTop(Control c) { DockPanel.SetDock(c, Dock.Top); return c; }
    private static Control DockBottom(Control c) { DockPanel.SetDock(c, Dock.Bottom); return c; }
}
