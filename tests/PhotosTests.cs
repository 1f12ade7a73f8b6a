using System.Diagnostics;
using System.Text.Json;
using Reclaim.Core;
using Xunit;

namespace Reclaim.Tests;

/// <summary>Photo clean-up and shrinking, on pictures and videos made here with ffmpeg.</summary>
[Collection("phone")]
public sealed class PhotosTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("photos").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    static void Ffmpeg(string file, params string[] args)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var p = Process.Start("ffmpeg", ["-v", "error", "-y", .. args, file])!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    static void Picture(string file, string source, params string[] extra) => Ffmpeg(file, ["-f", "lavfi", "-i", source + "=s=320x240", "-frames:v", "1", .. extra]);

    [Fact]
    public void ImageMathOnKnownPixels()
    {
        // Left half 200, right half 50: in each row only blocks 3 and 4 (the one astride the edge)
        // are brighter than their right-hand neighbours.
        var halves = Enumerable.Range(0, 256 * 256).Select(i => (byte)(i % 256 < 128 ? 200 : 50)).ToArray();
        Assert.Equal(0x1818181818181818UL, ImageMath.DHash(halves, 256));
        Assert.Equal(0, ImageMath.Sharpness(new byte[256 * 256], 256));
        var checker = Enumerable.Range(0, 256 * 256).Select(i => (byte)((i / 256 + i % 256) % 2 * 255)).ToArray();
        Assert.Equal(1020.0 * 1020, ImageMath.Sharpness(checker, 256), 6);
        Assert.Equal(8, ImageMath.Distance(0x0F, 0xF0));
    }

    [Fact]
    public async Task FolderCheckFindsCopiesSimilarBlurryAndScreenshotsThenMovesTheTicked()
    {
        Picture(Path.Combine(dir, "a.jpg"), "testsrc2");
        Directory.CreateDirectory(Path.Combine(dir, "old"));
        File.Copy(Path.Combine(dir, "a.jpg"), Path.Combine(dir, "old", "a.jpg"));
        Picture(Path.Combine(dir, "b1.png"), "mandelbrot");
        Ffmpeg(Path.Combine(dir, "b2.jpg"), "-i", Path.Combine(dir, "b1.png"), "-q:v", "9");
        Picture(Path.Combine(dir, "blur.jpg"), "testsrc", "-vf", "gblur=sigma=12");
        Picture(Path.Combine(dir, "Screenshots", "Screenshot_1.png"), "smptebars");

        var warnings = new List<string>();
        var r = await PhotoCleanup.AnalyzeAsync(await PhotoCleanup.MeasureFolderAsync(new FfmpegTool(), dir, null!, warnings, default), PhotoCleanup.HashLocalAsync, null!, default);
        Assert.Equal(6, r.PhotosChecked);
        Assert.Equal(["a.jpg", "a.jpg"], Assert.Single(r.Exact).Photos.Select(p => p.Name));
        Assert.Equal(["b1.png", "b2.jpg"], Assert.Single(r.Similar).Photos.Select(p => p.Name).Order());
        Assert.Equal("blur.jpg", Assert.Single(r.Blurry).Name);
        Assert.Equal("Screenshot_1.png", Assert.Single(r.Screenshots).Name);

        // The extras are ticked; moving them keeps their place under a review folder.
        var chosen = r.Exact.Concat(r.Similar).SelectMany(g => g.Photos).Where(p => p.IsSelected).ToList();
        var (moved, review, errors) = await PhotoCleanup.MoveToReviewFolderAsync(dir, chosen, default);
        Assert.Equal((2, 0), (moved, errors.Count));
        Assert.All(chosen, p => Assert.True(File.Exists(Path.Combine(review, Path.GetRelativePath(dir, p.Path))) && !File.Exists(p.Path)));
        Assert.Equal(2, JsonDocument.Parse(File.ReadAllText(Path.Combine(review, "moved-files.json"))).RootElement.GetArrayLength());

        // Without ffmpeg only the identical copies are found.
        r = await PhotoCleanup.AnalyzeAsync(await PhotoCleanup.MeasureFolderAsync(new FfmpegTool(Path.Combine(dir, "none")), dir, null!, warnings, default), PhotoCleanup.HashLocalAsync, null!, default);
        Assert.Single(r.Exact);
        Assert.Empty(r.Similar.Concat<object>(r.Blurry));
        Assert.NotEmpty(warnings);
    }

    [Fact]
    public async Task ShrinkKeepsOriginalsAndPutsSmallerCopiesBackWithTheirDates()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        var phone = Path.Combine(dir, "phone");
        var camera = Path.Combine(phone, "sdcard", "DCIM", "Camera");
        Directory.CreateDirectory(camera);
        File.Copy(Path.Combine(root, "stubs", "phone", "phone.json"), Path.Combine(phone, "phone.json"));
        Ffmpeg(Path.Combine(camera, "VID_1.mp4"), "-f", "lavfi", "-i", "testsrc2=s=320x240:d=2", "-f", "lavfi", "-i", "sine=d=2", "-c:v", "libx264", "-qp", "0", "-shortest");
        // A low-quality JPEG would not get 10% smaller, so it is kept as it is.
        Picture(Path.Combine(camera, "IMG_1.jpg"), "mandelbrot", "-q:v", "25");
        var date = new DateTime(2023, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var originals = Directory.GetFiles(camera).ToDictionary(Path.GetFileName, File.ReadAllBytes);
        foreach (var f in Directory.GetFiles(camera)) File.SetLastWriteTimeUtc(f, date);
        Environment.SetEnvironmentVariable("RECLAIM_PHONE", phone);

        var adb = new AdbService(Path.Combine(root, "stubs", "adb"));
        var serial = JsonDocument.Parse(File.ReadAllText(Path.Combine(phone, "phone.json"))).RootElement.GetProperty("serial").GetString()!;
        var files = (await adb.CheckPhoneSpaceAsync(serial, default)).Files.Where(PhoneShrinkService.CanShrink).ToArray();
        var report = await new PhoneShrinkService(adb, new FfmpegTool()).ShrinkAsync(serial, files, dir, 1, null, default);

        Assert.Equal(2, files.Length);
        Assert.Equal((1, 1), (report.Shrunk, report.Kept));
        Assert.True(report.Entries.Single(e => e.Source.EndsWith("VID_1.mp4")).DeletedFromPhone);
        foreach (var e in report.Entries)
        {
            var name = Path.GetFileName(e.Source);
            Assert.Equal(originals[name], File.ReadAllBytes(Path.Combine(report.Folder, e.SavedAs!)));
            Assert.Equal(e.DeletedFromPhone ? e.NewBytes : originals[name].Length, new FileInfo(Path.Combine(camera, name)).Length);
            Assert.Equal(date, File.GetLastWriteTimeUtc(Path.Combine(camera, name)));
        }
        Assert.Equal(report.Entries.Sum(e => e.DeletedFromPhone ? originals[Path.GetFileName(e.Source)].Length - e.NewBytes!.Value : 0), report.BytesSaved);
    }
}
