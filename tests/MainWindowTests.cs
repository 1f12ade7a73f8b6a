using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Reclaim.Core;
using Reclaim.Desktop.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Reclaim.Tests.MainWindowTests))]

namespace Reclaim.Tests;

/// <summary>The main window's RunAsync rules, in a headless window.</summary>
public sealed class MainWindowTests
{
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
            var gate = new TaskCompletionSource();
            var first = main.RunAsync(_ => gate.Task);
            var second = false;
            await main.RunAsync(_ => Task.FromResult(second = true));
            Assert.False(second);
            Assert.False(main.IsIdle);
            gate.SetResult();
            await first;
            Assert.True(main.IsIdle);

            await main.RunAsync(_ => throw new IOException("No Android phone found."));
            Assert.Equal("No Android phone found.", main.Status);

            var waiting = main.RunAsync(ct => Task.Delay(Timeout.Infinite, ct));
            main.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Cancel")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await waiting;
            Assert.Equal("Stopped.", main.Status);
            Assert.True(main.IsIdle);
        }
        finally
        {
            Directory.Delete(AppSettings.Folder, true);
            AppSettings.Folder = folder;
        }
    }
}
