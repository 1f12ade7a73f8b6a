/*
 * Builds the phone page from two cards: one backs a phone up into a folder, the other puts a
 * chosen backup onto whichever phone is connected. A backup run collects the ticked boxes into
 * BackupParts flags and checks that the phone is ready and licensed. It starts the phone helper
 * only if needed, then runs PhoneBackupService inside main.RunAsync and reports the counts.
 * Afterwards it refreshes the folder summary and makes the new backup the restore choice. Restore
 * reads the folder that ShowBackup accepted, and the backup folder setting is read and saved
 * through main.Settings.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Layout;
using Reclaim.Core;

namespace Reclaim.Desktop.Views;

/// <summary>
/// Phone backup and restore: one place for both jobs, because they run against the same
/// phone. The backup folder is remembered in Settings.
/// </summary>
internal sealed class BackupPage : UserControl
{
    /// <summary>
    /// The owning window provides the settings, the ready phone, licence and confirm prompts, the
    /// status line, progress, job running and the task record.
    /// </summary>
    private readonly MainWindow main;
    /// <summary>
    /// Backup choices. Ticking photos or otherFiles both request BackupParts.Files; otherFiles
    /// alone decides how much storage is copied.
    /// </summary>
    private readonly CheckBox photos, otherFiles, contacts, calls, calendar, texts, sortByDate;
    private readonly TextBlock whereLabel, lastLabel;
    /// <summary>
    /// Restore choices. ShowBackup enables or disables them, and RestoreAsync only honours boxes
    /// that are both ticked and enabled.
    /// </summary>
    private readonly CheckBox rFiles, rContacts, rCalls, rTexts;
    private readonly TextBlock restoreHeadline, restoreDetail;
    /// <summary>
    /// Stays disabled until ShowBackup accepts a folder, so RestoreAsync normally runs with
    /// restoreFolder set.
    /// </summary>
    private readonly Button restoreButton;

    /// <summary>The backup folder chosen, or the last one shown.</summary>
    private string? restoreFolder;

    public BackupPage(MainWindow main)
    {
        this.main = main;
        photos = new CheckBox { Content = "Photos and videos", IsChecked = true };
        otherFiles = new CheckBox { Content = "Everything else in the phone's storage (documents, downloads, music, recordings)" };
        contacts = new CheckBox { Content = "Contacts", IsChecked = true };
        calls = new CheckBox { Content = "Call history", IsChecked = true };
        calendar = new CheckBox { Content = "Calendar", IsChecked = true };
        texts = new CheckBox { Content = "Texts (with their photos and videos)", IsChecked = true };
        sortByDate = new CheckBox { Content = "Sort photos and videos into Year / Month folders" };
        whereLabel = new TextBlock { Classes = { "label" } };
        lastLabel = Ui.Muted("");
        rFiles = new CheckBox { Content = "Photos and files", IsChecked = true };
        rContacts = new CheckBox { Content = "Contacts", IsChecked = true };
        rCalls = new CheckBox { Content = "Call history", IsChecked = true };
        rTexts = new CheckBox { Content = "Texts", IsChecked = true };
        restoreHeadline = Ui.H2("No backup chosen");
        restoreDetail = Ui.Muted("Choose a Reclaim backup folder to see what's in it.");
        restoreButton = Ui.Gold("Put it on the connected phone");

        // The saved value is set before the handler is attached, so loading it does not trigger a
        // needless Settings.Save.
        sortByDate.IsChecked = main.Settings.BackupSortByDate;
        sortByDate.IsCheckedChanged += (_, _) => { main.Settings.BackupSortByDate = sortByDate.IsChecked == true; main.Settings.Save(); };

        Button change = Ui.Ghost("Change…"); change.Click += async (_, _) =>
        {
            // A cancelled picker leaves the setting alone. ShowWhere only repoints the restore
            // card if no backup has been chosen yet.
            if (await main.PickFolderAsync("Choose where phone backups are kept") is { } folder)
            { main.Settings.BackupFolder = folder; main.Settings.Save(); ShowWhere(); }
        };
        Button backUp = Ui.Primary("Back up now"); backUp.Click += async (_, _) => await BackupAsync();

        Button wifi = Ui.Ghost("Connect over Wi-Fi…");
        wifi.Click += async (_, _) => await new WifiWindow(main).ShowDialog(main);

        Button chooseBackup = Ui.Ghost("Choose backup…");
        chooseBackup.Click += async (_, _) =>
        {
            // ShowBackup checks the picked folder and either enables restore or explains that it
            // isn't a backup.
            if (await main.PickFolderAsync("Choose a phone backup folder") is { } folder) ShowBackup(folder);
        };
        restoreButton.IsEnabled = false;
        restoreButton.Click += async (_, _) => await RestoreAsync();

        Content = new ScrollViewer
        {
            Content = Ui.Stack(
                    // Backing up leads, because that is the point while there is still a phone.
                    Ui.Card(Ui.Stack(
                        new DockPanel
                        {
                            Children =
                            {
                                DockR(Ui.Row(8, wifi, backUp)),
                                Ui.Stack(Ui.H2("Back up this phone"),
                                         Pad(Ui.Muted("The first backup copies everything you tick. After that, only new "
                                                    + "or changed files are copied, so it's quick. Every file is checked "
                                                    + "against the phone before it counts as saved."), 6)),
                            },
                        },
                        Pad(new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,*"),
                            Children =
                            {
                                Ui.Stack(photos, otherFiles, sortByDate),
                                Col(Ui.Stack(contacts, calls, calendar, texts), 1),
                            },
                        }, 12),
                        Pad(new DockPanel
                        {
                            Children =
                            {
                                DockR(change),
                                whereLabel.Also(t => t.VerticalAlignment = VerticalAlignment.Center),
                            },
                        }, 12),
                        Pad(lastLabel, 6),
                        Pad(Ui.Note("Contacts, calls, calendar and texts use Reclaim's small phone helper. "
                                  + "Your usual messaging app stays in charge; nothing on the phone is changed by a backup.", "#FFF6E5"), 12)),
                        bottom: 16),

                    Ui.Card(Ui.Stack(
                        new DockPanel
                        {
                            Children =
                            {
                                DockR(Ui.Row(8, chooseBackup, restoreButton)),
                                Ui.Stack(Ui.H2("Put a backup onto a phone"),
                                         Pad(Ui.Muted("Works for the same phone or a new one. Files go back into the same "
                                                    + "folders and contacts, calls and texts are added. Anything the phone "
                                                    + "already has is skipped, and nothing on the phone is deleted or replaced."), 6)),
                            },
                        },
                        Pad(restoreHeadline, 14),
                        Pad(restoreDetail, 4),
                        Pad(Ui.Row(18, rFiles, rContacts, rCalls, rTexts), 10),
                        Pad(Ui.Note("Moving to a new phone? "
                                  + "1. Plug in the old phone and choose Back up now. "
                                  + "2. Plug in the new phone (turn on USB debugging there too). "
                                  + "3. Choose the backup here and put it on the new phone. "
                                  + "To put texts back, the phone asks once to let Reclaim's helper be the messaging "
                                  + "app for a moment; it hands it straight back.", "#EAF6F3"), 12)),
                        bottom: 0)),
        };

        // Fills both labels now. If the folder already holds a backup, this also preselects the
        // newest one for restore.
        ShowWhere();
    }

    /// <summary>Where the backups are kept: Settings if set, else Documents\Phone backups.</summary>
    private string Root => main.Settings.BackupFolder is { Length: > 0 } f && Directory.Exists(f)
        ? f
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Phone backups");

    /// <summary>Shows the current folder and the newest backup already in it.</summary>
    private void ShowWhere()
    {
        whereLabel.Text = "Backups are kept in: " + Root;
        try
        {
            // Before the first backup, the fallback folder under Documents may not exist yet.
            // BackupAsync creates it.
            if (!Directory.Exists(Root))
            {
                lastLabel.Text = "No backups here yet.";
                return;
            }
            // Each subfolder is read as a summary, and folders that aren't backups come back null
            // and are dropped by OfType. Sorting descending by LastBackupUtc puts the most recent
            // first. Summaries without a manifest sort as null, which lands last.
            var newest = Directory.EnumerateDirectories(Root)
                .Select(PhoneBackupService.ReadSummary).OfType<BackupSummary>()
                .OrderByDescending(s => s.Manifest?.LastBackupUtc).FirstOrDefault();
            // The label needs the manifest's model and date, so a newest summary without a
            // manifest still reads as no backups.
            lastLabel.Text = newest?.Manifest is { } m
                ? $"Last backup: {m.PhoneModel}, {m.LastBackupUtc.LocalDateTime:MMM d, yyyy h:mm tt}"
                  + $" · {newest.Files:N0} files ({FileTypes.FormatSize(newest.FileBytes)})"
                : "No backups here yet.";
            // A folder the user already chose is never overridden here. After ShowBackup rejects a
            // folder, restoreFolder is null again and the newest backup can be picked up.
            if (newest is not null && restoreFolder is null) ShowBackup(newest.Folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // If the folder can't be listed, the label is blanked instead of letting the error
            // escape the constructor or a click handler.
            lastLabel.Text = "";
        }
    }

    /// <summary>
    /// Maps the backup boxes to flags. With only otherFiles ticked, the result is Files; the wider
    /// scope comes from BackupAsync's options, not from here.
    /// </summary>
    private BackupParts Parts()
    {
        BackupParts parts = BackupParts.None;
        if (photos.IsChecked == true || otherFiles.IsChecked == true) parts |= BackupParts.Files;
        if (contacts.IsChecked == true) parts |= BackupParts.Contacts;
        if (calls.IsChecked == true) parts |= BackupParts.CallHistory;
        if (calendar.IsChecked == true) parts |= BackupParts.Calendar;
        if (texts.IsChecked == true) parts |= BackupParts.Texts;
        return parts;
    }

    private async Task BackupAsync()
    {
        BackupParts parts = Parts();
        // An empty selection stops before any phone work is started.
        if (parts == BackupParts.None) { main.Status = "Tick what to back up."; return; }

        AndroidDevice phone;
        // Connection problems of these two kinds become a status message. Any other exception goes
        // up to the click handler.
        try { phone = await main.ReadyPhoneAsync(); }
        catch (Exception e) when (e is IOException or TimeoutException) { main.Status = e.Message; return; }
        if (!await main.RequireLicenseAsync("Backing up a phone", phone)) return;

        // Once otherFiles is ticked, the scope is AllPhoneStorage whatever the photos box says.
        // The photos box only matters when otherFiles is unticked.
        BackupOptions options = new(parts,
            otherFiles.IsChecked == true ? BackupFileScope.AllPhoneStorage : BackupFileScope.PhotosAndVideos,
            sortByDate.IsChecked == true);
        // Root is read once before the job, so changing the folder during a run does not move
        // where it writes.
        string root = Root;

        await main.RunAsync(async ct =>
        {
            Directory.CreateDirectory(root);

            // Contacts, calls, calendar and texts need the phone side helper. Start it only when it
            // will be used, and carry on without it rather than failing the whole backup.
            IPhoneDataSource? data = null;
            ITextsHelper? textsHelper = null;
            // The helper is only started when at least one non-file part is ticked. A files-only
            // backup never touches it.
            if ((parts & (BackupParts.Contacts | BackupParts.CallHistory | BackupParts.Calendar | BackupParts.Texts)) != 0)
            {
                try
                {
                    (TextsHelperClient client, _) = await main.ConnectHelperAsync(ct);
                    // The helper must confirm data support before it is handed to the backup as
                    // the data and texts source.
                    await client.EnsureDataSupportAsync(ct);
                    data = client;
                    textsHelper = client;
                }
                catch (IOException e)
                {
                    // Only IOException is absorbed. With data and texts left null, the service
                    // backs up files alone. This status line is later replaced by progress and the
                    // final summary.
                    main.Status = "The phone helper didn't start (" + e.Message + "). Backing up files only.";
                }
            }

            Progress<ExportProgress> progress = new(p =>
            {
                // A percentage is reported only for multi-item steps, so 250 of 1000 shows 25 and
                // single-item steps leave the bar alone.
                if (p.Total > 1) main.ReportProgress(p.Completed * 100.0 / p.Total);
                main.Status = "Backing up · " + p.Name + (p.Total > 1 ? $" ({p.Completed:N0} of {p.Total:N0})" : "");
            });
            // The service gets the phone's serial and model, plus whichever helper sources
            // connected.
            BackupReport report = await new PhoneBackupService(main.Adb)
                .BackupAsync(new BackupSources(phone.Serial, phone.Model, data, textsHelper), root, options, progress, ct);

            // Only ticked parts are listed. For example, files and contacts give "120 new files
            // (…), 3,400 already saved, 812 contacts." Failed files are mentioned only when there
            // are some.
            string summary = $"{report.FilesCopied:N0} new files ({FileTypes.FormatSize(report.BytesCopied)}), {report.FilesAlreadySaved:N0} already saved"
                           + (parts.HasFlag(BackupParts.Contacts) ? $", {report.Contacts:N0} contacts" : "")
                           + (parts.HasFlag(BackupParts.CallHistory) ? $", {report.Calls:N0} calls" : "")
                           + (parts.HasFlag(BackupParts.Calendar) ? $", {report.Events:N0} events" : "")
                           + (parts.HasFlag(BackupParts.Texts) ? $", {report.Conversations:N0} conversations" : "")
                           + (report.FilesFailed > 0 ? $". {report.FilesFailed:N0} files couldn't be copied and will be tried next time" : "") + ".";
            // Cancellation wins over a full drive, and a full drive wins over success. The first
            // warning is added only when no file failed, because the failure note already explains
            // the shortfall.
            main.Status = (report.Cancelled ? "Stopped. What finished is saved: "
                         : report.StoppedForSpace ? "Stopped, the drive is full: "
                         : "Backed up: ") + summary
                        + (report.Warnings.Count > 0 && report.FilesFailed == 0 ? " " + report.Warnings[0] : "");
            main.RecordTask("Backed up phone", phone.Model, summary, report.Folder);
            // ShowWhere refreshes the last-backup line. ShowBackup then makes this run's folder
            // the restore choice, even if another one was chosen before.
            ShowWhere();
            ShowBackup(report.Folder);
        }, showProgress: true);
    }

    /// <summary>Reads <paramref name="folder"/> as a backup and lists what is in it.</summary>
    private void ShowBackup(string folder)
    {
        // A null summary means the folder isn't treated as a backup. Clearing restoreFolder and
        // the button keeps RestoreAsync from using a stale folder.
        BackupSummary? summary = PhoneBackupService.ReadSummary(folder);
        if (summary is null)
        {
            restoreFolder = null;
            restoreButton.IsEnabled = false;
            restoreHeadline.Text = "That isn't a Reclaim backup";
            restoreDetail.Text = "Choose the phone's folder inside your backups folder (it holds reclaim-backup.json).";
            return;
        }

        // The summary's own folder is stored, not the argument, so restore uses whatever path
        // ReadSummary settled on.
        restoreFolder = summary.Folder;
        restoreButton.IsEnabled = true;
        // Without a manifest, the folder's name stands in as the headline.
        restoreHeadline.Text = summary.Manifest is { } m
            ? $"{m.PhoneModel} · backed up {m.LastBackupUtc.LocalDateTime:MMM d, yyyy}"
            : Path.GetFileName(summary.Folder);
        List<string> holds = [$"{summary.Files:N0} files ({FileTypes.FormatSize(summary.FileBytes)})"];
        if (summary.HasContacts) holds.Add("contacts");
        if (summary.HasCalls) holds.Add("call history");
        // The calendar is only listed, not restored: there is no restore box for it, and the user
        // is sent to calendar.ics instead.
        if (summary.HasCalendar) holds.Add("calendar (open calendar.ics in your calendar app to add it)");
        if (summary.TextsFolder is not null) holds.Add($"{summary.Conversations:N0} text conversations");
        restoreDetail.Text = "Holds " + string.Join(", ", holds) + ".";

        // Only the enabled state changes, and ticks carry over between backups, which is why
        // RestoreAsync checks IsEnabled too. rFiles is always left enabled.
        rContacts.IsEnabled = summary.HasContacts;
        rCalls.IsEnabled = summary.HasCalls;
        rTexts.IsEnabled = summary.TextsFolder is not null;
    }

    private async Task RestoreAsync()
    {
        // The button is disabled without a folder, so this mainly guards against being called
        // directly.
        if (restoreFolder is null) return;
        BackupParts parts = BackupParts.None;
        if (rFiles.IsChecked == true) parts |= BackupParts.Files;
        if (rContacts.IsChecked == true && rContacts.IsEnabled) parts |= BackupParts.Contacts;
        if (rCalls.IsChecked == true && rCalls.IsEnabled) parts |= BackupParts.CallHistory;
        if (rTexts.IsChecked == true && rTexts.IsEnabled) parts |= BackupParts.Texts;
        // Unticked boxes, or ticked boxes disabled for this backup, can add up to nothing, and
        // then no phone work starts.
        if (parts == BackupParts.None) { main.Status = "Tick what to put back."; return; }

        AndroidDevice phone;
        try { phone = await main.ReadyPhoneAsync(); }
        catch (Exception e) when (e is IOException or TimeoutException) { main.Status = e.Message; return; }
        if (!await main.RequireLicenseAsync("Restoring a backup", phone)) return;
        // The user must confirm on the named target phone before anything is copied. Declining
        // ends the restore quietly.
        if (!await main.ConfirmAsync("Put this backup on the phone?",
                "Copying to " + phone.Model + ". Files go into their original folders and are checked after copying. "
              + "Contacts, calls and texts the phone already has are skipped. Nothing on the phone is deleted or replaced.",
                "Start"))
            return;

        // The folder is copied now, so choosing another backup while the job runs cannot change
        // what is restored.
        string folder = restoreFolder;
        await main.RunAsync(async ct =>
        {
            IPhoneRestoreTarget? target = null;
            // Calendar is never requested here. Unlike the backup, a helper that fails to start is
            // not caught here, so the whole restore fails through RunAsync.
            if ((parts & (BackupParts.Contacts | BackupParts.CallHistory | BackupParts.Texts)) != 0)
            {
                (TextsHelperClient client, _) = await main.ConnectHelperAsync(ct);
                await client.EnsureDataSupportAsync(ct);
                target = client;
            }

            Progress<ExportProgress> progress = new(p =>
            {
                // The same progress rule as the backup: a percentage appears only when a step has
                // more than one item.
                if (p.Total > 1) main.ReportProgress(p.Completed * 100.0 / p.Total);
                main.Status = "Restoring · " + p.Name + (p.Total > 1 ? $" ({p.Completed:N0} of {p.Total:N0})" : "");
            });
            RestoreReport report = await new PhoneRestoreService(main.Adb)
                .RestoreAsync(phone.Serial, folder, new RestoreOptions(parts), target, progress, ct);

            // Failed files and failed texts are added into one count. With 2 failed files and 3
            // failed texts, the summary says 5 items couldn't be put back.
            string summary = $"{report.FilesRestored:N0} files put back ({report.FilesAlreadyThere:N0} were already there)"
                           + (parts.HasFlag(BackupParts.Contacts) ? $", {report.Contacts.Added:N0} contacts added" : "")
                           + (parts.HasFlag(BackupParts.CallHistory) ? $", {report.Calls.Added:N0} calls" : "")
                           + (parts.HasFlag(BackupParts.Texts) ? $", {report.Messages.Added:N0} texts" : "")
                           + (report.FilesFailed + report.Messages.Failed > 0 ? $". {report.FilesFailed + report.Messages.Failed:N0} items couldn't be put back" : "") + ".";
            // Unlike the backup, the first warning is always added, even when items failed.
            main.Status = (report.Cancelled ? "Stopped. " : "Done. ") + summary
                        + (report.Warnings.Count > 0 ? " " + report.Warnings[0] : "");
            main.RecordTask("Restored a backup", phone.Model, summary, folder);
        }, showProgress: true);
    }

    /// <summary>
    /// These helpers set the attached layout value or margin and return the same control, so they
    /// can be used inline in the layout initialisers above.
    /// </summary>
    private static Control Col(Control c, int col) { Grid.SetColumn(c, col); return c; }
    private static Control Pad(Control c, double top) { c.Margin = new(0, top, 0, 0); return c; }
    private static Control DockR(Control c) { DockPanel.SetDock(c, Dock.Right); return c; }
}
