using Reclaim.Core;
using Xunit;

namespace Reclaim.Tests;

public sealed class FilesTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("files").FullName;
    public void Dispose() => Directory.Delete(dir, true);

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
        Put("b/Two.txt"); Put("a.jpg", "12345");
        Directory.CreateSymbolicLink(Path.Combine(dir, "loop"), dir);
        File.CreateSymbolicLink(Path.Combine(dir, "b", "link.jpg"), Path.Combine(dir, "a.jpg"));
        var result = await FolderScanner.ScanAsync(dir, null, default);
        Assert.Equal(["a.jpg", Path.Combine("b", "Two.txt")], result.Files.Select(f => f.RelativePath));
        Assert.Equal(5, result.Files[0].Size);
        Assert.Equal(2, result.Warnings.Count(w => w.StartsWith("Skipped link: ")));

        await Assert.ThrowsAsync<IOException>(() => FolderScanner.ScanAsync(Path.Combine(dir, "loop"), null, default));
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => FolderScanner.ScanAsync(Path.Combine(dir, "gone"), null, default));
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

        await snapshot.SaveAsync(dir);
        var pruned = snapshot with { Results = snapshot.Results with { Files = snapshot.Results.Files.Skip(1).ToArray() } };
        await pruned.SaveAsync(dir);
        var saved = Assert.Single(Directory.GetFiles(dir, "*.reclaimscan"));
        var back = await FileSearchSnapshot.OpenAsync(saved, default);
        Assert.Equal(snapshot.Source, back.Source);
        Assert.Equal(snapshot.ScannedAt, back.ScannedAt);
        Assert.Equal(["one warning"], back.Results.Warnings);
        Assert.Equal(pruned.Results.Files.Select(f => (f.SourcePath, f.Size, f.Modified, f.Origin)), back.Results.Files.Select(f => (f.SourcePath, f.Size, f.Modified, f.Origin)));
        await Assert.ThrowsAsync<InvalidDataException>(() => FileSearchSnapshot.OpenAsync(Put("bad.reclaimscan", "{"), default));
    }
}
