/*
 * Runs full backup and restore cycles through PhoneBackupService and PhoneRestoreService, with
 * each phone being a folder under a per-test temp directory. Phone writes the given files and
 * calls SamplePhone, keeping the returned AdbService in the adb field; StartHelper then opens the
 * helper that serves contacts, calls, calendar and texts. The main test backs up three times into
 * one root, checking reuse by hash and renamed copies, then restores onto a second phone twice
 * without overwriting existing files. Another test checks ReadSummary on a folder that is not a
 * backup and on a damaged index.
 */
using System.Text.Json;
using Reclaim.Core;
using Xunit;
using static Reclaim.Tests.Phones;

namespace Reclaim.Tests;

/// <summary>Phone backup and restore, as the Backup page runs them behind the licence check; phones are
/// folders served by stubs/adb and stubs/phone-helper.</summary>
[Collection("RECLAIM_PHONE")]
public sealed class BackupTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("backup").FullName;
    /// <summary>
    /// Set by Phone, so each test must call Phone before using it; a later Phone call replaces it
    /// with the new phone's service.
    /// </summary>
    AdbService adb = null!;
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>A phone folder with the sample phone.json and the given files under sdcard/ and helper/.</summary>
    string Phone(string name, params (string Path, string Text)[] files)
    {
        var phone = Path.Combine(dir, name);
        // Texts use single quotes so the JSON fits in C# literals; every one becomes a double
        // quote before writing, so file text cannot hold a real apostrophe.
        foreach (var (p, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(phone, p))!);
            File.WriteAllText(Path.Combine(phone, p), text.Replace('\'', '"'));
        }
        // SamplePhone comes from Phones through the static using; its AdbService is kept for the
        // next backup or restore.
        adb = SamplePhone(phone);
        return phone;
    }

    [Fact]
    public async Task BackupTwiceThenRestoreOntoAnotherPhoneWithoutOverwriting()
    {
        var old = Phone("old",
            ("sdcard/DCIM/Camera/a.jpg", "photo"), ("sdcard/Download/doc.pdf", "first"),
            ("helper/contacts.json", "[{'rawId':1,'contactId':1,'displayName':'Ann Lee','given':'Ann','family':'Lee','phones':[{'number':'+1555','type':'mobile'}]}]"),
            ("helper/calls.json", "[{'id':1,'number':'+1555','name':'Ann Lee','date':1700000000000,'duration':60,'type':'incoming'}]"),
            ("helper/events.json", "[{'id':1,'title':'Lunch','start':1700000000000,'end':null,'allDay':false}]"),
            ("helper/threads.json", "[{'id':1,'addresses':['+1555']}]"),
            ("helper/messages.json", "[{'kind':'sms','id':1,'threadId':1,'address':'+1555','box':'received','date':1700000000000,'body':'hi'}]"));
        var root = Path.Combine(dir, "backups");
        // Every part and all phone storage; the third run narrows this to files only.
        var all = new BackupOptions(BackupParts.Files | BackupParts.Contacts | BackupParts.CallHistory | BackupParts.Calendar | BackupParts.Texts,
            BackupFileScope.AllPhoneStorage);
        BackupReport r;
        // The helper is disposed at the end of this block, so the second run has to work without
        // it.
        await using (var helper = await StartHelper(adb))
        {
            await helper.EnsureDataSupportAsync(default);
            r = await new PhoneBackupService(adb).BackupAsync(new BackupSources(Serial, "Pixel 7", helper, helper), root, all, null, default);
        }
        // Tuple order is copied, already saved, failed, contacts, calls, events, conversations:
        // two files copied and one of each helper item.
        Assert.Equal((2, 0, 0, 1, 1, 1, 1), (r.FilesCopied, r.FilesAlreadySaved, r.FilesFailed, r.Contacts, r.Calls, r.Events, r.Conversations));
        Assert.Equal("photo", File.ReadAllText(Path.Combine(r.Folder, "Files", "DCIM", "Camera", "a.jpg")));
        Assert.Contains("Ann Lee", File.ReadAllText(Path.Combine(r.Folder, "Contacts", "contacts.vcf")));
        // One report file is expected in Reports after this run.
        Assert.Single(Directory.GetFiles(Path.Combine(r.Folder, "Reports")));
        var summary = PhoneBackupService.ReadSummary(r.Folder)!;
        // The summary read back from disk must agree with the run: two files, contacts and calls
        // present, one conversation.
        Assert.Equal((2, true, true, 1), (summary.Files, summary.HasContacts, summary.HasCalls, summary.Conversations));

        // Second run: a.jpg only got a new date (same bytes, reused by hash), doc.pdf really changed,
        // new.txt is new. Without the helper the other parts only leave a warning.
        File.SetLastWriteTimeUtc(Path.Combine(old, "sdcard/DCIM/Camera/a.jpg"), new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc));
        File.WriteAllText(Path.Combine(old, "sdcard/Download/doc.pdf"), "second");
        File.WriteAllText(Path.Combine(old, "sdcard/Download/new.txt"), "new");
        // With both helper sources null, files still back up and the other selected parts only add
        // a warning mentioning the phone helper.
        r = await new PhoneBackupService(adb).BackupAsync(new BackupSources(Serial, "Pixel 7", null, null), root, all, null, default);
        // a.jpg counts as already saved, while doc.pdf and new.txt are copied, giving (2, 1, 0).
        Assert.Equal((2, 1, 0), (r.FilesCopied, r.FilesAlreadySaved, r.FilesFailed));
        Assert.Equal("first", File.ReadAllText(Path.Combine(r.Folder, "Files", "Download", "doc.pdf")));
        // The changed doc.pdf does not replace the earlier copy; it is saved beside it as doc
        // (2).pdf.
        Assert.Equal("second", File.ReadAllText(Path.Combine(r.Folder, "Files", "Download", "doc (2).pdf")));
        Assert.Contains(r.Warnings, w => w.Contains("phone helper"));
        // A third run finds everything current.
        r = await new PhoneBackupService(adb).BackupAsync(new BackupSources(Serial, "Pixel 7", null, null), root,
            new BackupOptions(BackupParts.Files, BackupFileScope.AllPhoneStorage), null, default);
        // a.jpg, doc.pdf and new.txt all match what is already saved, so nothing is copied.
        Assert.Equal((0, 3), (r.FilesCopied, r.FilesAlreadySaved));

        // The new phone already has its own doc.pdf: it stays, and the backup's copy takes another name.
        var fresh = Phone("new", ("sdcard/Download/doc.pdf", "mine"));
        RestoreReport rr;
        await using (var helper = await StartHelper(adb))
        {
            await helper.EnsureDataSupportAsync(default);
            // Calendar is left out of the restore options, so no event count is checked.
            rr = await new PhoneRestoreService(adb).RestoreAsync(Serial, r.Folder,
                new RestoreOptions(BackupParts.Files | BackupParts.Contacts | BackupParts.CallHistory | BackupParts.Texts), helper, null, default);
        }
        // Three files are restored: a.jpg, new.txt and the backup's doc.pdf under a new name; the
        // phone's own doc.pdf is not counted as already there.
        Assert.Equal((3, 0, 0, 1, 1, 1), (rr.FilesRestored, rr.FilesAlreadyThere, rr.FilesFailed, rr.Contacts.Added, rr.Calls.Added, rr.Messages.Added));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(fresh, "sdcard/Download/doc.pdf")));
        // The renamed copy holds "second", the latest backed-up version.
        Assert.Equal("second", File.ReadAllText(Path.Combine(fresh, "sdcard/Download/doc (restored 2).pdf")));
        Assert.Equal("photo", File.ReadAllText(Path.Combine(fresh, "sdcard/DCIM/Camera/a.jpg")));
        Assert.Equal("hi", JsonDocument.Parse(File.ReadAllText(Path.Combine(fresh, "helper/messages.json"))).RootElement[0].GetProperty("body").GetString());
        // No .reclaim-* files may be left anywhere under the phone's storage after the restore.
        Assert.Empty(Directory.GetFiles(Path.Combine(fresh, "sdcard"), ".reclaim-*", SearchOption.AllDirectories));

        // Again: everything is already there and nothing changes.
        rr = await new PhoneRestoreService(adb).RestoreAsync(Serial, r.Folder, new RestoreOptions(BackupParts.Files), null, null, default);
        // A files-only repeat finds all three files already present and copies nothing.
        Assert.Equal((0, 3), (rr.FilesRestored, rr.FilesAlreadyThere));
    }

    [Fact]
    public void AFolderThatIsNoBackupGivesNoSummary()
    {
        // A folder without the index file gives null.
        Assert.Null(PhoneBackupService.ReadSummary(dir));
        // An index that is not valid JSON still yields a summary with no manifest and zero files,
        // and the bad file is kept under a .damaged- name.
        File.WriteAllText(Path.Combine(dir, PhoneBackupService.IndexName), "{oops");
        var s = PhoneBackupService.ReadSummary(dir)!;
        Assert.Equal((null, 0), (s.Manifest, s.Files));
        Assert.Single(Directory.GetFiles(dir, "*.damaged-*"));
    }
}
