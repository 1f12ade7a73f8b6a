/*
 * Reads contacts, call history and calendar events from a connected phone through a helper client,
 * keeps them in fields, and either writes them to files or asks the helper to link chosen
 * duplicate groups. LoadAsync fills contacts, allCalls, events and phone, and the save and link
 * handlers only use what the last load left in those fields. Duplicate groups are wrapped as
 * DuplicateRow items whose IsSelected is bound two-way to a checkbox, and LinkAsync reads that
 * flag. Each long step is handed to main.RunAsync as a lambda that takes a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Reclaim.Core;

namespace Reclaim.Desktop.Views;

/// <summary>
/// Contacts, duplicates, call history and calendar read through the phone's helper.
/// </summary>
internal sealed class ContactsPage : UserControl
{
    /// <summary>
    /// The owning window, which supplies connecting, licensing, folder picking, confirmation,
    /// status text and task recording for every handler here.
    /// </summary>
    private readonly MainWindow main;
    private readonly TextBlock headline = Ui.H2("Not connected");
    /// <summary>
    /// Backs the duplicate checklist. Linked rows are removed from it, and each load rebuilds it.
    /// </summary>
    private readonly ObservableCollection<DuplicateRow> duplicates = new();
    /// <summary>
    /// Holds only what the grid shows, at most the first 300 of allCalls. Saving always uses
    /// allCalls.
    /// </summary>
    private readonly ObservableCollection<CallRecord> calls = new();
    private readonly TextBlock dupLabel = Ui.Muted("Connect the phone to look for duplicates.", 14);

    /// <summary>
    /// These start empty and each load replaces them whole, so a failed read leaves an empty list
    /// rather than stale data.
    /// </summary>
    private IReadOnlyList<PhoneContact> contacts = Array.Empty<PhoneContact>();
    private IReadOnlyList<CallRecord> allCalls = Array.Empty<CallRecord>();
    private IReadOnlyList<CalendarEvent> events = Array.Empty<CalendarEvent>();
    /// <summary>
    /// Set only after the helper connects and confirms data support. A null value blocks saving and
    /// linking.
    /// </summary>
    private AndroidDevice? phone;
    /// <summary>
    /// Holds one entry per source that threw an IOException. It is cleared at the start of each
    /// load and joined into the status line.
    /// </summary>
    private readonly List<string> readErrors = new();

    public ContactsPage(MainWindow main)
    {
        this.main = main;

        // Each save button passes a key that SaveAsync matches. "all" satisfies all three of its
        // checks.
        Button read = Ui.Primary("Connect phone"); read.Click += async (_, _) => await LoadAsync();
        Button saveContacts = Ui.Ghost("Save contacts (.vcf + .csv)"); saveContacts.Click += async (_, _) => await SaveAsync("contacts");
        Button saveCalls = Ui.Ghost("Save call history (.csv + PDF)"); saveCalls.Click += async (_, _) => await SaveAsync("calls");
        Button saveCal = Ui.Ghost("Save calendar (.ics)"); saveCal.Click += async (_, _) => await SaveAsync("calendar");
        Button saveAll = Ui.Primary("Save all three"); saveAll.Click += async (_, _) => await SaveAsync("all");

        // Rows are built in code. A null item gets an empty Panel so the template never throws.
        ItemsControl dupList = new() { ItemsSource = duplicates, ItemTemplate = new FuncDataTemplate<DuplicateRow>((row, _) =>
        {
            if (row is null) return new Panel();
            DockPanel p = new() { Margin = new Thickness(0, 6, 0, 0) };
            // The two-way binding writes ticks back to row.IsSelected, which is the only thing
            // LinkAsync uses to choose groups.
            p.Children.Add(new CheckBox { [!Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty] = new Avalonia.Data.Binding("IsSelected") { Source = row, Mode = Avalonia.Data.BindingMode.TwoWay }, Margin = new Thickness(0, 0, 10, 0) }
                .Also(c => DockPanel.SetDock(c, Dock.Left)));
            p.Children.Add(Ui.Stack(new Avalonia.Controls.Control[]
            {
                new TextBlock { Text = row.Group.Title, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = row.Group.Detail + " — " + row.Names }.Also(t => t.Classes.Add("label")),
            }));
            return p;
        }) };

        Button link = Ui.Gold("Link ticked duplicates"); link.Click += async (_, _) => await LinkAsync();

        // Columns are declared by hand and bound to CallRecord properties by name, so a misspelled
        // name is only caught at run time.
        DataGrid callList = new()
        {
            ItemsSource = calls, IsReadOnly = true, AutoGenerateColumns = false,
            Height = 300, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        };
        callList.Columns.Add(new DataGridTextColumn { Header = "When", Binding = new Avalonia.Data.Binding("DateLabel"), Width = new DataGridLength(180) });
        callList.Columns.Add(new DataGridTextColumn { Header = "Type", Binding = new Avalonia.Data.Binding("TypeLabel"), Width = new DataGridLength(100) });
        // A star width lets the caller column take whatever width the three fixed columns leave.
        callList.Columns.Add(new DataGridTextColumn { Header = "Who", Binding = new Avalonia.Data.Binding("Who"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        callList.Columns.Add(new DataGridTextColumn { Header = "Length", Binding = new Avalonia.Data.Binding("DurationLabel"), Width = new DataGridLength(90) });

        // In each DockPanel, the button is added first and docked right, so the last child fills
        // the remaining space.
        Content = new ScrollViewer { Content = Ui.Stack(new Avalonia.Controls.Control[]
        {
            Ui.Card(new DockPanel
            {
                Children =
                {
                    DockR(read),
                    Ui.Stack(new Avalonia.Controls.Control[] { headline, Pad(Ui.Muted("Reclaim uses its small phone helper to read contacts, call history and calendar. Reading changes nothing on the phone.", 14), 6) }),
                },
            }, 16),

            Ui.Card(Ui.Stack(new Avalonia.Controls.Control[]
            {
                Ui.H2("Save to this computer"), Pad(Ui.Muted("Contacts open in Google Contacts, Outlook, iCloud or Excel. Call history opens in Excel and prints as a PDF. The calendar file opens in Google Calendar, Outlook or Apple Calendar.", 14), 6),
                Pad(new WrapPanel
                {
                    Children =
                    {
                        saveAll.Also(b => b.Margin = new Thickness(0, 0, 8, 8)),
                        saveContacts.Also(b => b.Margin = new Thickness(0, 0, 8, 8)),
                        saveCalls.Also(b => b.Margin = new Thickness(0, 0, 8, 8)),
                        saveCal.Also(b => b.Margin = new Thickness(0, 0, 8, 8)),
                    },
                }, 12),
            }), 16),

            Ui.Card(Ui.Stack(new Avalonia.Controls.Control[]
            {
                new DockPanel
                {
                    Children =
                    {
                        DockR(link),
                        Ui.Stack(new Avalonia.Controls.Control[] { Ui.H2("Duplicate contacts"), Pad(dupLabel, 6) }),
                    },
                },
                Pad(Ui.Note("Linking joins copies into one contact the way your phone's Contacts app does. Nothing is deleted, and a full contacts file is saved to this computer first. You can unlink them on the phone at any time.", "#EAF6F3"), 12),
                new ScrollViewer { MaxHeight = 340, Content = dupList }.WithMarginTop(10),
            }), 16),

            Ui.Card(Ui.Stack(new Avalonia.Controls.Control[] { Ui.H2("Recent calls"), callList.WithMarginTop(10) }), 0),
        }) };
    }

    private async Task LoadAsync()
    {
        await main.RunAsync(async ct =>
        {
            headline.Text = "Reading contacts, calls and calendar…";
            (TextsHelperClient helper, AndroidDevice device) = await main.ConnectHelperAsync(ct);
            // If this throws, the fields are left as they were, and phone keeps its previous
            // value.
            await helper.EnsureDataSupportAsync(ct);
            // Assigned before the reads, so saving is allowed even when all three reads fail and
            // the lists are empty.
            phone = device;
            readErrors.Clear();
            // The reads run one after another. Try turns an IOException into an empty list plus a
            // note, and any other exception escapes to RunAsync.
            contacts = await Try(() => helper.ContactsAsync(ct), "contacts");
            allCalls = await Try(() => helper.CallsAsync(ct), "call history");
            events = await Try(() => helper.EventsAsync(ct), "calendar");

            duplicates.Clear();
            // Groups are found across the whole contact list, not only the rows on screen.
            foreach (ContactDuplicateGroup g in ContactDuplicates.Find(contacts)) duplicates.Add(new DuplicateRow(g));
            calls.Clear();
            // Shows the first 300 calls in the order the helper returned them.
            foreach (CallRecord call in allCalls.Take(300)) calls.Add(call);

            headline.Text = $"{device.Model}: {contacts.Count:N0} contacts · {allCalls.Count:N0} calls · {events.Count:N0} calendar events";
            // For example, three groups give "3 people appear more than once…".
            dupLabel.Text = duplicates.Count == 0 ? "No duplicate contacts found." : $"{duplicates.Count:N0} people appear more than once. Untick any that are really different people.";
            main.Status = readErrors.Count > 0 ? "Some things couldn't be read: " + string.Join("; ", readErrors) : "Read. Nothing on the phone was changed.";
        });
    }

    /// <summary>
    /// Catches only IOException, so cancellation and other failures still stop the whole load.
    /// </summary>
    private async Task<IReadOnlyList<T>> Try<T>(Func<Task<IReadOnlyList<T>>> read, string what)
    {
        try { return await read(); }
        catch (System.IO.IOException ex) { readErrors.Add(what + " (" + ex.Message + ")"); return Array.Empty<T>(); }
    }

    private async Task SaveAsync(string what)
    {
        // The checks run in this order so the license prompt comes before the folder picker, and
        // nothing is asked when no phone is set.
        if (phone is null) { main.Status = "Connect the phone first."; return; }
        if (!await main.RequireLicenseAsync("Saving contacts, calls and calendar", phone)) return;
        string? folder = await main.PickFolderAsync("Choose where to save");
        if (folder is null) return;
        // Captured now so the run uses this device even if a later load reassigns phone.
        AndroidDevice device = phone;
        await main.RunAsync(async ct =>
        {
            // The timestamp has minutes but no seconds or colons, so two saves in the same minute
            // reuse one folder and overwrite its files.
            string dir = Path.Combine(folder, Safe(device.Model) + " contacts and calls " + DateTime.Now.ToString("yyyy-MM-dd HHmm"));
            Directory.CreateDirectory(dir);
            var saved = new List<string>();
            if (what is "contacts" or "all")
            {
                await File.WriteAllTextAsync(Path.Combine(dir, "contacts.vcf"), VCard.Write(contacts), ct);
                await File.WriteAllTextAsync(Path.Combine(dir, "contacts.csv"), PhoneDataExport.ContactsCsv(contacts), ct);
                saved.Add($"{contacts.Count:N0} contacts");
            }
            if (what is "calls" or "all")
            {
                await File.WriteAllTextAsync(Path.Combine(dir, "call-history.csv"), PhoneDataExport.CallsCsv(allCalls), ct);
                // The PDF is written on a worker thread. The token only stops it if cancellation
                // happens before it starts.
                await Task.Run(() => CallLogPrinter.WritePdf(Path.Combine(dir, "call-history.pdf"), allCalls, device.Model, TrueTypeFont.FindSystemFont()), ct);
                saved.Add($"{allCalls.Count:N0} calls");
            }
            if (what is "calendar" or "all")
            {
                await File.WriteAllTextAsync(Path.Combine(dir, "calendar.ics"), PhoneDataExport.CalendarIcs(events), ct);
                saved.Add($"{events.Count:N0} calendar events");
            }
            // For example, "Saved 1,204 contacts, 530 calls to …" when two sections ran.
            main.Status = $"Saved {string.Join(", ", saved)} to {dir}.";
            main.RecordTask("Saved contacts and calls", device.Model, string.Join(", ", saved) + ".", dir);
            MainWindow.OpenFolder(dir);
        });
    }

    private async Task LinkAsync()
    {
        // Copied into an array so that removing rows from duplicates later does not disturb this
        // list.
        DuplicateRow[] chosen = duplicates.Where(d => d.IsSelected).ToArray();
        // Linking also needs the helper the window kept, not just a known phone.
        if (phone is null || main.Helper is null) { main.Status = "Connect the phone first."; return; }
        if (chosen.Length == 0) { main.Status = "Tick the duplicates to link."; return; }
        if (!await main.RequireLicenseAsync("Linking duplicate contacts", phone)) return;
        // Confirmation comes before the folder picker, and declining at either step changes
        // nothing.
        if (!await main.ConfirmAsync("Link duplicate contacts?", $"{chosen.Length:N0} people will each become one contact on the phone. First, every contact is saved to a folder you choose. Nothing is deleted.", "Choose folder and link", false)) return;
        string? folder = await main.PickFolderAsync("Choose where to save a contacts backup first");
        if (folder is null) return;
        AndroidDevice device = phone;
        TextsHelperClient helper = main.Helper;
        await main.RunAsync(async ct =>
        {
            string backup = Path.Combine(folder, Safe(device.Model) + " contacts before linking " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ".vcf");
            // The backup is written before the helper is called. If writing fails, no link is
            // attempted.
            await File.WriteAllTextAsync(backup, VCard.Write(contacts), ct);
            // Each group's raw ids are flattened and made distinct, and groups left with fewer
            // than two are dropped. For example, raw ids [11,12] and [12,40] become [11,12,40].
            IReadOnlyList<long>[] groups = chosen.Select<DuplicateRow, IReadOnlyList<long>>(c => c.Group.Contacts.SelectMany(x => x.RawIds).Distinct().ToArray()).Where(g => g.Count > 1).ToArray();
            InsertResult result = await helper.LinkContactsAsync(groups, ct);
            // Every chosen row is removed, including groups dropped above or counted in
            // result.Failed.
            foreach (DuplicateRow c in chosen) duplicates.Remove(c);
            main.Status = $"Linked {result.Added:N0} people." + (result.Failed > 0 ? $" {result.Failed:N0} could not be linked." : "") + " A full contacts file was saved first: " + backup;
            // Records the folder rather than the backup file path.
            main.RecordTask("Linked duplicate contacts", device.Model, $"{result.Added:N0} linked.", folder);
        });
    }

    /// <summary>
    /// Keeps letters, digits, spaces, hyphens and underscores, then trims. For example, "Galaxy
    /// S23+/Ultra" becomes "Galaxy S23Ultra", and a name with nothing left becomes "Phone".
    /// </summary>
    private static string Safe(string name)
        => new string(name.Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_').ToArray()).Trim() is { Length: > 0 } s ? s : "Phone";

    /// <summary>
    /// Replaces the control's whole margin, not just the top, and returns the same control so it
    /// can be nested inline.
    /// </summary>
    private static Avalonia.Controls.Control Pad(Avalonia.Controls.Control c, double top) { c.Margin = new Thickness(0, top, 0, 0); return c; }
    /// <summary>
    /// Returns the same control after setting its dock, so it can sit inline in a Children
    /// initializer.
    /// </summary>
    private static Avalonia.Controls.Control DockR(Avalonia.Controls.Control c) { DockPanel.SetDock(c, Dock.Right); return c; }
}
