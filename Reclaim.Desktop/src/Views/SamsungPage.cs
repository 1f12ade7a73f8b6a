/*
 * Builds a page that checks which phone USB connections this computer sees, lists each one, and
 * saves the last result as a JSON report. The check button runs CheckAsync through the main
 * window's RunAsync, which passes in a cancellation token. CheckAsync picks the Windows or Mac
 * service, then fills the shared connections collection and the text blocks, and stores the result
 * in check. ExportAsync reads that stored result together with the typed model note, so saving
 * needs a check that got a result back. If the check stops before its end, the finally block shows
 * an incomplete state instead of partial text.
 */
using Avalonia;
using Avalonia.Controls;
using Reclaim.Core;
using System;
using System.Collections.ObjectModel;

namespace Reclaim.Desktop.Views;
sealed class SamsungPage : UserControl
{
    readonly MainWindow main;
    /// <summary>
    /// This is the list's ItemsSource, and the list follows adds and clears on it. CheckAsync
    /// therefore changes this collection in place rather than replacing it.
    /// </summary>
    readonly ObservableCollection<SamsungUsbConnection> connections = new();
    readonly TextBlock headline = Ui.H2("Samsung connection not checked");
    readonly TextBlock summary = Ui.Muted("This looks at the USB devices this computer sees. USB debugging isn't needed.");
    readonly TextBlock nextStep = Ui.Muted("Connect the Samsung with a USB data cable, then choose Check Samsung USB.");
    readonly TextBlock technical = new() { Classes = { "label" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Text = "No USB check has been run." };
    readonly TextBox modelNote = new() { Watermark = "Model from the phone screen, e.g. SM-A525F (optional)" };
    /// <summary>
    /// Holds the last service result. It is null before any check and is reset to null at the start
    /// of each check, so ExportAsync refuses until a new result arrives.
    /// </summary>
    SamsungUsbCheck? check;

    public SamsungPage(MainWindow main)
    {
        this.main = main;
        var inspect = Ui.Primary("Check Samsung USB");
        inspect.Click += async (_, _) => await CheckAsync();
        var export = Ui.Ghost("Save USB report…");
        export.Click += async (_, _) => await ExportAsync();
        var help = Ui.Ghost("Samsung: broken screen help ↗");
        help.Click += (_, _) => MainWindow.OpenUrl("https://www.samsung.com/us/support/answer/ANS10002919/");

        var list = new ItemsControl
        {
            ItemsSource = connections,
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<SamsungUsbConnection>((c, _) =>
            {
                // Download Mode candidates get a warm background and all other entries a neutral
                // one. The template item may be null, so the test compares with == true and the
                // texts fall back to "".
                var b = new Border { Background = Ui.Brush(c?.DownloadModeCandidate == true ? "#FFF6E5" : "#F3F7F5"), CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Margin = new Thickness(0, 8, 0, 0) };
                b.Child = Ui.Stack(
                    new TextBlock { Text = c?.ModeLabel ?? "", FontWeight = Avalonia.Media.FontWeight.SemiBold },
                    new TextBlock { Text = c?.Name ?? "", Margin = new Thickness(0, 3, 0, 0) },
                    new TextBlock { Text = c?.TechnicalDetail ?? "", Classes = { "label" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
                return b;
            })
        };

        // In the top card's DockPanel, the button is docked right and the stack is added last, so
        // the stack fills the remaining width. In the grid, columns 0 and 2 hold the cards and
        // column 1 is a 16-pixel gutter.
        Content = new ScrollViewer { Content = Ui.Stack(
            Ui.Card(new DockPanel { Children = { DockR(inspect), Ui.Stack(headline, Pad(summary, 8), Pad(nextStep, 8), list) } }, 16),
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,16,*"),
                Children =
                {
                    Col(Ui.Card(Ui.Stack(Ui.H2("Ways in with a broken screen"),
                        Pad(Ui.Muted("• Plug in a USB-C mouse (OTG adapter) to tap Allow on the phone.\n• Connect to a TV or monitor with Samsung DeX to see the screen.\n• If the phone is signed in to a Samsung account, Find My Mobile can unlock it and back it up.\n• Samsung Smart Switch on this computer can back up a phone that's already trusted."), 8),
                        Pad(help, 12)), 0), 0),
                    Col(Ui.Card(Ui.Stack(Ui.H2("Download Mode"),
                        Pad(Ui.Muted("Download Mode lets the computer see the phone without the screen. It's used for repairs, not for copying your files, so finding it here means the hardware and cable work. Write down the PRODUCT NAME shown on the phone screen."), 8),
                        Pad(modelNote, 12)), 0), 2)
                }
            }.WithMarginBottom(16),
            Ui.Card(Ui.Stack(new DockPanel { Children = { DockR(export), Ui.H2("Technical details") } },
                Pad(technical, 10)), 0)) };
    }

    async Task CheckAsync() => await main.RunAsync(async ct =>
    {
        // Clearing first means a failed run never leaves an older result on screen or available
        // for export.
        check = null;
        connections.Clear();
        headline.Text = "Checking USB devices…";
        bool complete = false;
        try
        {
            main.Status = "Checking for Samsung USB connections… USB debugging isn't needed.";
            // On any other platform this throws. That skips the result handling and falls through
            // to the finally block's incomplete state.
            SamsungUsbCheck result = OperatingSystem.IsWindows()
                ? await WindowsUsbService.CheckSamsungAsync(ct)
                : OperatingSystem.IsMacOS()
                    ? await MacUsbService.CheckSamsungAsync(ct)
                    : throw new InvalidOperationException("The Samsung USB check runs on Windows and Mac.");
            // The result is stored as soon as the service returns, before the list and texts are
            // filled.
            check = result;
            foreach (var connection in result.Connections) connections.Add(connection);
            headline.Text = result.Headline;
            summary.Text = result.Summary;
            nextStep.Text = result.NextStep;
            technical.Text = $"Checked {result.CheckedUtc.LocalDateTime:g} · {result.UsbNodeCount} USB devices inspected · {result.Connections.Count} Samsung\n{result.UnidentifiedUsbNodeCount} USB devices without a usable vendor/product ID. One phone can show up as several entries.\nModel: not identified from USB. Download protocol: not tested. Data copying: not available in this mode.";
            main.Status = result.Headline + ". No phone data was read or changed.";
            main.RecordTask("Checked Samsung USB", "Samsung", result.Headline);
            // This is set only after every step above succeeds. Any exception, including
            // cancellation, leaves it false.
            complete = true;
        }
        finally
        {
            // This replaces whatever text was shown mid-check, so the headline never keeps
            // "Checking USB devices…".
            if (!complete)
            {
                headline.Text = "Samsung USB check incomplete";
                summary.Text = "The USB device list couldn't be fully read, or the check was cancelled. No conclusion was made.";
                nextStep.Text = "Check again.";
                technical.Text = "No complete USB check has been run.";
            }
        }
    });

    async Task ExportAsync()
    {
        // Guards against saving before a result exists, and against saving after a new check has
        // reset the stored result.
        if (check is null) { main.Status = "Run the USB check first."; return; }
        // The report is an anonymous object holding the stored result and the trimmed model note.
        // A null note becomes an empty string.
        await main.SaveReportAsync("Save Samsung USB report (includes USB identifiers)", "reclaim-samsung-usb.json",
            new
            {
                app = "Syvalix Phone Reclaim", check, owner = (modelNote.Text ?? "").Trim(),
                clientRedactionRequested = false,
                report = "Present USB device properties only. Known Download Mode USB IDs are candidates, not protocol confirmation. Exact model, firmware, screen lock, encryption, and extraction compatibility are unknown. No device commands, driver changes, firmware writes, or personal-data acquisition are performed."
            });
    }

    /// <summary>
    /// Sets the grid column. The left margin is applied only when it is positive, so the default of
    /// 0 leaves the control's existing margin alone.
    /// </summary>
    static Control Col(Control c, int col, double left = 0) { Grid.SetColumn(c, col); if (left > 0) c.Margin = new Thickness(left, 0, 0, 0); return c; }
    /// <summary>
    /// This overwrites the control's whole margin, not just its top edge.
    /// </summary>
    static Control Pad(Control c, double top) { c.Margin = new Thickness(0, top, 0, 0); return c; }
    static Control DockR(Control c) { DockPanel.SetDock(c, Dock.Right); return c; }
}
