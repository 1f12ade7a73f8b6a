/*
 * Drives the app's main window in a headless Avalonia session. The first test checks that RunAsync
 * refuses a second job while one is running, turns a thrown exception into the status text and
 * stops a job through the Cancel button. The second opens the cleanup page, checks one photo on a
 * sample phone built in a temp folder, then leaves the page and comes back, expecting new
 * thumbnail controls and the same result text. Both tests point AppSettings.Folder at a fresh temp
 * directory and restore the old value in finally.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using System.Text.Json;
using Reclaim.Core;
using Reclaim.Desktop.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Reclaim.Tests.MainWindowTests))]

namespace Reclaim.Tests;

/// <summary>The main window's RunAsync rules and a page shown again, in a headless window.</summary>
[Collection("RECLAIM_PHONE")]
public sealed class MainWindowTests
{
    /// <summary>
    /// The assembly attribute names this class as the test application, and the headless xUnit
    /// integration calls this static method to build the app on the headless platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Reclaim.Desktop.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public async Task RunAsyncRunsOneJobAtATimeTurnsFailuresIntoTheStatusAndCancels()
    {
        var folder = AppSettings.Folder;
        AppSettings.Folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var main = new MainWindow();
            main.Show();
            // The gate keeps the first job pending until SetResult, so the next call arrives while
            // the window is busy.
            var gate = new TaskCompletionSource();
            var first = main.RunAsync(_ => gate.Task);
            var second = false;
            // A call made while busy returns without running its delegate: second stays false and
            // the window is still not idle.
            await main.RunAsync(_ => Task.FromResult(second = true));
            Assert.False(second);
            Assert.False(main.IsIdle);
            gate.SetResult();
            await first;
            Assert.True(main.IsIdle);

            // Awaiting does not throw; the exception's message becomes Status.
            await main.RunAsync(_ => throw new IOException("No Android phone found."));
            Assert.Equal("No Android phone found.", main.Status);

            // An infinite delay ends only when its token is cancelled, so this job finishes only
            // through the Cancel button.
            var waiting = main.RunAsync(ct => Task.Delay(Timeout.Infinite, ct));
            // Raising Click directly on the button found by its text avoids pointer input, which
            // the headless window does not need.
            main.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Cancel")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await waiting;
            // Cancellation shows "Stopped." rather than an exception message, and the window is
            // idle again.
            Assert.Equal("Stopped.", main.Status);
            Assert.True(main.IsIdle);
        }
        finally
        {
            Directory.Delete(AppSettings.Folder, true);
            AppSettings.Folder = folder;
        }
    }

    [AvaloniaFact]
    public async Task PhotoCleanupShowsItsResultsAgainWithThumbnailsAfterLeavingAndComingBack()
    {
        var folder = AppSettings.Folder;
        AppSettings.Folder = Directory.CreateTempSubdirectory().FullName;
        var phone = Path.Combine(AppSettings.Folder, "phone");
        Phones.SamplePhone(phone);
        // A single photo in DCIM, so exactly one thumbnail can appear.
        Directory.CreateDirectory(Path.Combine(phone, "sdcard", "DCIM"));
        File.Copy(Path.Combine(Phones.Stubs, "phone", "sdcard", "DCIM", "Camera", "IMG_20240502_183012.jpg"), Path.Combine(phone, "sdcard", "DCIM", "a.jpg"));
        // settings.json in the swapped folder points the window's adb at stubs/adb.
        File.WriteAllText(Path.Combine(AppSettings.Folder, "settings.json"), JsonSerializer.Serialize(new { AdbPath = Path.Combine(Phones.Stubs, "adb") }));
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "helper"));
        // The true flag overwrites a copy left in the base directory by an earlier run.
        File.Copy(Path.Combine(Phones.Stubs, "reclaim-helper.apk"), Path.Combine(AppContext.BaseDirectory, "helper", "reclaim-helper.apk"), true);
        // Created before try so that finally can close it.
        var main = new MainWindow();
        try
        {
            main.Show();
            main.Navigate("cleanup");
            main.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Check phone photos")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            async Task<Image> Thumbnail()
            {
                // Polls up to 200 times, 50 ms apart (about 10 s), until some Image has a source;
                // Assert.Single then requires exactly one.
                for (var i = 0; i < 200 && main.GetVisualDescendants().OfType<Image>().All(im => im.Source is null); i++) await Task.Delay(50);
                return Assert.Single(main.GetVisualDescendants().OfType<Image>(), im => im.Source is not null);
            }
            var first = await Thumbnail();

            main.Navigate("texts");
            main.Navigate("cleanup");
            // Lays out the rebuilt page so its visual tree exists before Thumbnail searches it.
            main.UpdateLayout();
            // A different Image control that still has a thumbnail shows the page was rebuilt from
            // the kept results.
            Assert.NotSame(first, await Thumbnail());
            Assert.Contains(main.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Pixel 7: 1 photos checked");
        }
        finally
        {
            // Closing stops the helper stand-in the check started.
            main.Close();
            Directory.Delete(AppSettings.Folder, true);
            AppSettings.Folder = folder;
        }
    }
}
