/*
 * Exercises AdbService, pointed at the adb executable under Phones.Stubs, against a phone
 * described by files in a fresh temp folder whose path goes into the RECLAIM_PHONE environment
 * variable. Each test gets its own instance, so the constructor lays out phone.json, one camera
 * photo and a screen capture before the test runs, and Dispose removes the folder afterwards. The
 * tests check device listing and authorization, hashing, pull, push, file times, deletion, screen
 * capture, input commands and the IOException messages on failure. Because they change
 * process-wide environment variables, the class sits in the non-parallel RECLAIM_PHONE collection.
 */
using System.Security.Cryptography;
using System.Text;
using Reclaim.Core;
using Xunit;

namespace Reclaim.Tests;

/// <summary>Tests that set RECLAIM_PHONE (or PATH) for the adb stand-in run one at a time, after the others.</summary>
[CollectionDefinition("RECLAIM_PHONE", DisableParallelization = true)]
public sealed class PhoneCollection { }

/// <summary>AdbService against stubs/adb on a phone folder laid out in a temp folder.</summary>
[Collection("RECLAIM_PHONE")]
public sealed class AdbServiceTests : IDisposable
{
    /// <summary>
    /// Created per test instance; the tests expect a phone path such as /sdcard/DCIM to map to
    /// sdcard/DCIM under this folder.
    /// </summary>
    readonly string phone = Directory.CreateTempSubdirectory("reclaim-phone-").FullName;
    readonly AdbService adb = new(Path.Combine(Phones.Stubs, "adb"));
    /// <summary>
    /// Serial written into phone.json and passed to every AdbService call; device assertions
    /// compare against it.
    /// </summary>
    const string S = "TEST01";

    public AdbServiceTests()
    {
        // Dispose does not restore this variable; each new test instance sets it again here.
        Environment.SetEnvironmentVariable("RECLAIM_PHONE", phone);
        Phone("device");
        Write("sdcard/DCIM/Camera/IMG 1.jpg", "photo one");
        // Write encodes with Latin1, so each of these chars becomes exactly one byte and
        // CaptureScreenAsync can be compared byte for byte with the file.
        Write("screen.png", "\u0089PNG\r\n\u001a\nscreen");
    }

    public void Dispose() => Directory.Delete(phone, true);

    /// <summary>
    /// Rewrites phone.json with the given state; a test calls it partway through with
    /// "unauthorized" to change what the next DevicesAsync reports. The triple-dollar raw string
    /// keeps the JSON braces literal while {{{...}}} inserts values.
    /// </summary>
    void Phone(string state) => Write("phone.json",
        $$$"""{"serial":"{{{S}}}","state":"{{{state}}}","props":{"ro.product.model":"Pixel 7"},"storage":{"total":9000000},"packages":{}}""");

    void Write(string relative, string text)
    {
        var path = Path.Combine(phone, relative);
        // Parent folders are created first so nested paths like sdcard/DCIM/Camera work on a fresh
        // temp folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Latin1 maps chars 0 to 255 straight to single bytes, unlike UTF-8, which would turn
        // chars above 127 into two bytes.
        File.WriteAllBytes(path, Encoding.Latin1.GetBytes(text));
    }

    [Fact]
    public async Task ListsReadyUnauthorizedAndNoPhone()
    {
        // With state "device", exactly one entry is expected, authorized, with the model taken
        // from ro.product.model.
        var ready = Assert.Single(await adb.DevicesAsync(default));
        Assert.Equal((S, "Pixel 7", true), (ready.Serial, ready.Model, ready.IsAuthorized));
        Phone("unauthorized");
        Assert.False(Assert.Single(await adb.DevicesAsync(default)).IsAuthorized);
        // File commands on an unauthorized phone are expected to fail with an IOException that
        // tells the user to allow this computer.
        var ex = await Assert.ThrowsAsync<IOException>(() => adb.PhoneFileExistsAsync(S, "/sdcard/x", default));
        Assert.Contains("allowed this computer", ex.Message);
        // A phone folder that does not exist must read as no phone connected: an empty list rather
        // than an exception.
        Environment.SetEnvironmentVariable("RECLAIM_PHONE", Path.Combine(phone, "unplugged"));
        Assert.Empty(await adb.DevicesAsync(default));
    }

    [Fact]
    public async Task HashesPullsPushesDatesAndDeletes()
    {
        const string photo = "/sdcard/DCIM/Camera/IMG 1.jpg";
        // Convert.ToHexString gives uppercase hex, so HashPhoneFileAsync must return the same
        // case.
        var sha = Convert.ToHexString(SHA256.HashData("photo one"u8));
        Assert.Equal(sha, await adb.HashPhoneFileAsync(S, photo, default));
        // The batch hash leaves out a path that does not exist instead of throwing, so only the
        // photo appears in the result.
        Assert.Equal(new Dictionary<string, string> { [photo] = sha }, await adb.HashPhoneFilesAsync(S, [photo, "/sdcard/gone.jpg"], default));

        var local = Path.Combine(phone, "pulled.jpg");
        await adb.PullAsync(S, photo, local, default);
        // A push to /storage/emulated/0/ must land in the same sdcard folder that /sdcard/ paths
        // use, as the read-back below shows.
        await adb.PushAsync(S, local, "/storage/emulated/0/Restored/IMG 1.jpg", default);
        Assert.Equal("photo one", File.ReadAllText(Path.Combine(phone, "sdcard/Restored/IMG 1.jpg")));

        var when = new DateTimeOffset(2023, 5, 6, 7, 8, 9, TimeSpan.Zero);
        // The time is set and read back in UTC, so the comparison holds in any machine time zone.
        await adb.SetPhoneFileTimeAsync(S, "/sdcard/Restored/IMG 1.jpg", when, default);
        Assert.Equal(when.UtcDateTime, File.GetLastWriteTimeUtc(Path.Combine(phone, "sdcard/Restored/IMG 1.jpg")));

        Assert.True(await adb.PhoneFileExistsAsync(S, photo, default));
        // Deletion is reported per path: true for the photo, false for the DCIM folder.
        var gone = await adb.DeletePhoneFilesAsync(S, [photo, "/sdcard/DCIM"], default);
        Assert.True(gone[photo]);
        Assert.False(gone["/sdcard/DCIM"]);
        Assert.False(await adb.PhoneFileExistsAsync(S, photo, default));
    }

    [Fact]
    public async Task CapturesTheScreenAndSendsInput()
    {
        // The capture must return the screen.png bytes unchanged.
        Assert.Equal(File.ReadAllBytes(Path.Combine(phone, "screen.png")), await adb.CaptureScreenAsync(S, default));
        await adb.TapAsync(S, 10, 20, default);
        await adb.SwipeAsync(S, 1, 2, 3, 4, 300, default);
        await adb.KeyAsync(S, AdbService.PhoneKey.Back, default);
        await adb.TypeTextAsync(S, "it's me", default);
        // Back is expected as key code 4 with its KEYCODE_ name, and the space in the typed text
        // as %s while the apostrophe stays.
        Assert.Equal(["tap 10 20", "swipe 1 2 3 4 300", "keyevent 4 KEYCODE_BACK", "text it's%sme"],
            File.ReadAllLines(Path.Combine(phone, "input.log")));
    }

    [Fact]
    public async Task FailuresAreReadableIOExceptions()
    {
        var ex = await Assert.ThrowsAsync<IOException>(() => adb.PullAsync(S, "/sdcard/none.jpg", Path.Combine(phone, "x"), default));
        Assert.Contains("Couldn't copy /sdcard/none.jpg from the phone", ex.Message);
        await Assert.ThrowsAsync<IOException>(() => adb.HashPhoneFileAsync(S, "/sdcard/none.jpg", default));

        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is pointed at the phone folder so no adb is found there either; the finally block
        // puts the old value back for later tests.
        Environment.SetEnvironmentVariable("PATH", phone);
        try
        {
            var missing = new AdbService(Path.Combine(phone, "no-adb"));
            // With no file at the given path and none found on PATH, Executable is null and calls
            // throw an IOException naming adb.
            Assert.Null(missing.Executable);
            ex = await Assert.ThrowsAsync<IOException>(() => missing.DevicesAsync(default));
            Assert.Contains("adb", ex.Message);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
