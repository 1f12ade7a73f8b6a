using System.Security.Cryptography;
using Reclaim.Core;
using Xunit;
using static Reclaim.Tests.Phones;

namespace Reclaim.Tests;

/// <summary>The Recover, Deleted items, Deep scan and Free up space jobs, and the rules under them; phone jobs run stubs/adb on a phone folder laid out in a temp folder.</summary>
[Collection("RECLAIM_PHONE")]
public sealed class FilesTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("files").FullName;
    readonly string phone, saveTo;
    readonly AdbService adb;
    public void Dispose() => Directory.Delete(dir, true);

    public FilesTests()
    {
        phone = Path.Combine(dir, "phone"); saveTo = Path.Combine(dir, "saved");
        adb = SamplePhone(phone);
    }

    string OnPhone(string relative, string text = "photo") => Put(Path.Combine("phone", "sdcard", relative), text);

    static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    string Put(string relative, string text = "x")
    {
        var path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void SafeRelativePathStaysBelowAndIsWithinNeedsARealChild()
    {
        Assert.Equal(Path.Combine("sdcard", "DCIM", "a_b_.jpg"), RecoveryService.SafeRelativePath("/sdcard/../DCIM/./a:b?.jpg"));
        Assert.Equal("x", RecoveryService.SafeRelativePath(@"..\..\x"));
        Assert.Equal("", RecoveryService.SafeRelativePath("/../"));
        Assert.True(RecoveryService.IsWithin(Path.Combine(dir, "a", "..b"), dir));
        Assert.False(RecoveryService.IsWithin(dir, dir));
        Assert.False(RecoveryService.IsWithin(Path.Combine(dir, "..", "x"), dir));
        Assert.False(RecoveryService.IsWithin(dir + "x", dir));
    }

    [Theory]
    [InlineData("DCIM/.Trash/a.jpg", "Trash candidate", RecoveryCategory.PhotosVideos)]
    [InlineData("Pictures/.trashed-1700000000-b.pdf", "Trash candidate", RecoveryCategory.Documents)]
    [InlineData(".recycle/old.apk", "Trash candidate", RecoveryCategory.Apps)]
    [InlineData("Download/game.apk", "App package / backup", RecoveryCategory.Apps)]
    [InlineData("SMSBackupRestore/sms-2024.xml", "Possible message backup", RecoveryCategory.Messages)]
    [InlineData("WhatsApp/Databases/msgstore.db.crypt14", "Encrypted WhatsApp backup — messages not read", RecoveryCategory.Messages)]
    [InlineData("Backups/phone.zip", "Possible backup archive", RecoveryCategory.OtherFiles)]
    [InlineData("DCIM/Camera/a.jpg", null, null)]
    [InlineData("Download/photos.zip", null, null)]
    [InlineData("DCIM/.trashed--a.jpg", null, null)]
    public void DeletedItemClassifierSortsCandidates(string relative, string? evidence, RecoveryCategory? category)
    {
        var found = DeletedItemClassifier.Classify(new RecoverableFile { SourcePath = "/sdcard/" + relative, RelativePath = relative, Size = 5 });
        Assert.Equal(evidence, found?.Evidence);
        Assert.Equal(category, found?.RecoveryCategory);
        if (found is not null) Assert.Equal(5, found.Size);
    }

    [Fact]
    public async Task FolderScannerListsFilesAndSkipsLinks()
    {
        var root = Path.Combine(dir, "scan");
        Put("scan/b/Two.txt"); Put("scan/a.jpg", "12345");
        Directory.CreateSymbolicLink(Path.Combine(root, "loop"), root);
        File.CreateSymbolicLink(Path.Combine(root, "b", "link.jpg"), Path.Combine(root, "a.jpg"));
        var result = await FolderScanner.ScanAsync(root, null, default);
        Assert.Equal(["a.jpg", Path.Combine("b", "Two.txt")], result.Files.Select(f => f.RelativePath));
        Assert.Equal(5, result.Files[0].Size);
        Assert.Equal(2, result.Warnings.Count(w => w.StartsWith("Skipped link: ")));

        await Assert.ThrowsAsync<IOException>(() => FolderScanner.ScanAsync(Path.Combine(root, "loop"), null, default));
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => FolderScanner.ScanAsync(Path.Combine(root, "gone"), null, default));
    }

    [Fact]
    public async Task SnapshotFiltersAndSurvivesSaveAndOpen()
    {
        RecoverableFile F(string rel) => new() { SourcePath = "/sdcard/" + rel, RelativePath = rel, Size = 10, Modified = DateTimeOffset.UnixEpoch };
        var snapshot = new FileSearchSnapshot(new RecoverySource(SourceKind.Device, "S1", "Pixel: 7"), DateTimeOffset.Now,
            new ScanResult([F("DCIM/Camera/A.JPG"), F("Documents/tax.pdf"), F("Documents/notes.txt"), F("Download/README")], ["one warning"]));
        Assert.Equal(["DCIM/Camera/A.JPG"], snapshot.Filter(" camera ", null, false, null).Select(f => f.RelativePath));
        Assert.Equal(2, snapshot.Filter("", FileKind.Document, false, null).Count);
        Assert.Equal(["Documents/tax.pdf"], snapshot.Filter(null, null, true, null).Select(f => f.RelativePath));
        Assert.Equal(["DCIM/Camera/A.JPG"], snapshot.Filter(null, null, false, ".jpg").Select(f => f.RelativePath));
        Assert.Equal(["Download/README"], snapshot.Filter(null, null, false, "").Select(f => f.RelativePath));

        await snapshot.SaveAsync(saveTo);
        var pruned = snapshot with { Results = snapshot.Results with { Files = snapshot.Results.Files.Skip(1).ToArray() } };
        await pruned.SaveAsync(saveTo);
        var saved = Assert.Single(Directory.GetFiles(saveTo, "*.reclaimscan"));
        var back = await FileSearchSnapshot.OpenAsync(saved, default);
        Assert.Equal(snapshot.Source, back.Source);
        Assert.Equal(snapshot.ScannedAt, back.ScannedAt);
        Assert.Equal(["one warning"], back.Results.Warnings);
        Assert.Equal(pruned.Results.Files.Select(f => (f.SourcePath, f.Size, f.Modified, f.Origin)), back.Results.Files.Select(f => (f.SourcePath, f.Size, f.Modified, f.Origin)));
        await Assert.ThrowsAsync<InvalidDataException>(() => FileSearchSnapshot.OpenAsync(Put("bad.reclaimscan", "{"), default));
    }

    [Fact]
    public async Task SaveSelectedFilesCopiesAndVerifiesPhoneAndFolderFiles()
    {
        OnPhone("DCIM/Camera/a.jpg", "one"); OnPhone("Documents/tax.pdf", "two");
        var found = await adb.ScanAsync(Serial);
        var report = await new RecoveryService(adb).ExportAsync(new RecoverySource(SourceKind.Device, Serial, "Pixel 7"), found.Files, saveTo, null, default);
        Assert.Equal((2, 0, false), (report.Saved, report.Failed, report.Cancelled));
        Assert.Equal("one", File.ReadAllText(Path.Combine(report.Folder, "DCIM", "Camera", "a.jpg")));
        Assert.Equal("Camera", report.Files[0].SourceFolder);
        Assert.True(File.Exists(Path.Combine(phone, "sdcard", "Documents", "tax.pdf")));

        var folder = await FolderScanner.ScanAsync(Path.Combine(phone, "sdcard"), null, default);
        report = await new RecoveryService(adb).ExportAsync(new RecoverySource(SourceKind.Folder, phone, "copy"), [.. folder.Files,
            new RecoverableFile { SourcePath = Path.Combine(dir, "gone.txt"), RelativePath = "gone.txt" }], saveTo, null, default);
        Assert.Equal((2, 1), (report.Saved, report.Failed));
        Assert.Equal(Sha(Path.Combine(report.Folder, "Documents", "tax.pdf")), report.Files.Single(f => f.Source.EndsWith("tax.pdf")).Sha256);
        Assert.True(File.Exists(Path.Combine(report.Folder, "recovery-report.json")));
    }

    [Fact]
    public async Task MoveOffPhoneDeletesOnlyVerifiedCopiesAndNeverOutsideSharedStorage()
    {
        OnPhone("DCIM/Camera/a.jpg", "one"); OnPhone("Download/b.pdf", "two");
        var files = (await adb.ScanAsync(Serial)).Files;
        var report = await new PhoneSpaceService(adb).CopyToComputerAsync(Serial, files, saveTo, true, null, default);
        Assert.Equal((2, 2, 0), (report.Copied, report.Deleted, report.Failed));
        Assert.Equal("two", File.ReadAllText(Path.Combine(report.Folder, "Download", "b.pdf")));
        Assert.Empty(await adb.ScanAsync(Serial) is var left ? left.Files : []);
        await Assert.ThrowsAsync<ArgumentException>(() => new PhoneSpaceService(adb).CopyToComputerAsync(Serial,
            [new RecoverableFile { SourcePath = "/data/app/com.whatsapp/base.apk", RelativePath = "base.apk" }], saveTo, true, null, default));
        Assert.True(MediaOriginClassifier.IsExcludedPath("Android/media/com.whatsapp/WhatsApp/Databases/msgstore.db.crypt14"));
        Assert.True(MediaOriginClassifier.IsExcludedPath("DCIM/.thumbnails/1.jpg"));
        Assert.False(MediaOriginClassifier.IsExcludedPath("DCIM/Camera/a.jpg"));
    }

    [Fact]
    public async Task PhoneCopierKeepsAndReportsAFileThatNeverMatches()
    {
        // moving.jpg links to the reading process's own status, so every hash and pull on the phone reads other bytes.
        OnPhone("DCIM/steady.jpg", "steady");
        var moving = File.CreateSymbolicLink(Path.Combine(phone, "sdcard/DCIM/moving.jpg"), "/proc/self/stat").FullName;
        var files = (await adb.ScanAsync(Serial)).Files;
        var outcomes = new List<PhoneCopyOutcome>();
        var result = await new PhoneCopier(adb) { DeleteAfterVerify = true }.CopyAsync(Serial,
            files.Select(f => new PhoneCopyItem(f, Path.Combine(saveTo, f.Name))).ToArray(), saveTo, outcomes.Add, default);
        Assert.False(result.Cancelled);
        var steady = outcomes.Single(o => o.Item.File.Name == "steady.jpg");
        Assert.True(steady.VerifiedWithPhone && steady.Deleted);
        Assert.Equal(Sha(steady.Saved!), steady.Sha256);
        var bad = outcomes.Single(o => o.Item.File.Name == "moving.jpg");
        Assert.Equal((null, false, false), (bad.Saved, bad.VerifiedWithPhone, bad.Deleted));
        Assert.Contains("did not match", bad.Error);
        Assert.True(File.Exists(moving));
        Assert.False(File.Exists(Path.Combine(saveTo, "moving.jpg")));
    }

    [Fact]
    public async Task DeletedItemsListsCandidatesAndSavesThem()
    {
        OnPhone(".Trash/old.jpg"); OnPhone("Pictures/.trashed-1767225600-b.jpg"); OnPhone("Download/app.apk"); OnPhone("DCIM/Camera/kept.jpg");
        var check = await adb.CheckDeletedItemsAsync(Serial, default);
        Assert.Equal(4, check.AccessibleFilesChecked);
        Assert.Equal([".trashed-1767225600-b.jpg: Trash candidate", "app.apk: App package / backup", "old.jpg: Trash candidate"],
            check.Candidates.Files.Select(f => $"{f.Name}: {f.Evidence}").Order(StringComparer.Ordinal));
        var report = await new RecoveryService(adb).ExportAsync(new RecoverySource(SourceKind.Device, Serial, "Pixel 7"), check.Candidates.Files, saveTo, null, default);
        Assert.Equal(3, report.Saved);
        Assert.True(File.Exists(Path.Combine(report.Folder, ".Trash", "old.jpg")));
    }

    [Fact]
    public async Task SpaceCheckGroupsFilesByFolder()
    {
        OnPhone("DCIM/Camera/a.jpg", "12345"); OnPhone("Download/b.pdf", "12"); OnPhone("Pictures/Screenshots/c.png", "1");
        var scan = await adb.CheckPhoneSpaceAsync(Serial, default);
        Assert.Equal([("Camera", 5L), ("Downloads", 2L), ("Screenshots & screen recordings", 1L)], scan.Groups.Select(g => (g.Label, g.Bytes)));
        Assert.Equal(100, scan.Groups[0].Share);
        Assert.Contains(scan.Apps, a => a.Package == "com.whatsapp");

        Put("phone/data/app/com.example.notes/base.apk", "apk");
        await adb.ClearAppDataAsync(Serial, "com.whatsapp", default);
        var saved = await adb.SaveAppInstallerAsync(Serial, "com.example.notes", saveTo, default);
        await adb.UninstallAppAsync(Serial, "com.example.notes", default);
        Assert.Equal("apk", File.ReadAllText(Assert.Single(saved)));
        var apps = (await adb.CheckPhoneSpaceAsync(Serial, default)).Apps;
        Assert.Equal(0, apps.Single(a => a.Package == "com.whatsapp").DataBytes);
        Assert.DoesNotContain(apps, a => a.Package == "com.example.notes");
    }

    [Fact]
    public async Task DeepScanReportsWhatThePhoneAllows()
    {
        var access = await adb.CheckRecoveryAccessAsync(Serial, default);
        Assert.Equal(("2000", "file", "encrypted", false, false), (access.AdbUserId, access.EncryptionType, access.EncryptionState, access.StandardUserdataReadable, access.AnyMessageDirectoryReadable));
    }
}
