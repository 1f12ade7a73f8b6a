/*
 * Exercises photo clean-up and shrinking on pictures and videos made by calling the ffmpeg
 * program, so ffmpeg must be on the PATH. MakePictures writes one six-file set, which is checked
 * both from a local folder and from a phone folder read through the helper; AssertGroups holds
 * both to the same exact, similar, blurry and screenshot groups and hands back the ticked extras.
 * Those extras are then moved to review folders, or copied off and deleted from the phone.
 * ImageMath is fed hand-built pixel arrays, and the shrink test checks originals, sizes and dates
 * after shrinking a lossless video and a low-quality JPEG.
 */
using System.Diagnostics;
using System.Text.Json;
using Reclaim.Core;
using Xunit;
using static Reclaim.Tests.Phones;

namespace Reclaim.Tests;

/// <summary>Photo clean-up and shrinking, on pictures and videos made here with ffmpeg; the phone is
/// a folder served by stubs/adb and stubs/phone-helper.</summary>
[Collection("RECLAIM_PHONE")]
public sealed class PhotosTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and calls Dispose afterwards, so each test gets its
    /// own temp folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("photos").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// The output file goes last; -y overwrites it, -v error keeps ffmpeg quiet, and a non-zero
    /// exit fails the test.
    /// </summary>
    static void Ffmpeg(string file, params string[] args)
    {
        // The parent folder is created first, since ffmpeg does not create it.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var p = Process.Start("ffmpeg", ["-v", "error", "-y", .. args, file])!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>
    /// One 320x240 frame from an ffmpeg lavfi source; extra options go between the frame count and
    /// the output file.
    /// </summary>
    static void Picture(string file, string source, params string[] extra) => Ffmpeg(file, ["-f", "lavfi", "-i", source + "=s=320x240", "-frames:v", "1", .. extra]);

    /// <summary>Two identical copies, two versions of one shot, a blurry picture and a screenshot.</summary>
    static void MakePictures(string folder)
    {
        // a.jpg and old/a.jpg are byte-identical, making the exact group.
        Picture(Path.Combine(folder, "a.jpg"), "testsrc2");
        Directory.CreateDirectory(Path.Combine(folder, "old"));
        File.Copy(Path.Combine(folder, "a.jpg"), Path.Combine(folder, "old", "a.jpg"));
        Picture(Path.Combine(folder, "b1.png"), "mandelbrot");
        // b2.jpg re-encodes b1.png at a low JPEG quality, so it looks alike but differs in bytes:
        // the similar group.
        Ffmpeg(Path.Combine(folder, "b2.jpg"), "-i", Path.Combine(folder, "b1.png"), "-q:v", "9");
        Picture(Path.Combine(folder, "blur.jpg"), "testsrc", "-vf", "gblur=sigma=12");
        // Six files in all, matching PhotosChecked in AssertGroups.
        Picture(Path.Combine(folder, "Screenshots", "Screenshot_1.png"), "smptebars");
    }

    /// <summary>Checks the groups and returns the ticked extras: the copy and one of the two shots.</summary>
    static List<PhotoInfo> AssertGroups(PhotoCleanupResult r)
    {
        Assert.Equal(6, r.PhotosChecked);
        Assert.Equal(["a.jpg", "a.jpg"], Assert.Single(r.Exact).Photos.Select(p => p.Name));
        // Sorted because the order within a similar group is not fixed.
        Assert.Equal(["b1.png", "b2.jpg"], Assert.Single(r.Similar).Photos.Select(p => p.Name).Order());
        Assert.Equal("blur.jpg", Assert.Single(r.Blurry).Name);
        Assert.Equal("Screenshot_1.png", Assert.Single(r.Screenshots).Name);
        // Only the ticked photos of the exact and similar groups, two by the summary, which the
        // callers index as chosen[0] and chosen[1].
        return r.Exact.Concat(r.Similar).SelectMany(g => g.Photos).Where(p => p.IsSelected).ToList();
    }

    /// <summary>The photos, with the token cancelled once the first has been handed out.</summary>
    sealed class CancelAfterFirst(PhotoInfo[] photos, CancellationTokenSource cts) : IReadOnlyList<PhotoInfo>
    {
        public int Count => photos.Length;
        public PhotoInfo this[int index] => photos[index];
        /// <summary>
        /// Cancel runs when the consumer asks for the next item, so the first photo is handled and
        /// the token is cancelled before the second; Count and the indexer never cancel.
        /// </summary>
        public IEnumerator<PhotoInfo> GetEnumerator() { foreach (var p in photos) { yield return p; cts.Cancel(); } }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [Fact]
    public void ImageMathOnKnownPixels()
    {
        // Left half 200, right half 50: in each row only blocks 3 and 4 (the one astride the edge)
        // are brighter than their right-hand neighbours.
        var halves = Enumerable.Range(0, 256 * 256).Select(i => (byte)(i % 256 < 128 ? 200 : 50)).ToArray();
        // The 64-bit hash is eight equal bytes, one per row, each 0x18 having only bits 3 and 4
        // set.
        Assert.Equal(0x1818181818181818UL, ImageMath.DHash(halves, 256));
        Assert.Equal(0, ImageMath.Sharpness(new byte[256 * 256], 256));
        // (row + column) % 2 * 255 alternates 0 and 255 between neighbouring pixels.
        var checker = Enumerable.Range(0, 256 * 256).Select(i => (byte)((i / 256 + i % 256) % 2 * 255)).ToArray();
        // 1020 is four times the 255 step between neighbours; the result is compared to six
        // decimal places.
        Assert.Equal(1020.0 * 1020, ImageMath.Sharpness(checker, 256), 6);
        // 0x0F and 0xF0 differ in all eight low bits.
        Assert.Equal(8, ImageMath.Distance(0x0F, 0xF0));
    }

    [Fact]
    public async Task FolderCheckFindsCopiesSimilarBlurryAndScreenshotsThenMovesTheTicked()
    {
        MakePictures(dir);
        var warnings = new List<string>();
        // Measures with the real ffmpeg, then groups using local file hashes; measuring problems
        // go to warnings.
        var chosen = AssertGroups(await PhotoCleanup.AnalyzeAsync(
            await PhotoCleanup.MeasureFolderAsync(new FfmpegTool(), dir, null, warnings, default), PhotoCleanup.HashLocalAsync, null, default));

        // Two runs, the second cancelled after its first move: each move is recorded, also when both
        // runs fall in one minute and so share a review folder.
        var (moved, _, errors) = await PhotoCleanup.MoveToReviewFolderAsync(dir, [chosen[0]], default);
        Assert.Equal((1, 0), (moved, errors.Count));
        using var cts = new CancellationTokenSource();
        // chosen[1] then chosen[0]: the move of chosen[1] happens, then cancellation stops the run
        // and surfaces as OperationCanceledException.
        await Assert.ThrowsAsync<OperationCanceledException>(() => PhotoCleanup.MoveToReviewFolderAsync(dir, new CancelAfterFirst([chosen[1], chosen[0]], cts), cts.Token));
        var reviews = Directory.GetDirectories(dir, "_Reclaim review *");
        // Every chosen photo sits at its relative path in one of the review folders and is gone
        // from its old place.
        Assert.All(chosen, p => Assert.True(reviews.Any(r => File.Exists(Path.Combine(r, Path.GetRelativePath(dir, p.Path)))) && !File.Exists(p.Path)));
        // The moved-files.json lists of all review folders hold two entries together, so the
        // cancelled run still recorded its one move.
        Assert.Equal(2, reviews.Sum(r => JsonDocument.Parse(File.ReadAllText(Path.Combine(r, "moved-files.json"))).RootElement.GetArrayLength()));

        // Without ffmpeg only identical copies are found.
        var again = Path.Combine(dir, "again");
        MakePictures(again);
        var r = await PhotoCleanup.AnalyzeAsync(
            await PhotoCleanup.MeasureFolderAsync(new FfmpegTool(Path.Combine(dir, "none")), again, null, warnings, default), PhotoCleanup.HashLocalAsync, null, default);
        Assert.Single(r.Exact);
        // Concat<object> lets two lists of different element types be checked as one.
        Assert.Empty(r.Similar.Concat<object>(r.Blurry));
        Assert.NotEmpty(warnings);
    }

    [Fact]
    public async Task PhoneCheckFindsTheSameGroupsThenCopyAndDeleteRemovesTheTicked()
    {
        var phone = Path.Combine(dir, "phone");
        var adb = SamplePhone(phone);
        MakePictures(Path.Combine(phone, "sdcard", "DCIM"));
        List<PhotoInfo> chosen;
        // The helper is disposed at the end of this block, before the copy and delete run through
        // adb alone.
        await using (var helper = await StartHelper(adb))
        {
            await helper.EnsureDataSupportAsync(default);
            // Offset 0 and up to 250 items, more than the six pictures.
            var page = await helper.MediaAsync(0, 250, default);
            chosen = AssertGroups(await PhotoCleanup.AnalyzeAsync(page.Items.Select(PhotoCleanup.FromPhone).ToList(),
                (p, c) => adb.HashPhoneFileAsync(Serial, p.Path, c), null, default));
        }

        // Phone paths start with "/sdcard/", eight characters, so "/sdcard/DCIM/a.jpg" keeps
        // "DCIM/a.jpg" as its path on the computer.
        var files = chosen.Select(p => new RecoverableFile { SourcePath = p.Path, RelativePath = p.Path[8..], Size = p.Size, Modified = p.Date }).ToArray();
        var report = await new PhoneSpaceService(adb).CopyToComputerAsync(Serial, files, dir, deleteFromPhone: true, null, default);
        Assert.Equal(2, report.Deleted);
        // Dropping the leading slash maps a phone path into the local phone folder.
        Assert.All(chosen, p => Assert.False(File.Exists(Path.Combine(phone, p.Path[1..]))));
        Assert.All(files, f => Assert.True(File.Exists(Path.Combine(report.Folder, f.RelativePath))));
    }

    [Fact]
    public async Task ShrinkKeepsOriginalsAndPutsSmallerCopiesBackWithTheirDates()
    {
        var phone = Path.Combine(dir, "phone");
        var adb = SamplePhone(phone);
        var camera = Path.Combine(phone, "sdcard", "DCIM", "Camera");
        // A two-second lossless H.264 video (-qp 0) with a sine tone, large enough that shrinking
        // pays off.
        Ffmpeg(Path.Combine(camera, "VID_1.mp4"), "-f", "lavfi", "-i", "testsrc2=s=320x240:d=2", "-f", "lavfi", "-i", "sine=d=2", "-c:v", "libx264", "-qp", "0", "-shortest");
        // A low-quality JPEG would not get 10% smaller, so it is kept as it is.
        Picture(Path.Combine(camera, "IMG_1.jpg"), "mandelbrot", "-q:v", "25");
        var date = new DateTime(2023, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var originals = Directory.GetFiles(camera).ToDictionary(Path.GetFileName, File.ReadAllBytes);
        // The fixed UTC date is set on the phone files so it can be checked after they are put
        // back.
        foreach (var f in Directory.GetFiles(camera)) File.SetLastWriteTimeUtc(f, date);

        var files = (await adb.CheckPhoneSpaceAsync(Serial, default)).Files.Where(PhoneShrinkService.CanShrink).ToArray();
        var report = await new PhoneShrinkService(adb, new FfmpegTool()).ShrinkAsync(Serial, files, dir, 1, null, default);

        Assert.Equal(2, files.Length);
        // The video is shrunk and the JPEG is kept.
        Assert.Equal((1, 1), (report.Shrunk, report.Kept));
        Assert.True(report.Entries.Single(e => e.Source.EndsWith("VID_1.mp4")).DeletedFromPhone);
        foreach (var e in report.Entries)
        {
            var name = Path.GetFileName(e.Source);
            // The copy saved on the computer is byte-for-byte the original.
            Assert.Equal(originals[name], File.ReadAllBytes(Path.Combine(report.Folder, e.SavedAs!)));
            // The phone file has the new size when it was replaced, or the original size when
            // kept; its date is restored either way.
            Assert.Equal(e.DeletedFromPhone ? e.NewBytes : originals[name].Length, new FileInfo(Path.Combine(camera, name)).Length);
            Assert.Equal(date, File.GetLastWriteTimeUtc(Path.Combine(camera, name)));
        }
        // BytesSaved is the sum of original minus new size over the replaced files only.
        Assert.Equal(report.Entries.Sum(e => e.DeletedFromPhone ? originals[Path.GetFileName(e.Source)].Length - e.NewBytes!.Value : 0), report.BytesSaved);
    }
}
