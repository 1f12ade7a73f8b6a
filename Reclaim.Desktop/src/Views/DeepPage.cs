/*
 * Runs a read-only permission check on the first authorized Android device and shows the outcome
 * as a headline, photo and message panels, and a technical summary. The constructor builds the
 * layout and wires the buttons. CheckAsync runs inside main.RunAsync, picks a device, asks
 * main.Adb for the access result, and rewrites every status text block from it. The result and the
 * device are kept in fields, and ExportAsync saves a report only when both are set. If the check
 * throws, a finally block marks the headline as incomplete.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Reclaim.Core;

namespace Reclaim.Desktop.Views;

/// <summary>Advanced, read-only access checks. It does not extract erased space or private databases.</summary>
internal sealed class DeepPage : UserControl
{
    /// <summary>
    /// Used to run the check, set status text, navigate, refresh devices, record tasks and save
    /// reports.
    /// </summary>
    private readonly MainWindow main;
    /// <summary>
    /// Kept as fields because CheckAsync rewrites their Text after a check, replacing the
    /// placeholder wording set in the constructor.
    /// </summary>
    private readonly TextBlock headline, summary, photoStatus, photoDetail, messageStatus, messageDetail, technical;
    /// <summary>
    /// Null until a check call returns. It is cleared at the start of each check, so ExportAsync
    /// refuses to save while a new check is running or after one fails before the result arrives.
    /// </summary>
    private PhoneRecoveryAccess? access;
    /// <summary>
    /// The device from the most recent check. It is not cleared when a new check starts.
    /// </summary>
    private AndroidDevice? device;

    public DeepPage(MainWindow main)
    {
        this.main = main;
        headline = Ui.H2("Not checked yet");
        summary = Ui.Muted("Check the phone's access level before trying anything deeper.");
        photoStatus = new() { Text = "Access not checked", FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        photoDetail = Ui.Muted("A deleted-file scan needs access beyond the phone's normal shared files.");
        messageStatus = new() { Text = "Access not checked", FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        messageDetail = Ui.Muted("Deleted messages need the app's own recovery feature, a backup made before deletion, or an accessible database copy.");
        technical = new() { TextWrapping = TextWrapping.Wrap, Classes = { "label" }, Text = "No permission checks have been run." };

        var check = Ui.Primary("Check recovery access");
        check.Click += async (_, _) => await CheckAsync();
        var export = Ui.Ghost("Save access report…");
        export.Click += async (_, _) => await ExportAsync();
        var goDeleted = Ui.Ghost("Go to Deleted items");
        goDeleted.Click += (_, _) => main.Navigate("deleted");
        var learn = Ui.Ghost("How phone encryption works ↗");
        learn.Click += (_, _) => MainWindow.OpenUrl("https://source.android.com/docs/security/features/encryption/file-based");

        // A header card with the check button docked right, then a two-column grid whose middle
        // column is a 16-unit gutter, an explanation card, and a technical card with the export
        // button.
        Content = new ScrollViewer
        {
            Content = Ui.Stack(
                Ui.Card(new DockPanel { Children = { DockR(check), Ui.Stack(headline, Pad(summary, 8)) } }, 16),
                new Grid { ColumnDefinitions = new("*,16,*"), Children =
                {
                    Ui.Card(Ui.Stack(Eyebrow("PHOTOS & VIDEOS"), Pad(photoStatus, 6), Pad(photoDetail, 8)), 0),
                    Col(Ui.Card(Ui.Stack(Eyebrow("TEXTS & CHATS"), Pad(messageStatus, 6), Pad(messageDetail, 8)), 0), 2)
                }}.WithMarginBottom(16),
                Ui.Card(Ui.Stack(Ui.H2("Why most phones say no"), Pad(Ui.Muted("Modern Android phones encrypt everything, and erased space can't be decrypted. Without special access, recovery tools can only reach files that still exist: trash folders, backups and copies. Start with Deleted items, then any computer or cloud backups."), 8), Pad(Ui.Row(8, goDeleted, learn), 14)), 16),
                Ui.Card(Ui.Stack(new DockPanel { Children = { DockR(export), Ui.H2("Technical details") } }, Pad(technical, 10)), 0))
        };
    }

    /// <summary>
    /// Small coloured caption shown above each panel's status line.
    /// </summary>
    private static TextBlock Eyebrow(string text) => new() { Text = text, FontSize = 10.5, FontWeight = FontWeight.SemiBold, Foreground = Ui.Brush("#087E78") };

    private async Task CheckAsync()
    {
        // Runs with showProgress set to false. The cancellation token is passed to the device
        // refresh and the access check.
        await main.RunAsync(async ct =>
        {
            access = null;
            headline.Text = "Checking the phone connection…";
            summary.Text = "Only permissions and encryption settings are checked.";
            var complete = false;
            try
            {
                // Takes the first authorized device from the refreshed list. If none is found, the
                // throw leaves complete false, so the finally block shows the incomplete headline.
                device = (await main.RefreshDevicesAsync(ct)).FirstOrDefault(d => d.IsAuthorized)
                    ?? throw new InvalidOperationException("No ready phone found. Unlock the phone, approve USB debugging, then try again.");
                main.Status = $"Checking recovery access on {device.Model}…";
                var result = await main.Adb.CheckRecoveryAccessAsync(device.Serial, ct);
                access = result;
                // Either flag is enough for the cautious "some access" headline. For example,
                // unreadable userdata with a readable message folder still gives "Some access
                // found".
                headline.Text = result.StandardUserdataReadable || result.AnyMessageDirectoryReadable
                    ? "Some access found — recovery isn't guaranteed"
                    : "Deep scanning isn't possible on this phone connection";
                summary.Text = $"{device.Model} uses {result.EncryptionType} encryption ({result.EncryptionState}). " + (result.StandardUserdataReadable
                    ? "A raw storage path is readable, but this version can't copy or decrypt it."
                    : "Raw storage isn't readable over USB, which is normal for a phone that hasn't been modified.");
                photoStatus.Text = result.StandardUserdataReadable ? "A raw storage path is readable" : "Deleted-photo scanning isn't available";
                photoDetail.Text = result.StandardUserdataReadable
                    ? "Permission was seen at a standard storage path. That doesn't mean its contents can be decrypted. Raw copying and erased-space recovery aren't part of this version."
                    : "The phone's raw storage can't be read over this connection, so erased space can't be scanned. Searching more folders would still only find files that exist.";
                messageStatus.Text = result.AnyMessageDirectoryReadable ? "A message database folder is reachable" : "Message databases aren't reachable";
                messageDetail.Text = result.AnyMessageDirectoryReadable
                    ? "A folder was reachable, but no contents were read. A reachable folder alone doesn't mean deleted texts can be recovered."
                    : "The Google Messages and phone text databases can't be read over USB. The app's trash or a backup from before the deletion may still help.";
                // Lists the two message-folder flags separately, while the panels above use the
                // combined AnyMessageDirectoryReadable. The check time is converted to local time
                // in the general short format.
                technical.Text = $"{device.Model} · checked {result.CheckedUtc.LocalDateTime:g}\nADB user ID: {result.AdbUserId}\nEncryption: {result.EncryptionType} / {result.EncryptionState}\nRaw userdata readable: {result.StandardUserdataReadable}\nGoogle Messages database folder readable: {result.GoogleMessagesDirectoryReadable}\nTelephony database folder readable: {result.TelephonyDirectoryReadable}\n\nScope: permission checks at standard paths in the main profile. No sectors, message text or private databases were read.";
                main.Status = "Access check finished. Nothing on the phone was changed.";
                main.RecordTask("Checked recovery access", device.Model, headline.Text);
                // Set only after every text update and RecordTask succeed, so a failure at any
                // earlier step triggers the incomplete message.
                complete = true;
            }
            finally
            {
                // Also runs on cancellation. Only the headline and summary are replaced, so the
                // panels keep whatever text they held when the failure happened.
                if (!complete)
                {
                    headline.Text = "Access check incomplete";
                    summary.Text = "See the status below. A failed check doesn't mean your data is unrecoverable.";
                }
            }
        }, showProgress: false);
    }

    private async Task ExportAsync()
    {
        // Both fields are needed because the report combines the device identity with the stored
        // access result.
        if (access is null || device is null)
        {
            main.Status = "Run the access check first.";
            return;
        }
        // The anonymous object includes the device serial, which is why the dialog title warns
        // about an identifier. Photo and message status are copied from the on-screen text.
        await main.SaveReportAsync("Save the recovery access report (includes a device identifier)", "reclaim-recovery-access.json", new
        {
            App = "Syvalix Phone Reclaim",
            Model = device.Model,
            Serial = device.Serial,
            Access = access,
            Scope = "Permission checks at standard userdata and personal profile 0 database paths only. No private data or raw sectors read.",
            PhotoStatus = photoStatus.Text,
            MessageStatus = messageStatus.Text,
            PrivateDataRead = false
        });
    }

    /// <summary>
    /// Places c in the given grid column and replaces its whole margin only when left is positive.
    /// The layout uses column 2 to skip the gutter column.
    /// </summary>
    private static Control Col(Control c, int col, double left = 0) { Grid.SetColumn(c, col); if (left > 0) c.Margin = new(left, 0, 0, 0); return c; }
    /// <summary>
    /// Replaces the entire margin with a top-only value, discarding any earlier margin.
    /// </summary>
    private static Control Pad(Control c, double top) { c.Margin = new(0, top, 0, 0); return c; }
    /// <summary>
    /// Docks c to the right. It must come before the fill child, because a DockPanel fills its last
    /// child by default.
    /// </summary>
    private static Control DockR(Control c) { DockPanel.SetDock(c, Dock.Right); return c; }
}
