/*
 * Starts the Avalonia desktop app: Main builds the configured AppBuilder and runs it with the
 * classic desktop lifetime and command-line args.
 */
using Avalonia;

namespace Reclaim.Desktop;

/// <summary>Entry point for the desktop app.</summary>
internal static class Program
{
    /// <summary>
    /// Runs the main thread in a single-threaded apartment, as Windows UI components require.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
